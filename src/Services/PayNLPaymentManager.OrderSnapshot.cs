/*
 * Captures a placed store order as a PayNLCartSnapshot. The snapshot holds the order-level
 * subtotals, shipping, fees, discounts and parsed tax rates, plus one item per order line. It also
 * records every positive gift card usage and the reward-points amount. CreateOrderForOrderAsync
 * builds it when order lines are to be sent. GetAmountErrorAsync checks a minor-unit amount
 * against zero and PayNLDefaults.MaxAmountMinor.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    // ─────────── public: snapshot of an existing order ───────────

    public async Task<PayNLCartSnapshot> GetOrderSnapshotAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // IsCart is false because the snapshot describes an order, not a cart. Tax rates are
        // parsed from the order's TaxRates text by PayNLMoney.ParseTaxRates.
        var snapshot = new PayNLCartSnapshot
        {
            IsCart = false,
            Label = "Order #" + order.CustomOrderNumber,
            SubTotalInclTax = order.OrderSubtotalInclTax,
            SubTotalExclTax = order.OrderSubtotalExclTax,
            SubTotalDiscountInclTax = order.OrderSubTotalDiscountInclTax,
            SubTotalDiscountExclTax = order.OrderSubTotalDiscountExclTax,
            ShippingInclTax = order.OrderShippingInclTax,
            ShippingExclTax = order.OrderShippingExclTax,
            ShippingMethod = order.ShippingMethod,
            PickupInStore = order.PickupInStore,
            PaymentFeeInclTax = order.PaymentMethodAdditionalFeeInclTax,
            PaymentFeeExclTax = order.PaymentMethodAdditionalFeeExclTax,
            OrderDiscount = order.OrderDiscount,
            OrderTotal = order.OrderTotal,
            TaxRatesMinor = PayNLMoney.ParseTaxRates(order.TaxRates),
            LanguageId = order.CustomerLanguageId
        };

        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            // A missing product still yields an item, with a null Sku and Name. The quantity and
            // prices come from the order item itself.
            var product = await _productService.GetProductByIdAsync(item.ProductId);

            snapshot.Items.Add(new PayNLSnapshotItem
            {
                Reference = item.Id,
                ProductId = item.ProductId,
                Sku = product?.Sku,
                Name = product == null ? null : await _localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId, true, true),
                Quantity = item.Quantity,
                UnitPriceInclTax = item.UnitPriceInclTax,
                PriceInclTax = item.PriceInclTax,
                PriceExclTax = item.PriceExclTax
            });
        }

        // Voucher (gift card) portions of the order total.
        foreach (var usage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            // Each usage with a positive UsedValue is added as its own entry, so two cards give
            // two amounts.
            if (usage.UsedValue > decimal.Zero)
                snapshot.GiftCards.Add(usage.UsedValue);
        }

        // Reward-points discount portion.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            // RewardPointsAmount is only set when the redeemed entry exists and its UsedAmount is
            // above zero; otherwise it keeps its default.
            var rewardPointsEntry = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (rewardPointsEntry != null && rewardPointsEntry.UsedAmount > decimal.Zero)
                snapshot.RewardPointsAmount = rewardPointsEntry.UsedAmount;
        }

        return snapshot;
    }

    public async Task<string?> GetAmountErrorAsync(long amountMinor)
    {
        // Returns a localized error text, or null when the amount is acceptable. For example, 0 or
        // a negative amount gives value_missing, anything above MaxAmountMinor gives
        // value_is_too_big, and MaxAmountMinor itself passes.
        if (amountMinor <= 0) return await GetResourceAsync("value_missing");
        if (amountMinor > PayNLDefaults.MaxAmountMinor)
            return await GetResourceAsync("value_is_too_big");
        return null;
    }
}
