/*
 * Builds a PayNLCartSnapshot for one customer and store from nopCommerce's own price, tax,
 * shipping, fee and total calculations. It first adds one line per cart item, with localized names
 * and prices including and excluding tax. It then adds cart subtotals and discounts, shipping, the
 * chosen shipping option name, a pickup flag, this plugin's payment fee, tax rates, order
 * discount, gift cards, reward points and the order total. An empty cart, a missing shipping total
 * or a missing order total raises NopException, so a caller never gets a partly filled snapshot.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        /// <summary>
        /// Gets the snapshot
        /// </summary>
        /// <param name="cart"></param>
        /// <param name="customer"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public virtual async Task<PayNLCartSnapshot> GetCartSnapshotAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, int languageId)
        {
            // A null or empty cart is rejected before customer and store are checked.
            if (cart == null || !cart.Any())
                throw new NopException("Cart is empty");

            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(store);

            var result = new PayNLCartSnapshot()
            {
                IsCart = true,
                Label = "Cart",
                LanguageId = languageId
            };

            foreach (var item in cart)
            {
                // Items whose product cannot be loaded are skipped, so Items can be shorter than
                // the cart, while the subtotal and total calls below still receive the full cart
                // list.
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                if (product == null)
                    continue;

                // Both calls pass true to include discounts, so the unit and line prices already
                // carry item-level discounts.
                var unitPrice = await _shoppingCartService.GetUnitPriceAsync(item, true);
                var subTotal = await _shoppingCartService.GetSubTotalAsync(item, true);

                var unitPriceInclTax = unitPrice.unitPrice;
                var itemSubTotal = subTotal.subTotal;
                // The discounted unit price and line subtotal each go through the tax service: the
                // unit price once including tax, the line total once including and once excluding
                // tax; Reference holds the cart item id.
                result.Items.Add(new PayNLSnapshotItem
                {
                    Reference = item.Id,
                    ProductId = product.Id,
                    Sku = product.Sku,
                    Name = await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId, returnDefaultValue: true),
                    Quantity = item.Quantity,
                    UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, unitPriceInclTax, true, customer)).price,
                    PriceInclTax = (await _taxService.GetProductPriceAsync(product, itemSubTotal, true, customer)).price,
                    PriceExclTax = (await _taxService.GetProductPriceAsync(product, itemSubTotal, false, customer)).price
                });
            }

            // Only the two subtotal discounts and the two subtotals are kept from the tuple.
            var (subTotalDiscountInclTax, subTotalDiscountExclTax, _, subTotalInclTax, subTotalExclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
            result.SubTotalInclTax = subTotalInclTax;
            result.SubTotalExclTax = subTotalExclTax;
            result.SubTotalDiscountInclTax = subTotalDiscountInclTax;
            result.SubTotalDiscountExclTax = subTotalDiscountExclTax;

            var (shippingInclTax, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
            // If either shipping amount is null, no snapshot is produced.
            if (!shippingInclTax.HasValue || !shippingExclTax.HasValue)
                throw new NopException("Shipping total calculation error");

            result.ShippingInclTax = shippingInclTax.Value;
            result.ShippingExclTax = shippingExclTax.Value;

            // The selected shipping option is read per store; when none is stored, ShippingMethod
            // stays null.
            var shippingMethod = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
            result.ShippingMethod = shippingMethod?.Name;

            // Pickup counts only when the shop setting allows it and a pickup point is stored for
            // this store.
            if (_shippingSettings.AllowPickupInStore && await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id) != null)
                result.PickupInStore = true;
            else
                result.PickupInStore = false;

            // The handling fee configured for this plugin's system name is converted twice by the
            // tax service, once with tax and once without.
            var additionalHandlingFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);

            var paymentMethodAdditionalFee = await _taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFee, true, customer);
            result.PaymentFeeInclTax = paymentMethodAdditionalFee.price;

            paymentMethodAdditionalFee = await _taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFee, false, customer);
            result.PaymentFeeExclTax = paymentMethodAdditionalFee.price;

            var taxTotal = await _orderTotalCalculationService.GetTaxTotalAsync(cart, true);
            // Rate keys outside 0 to below 100 are dropped, and the rest are stored as rounded
            // hundredths without duplicates, e.g. 21 becomes 2100, 9 becomes 900 and 5.5 becomes
            // 550; a null rate dictionary gives an empty list.
            result.TaxRatesMinor = (taxTotal.taxRates?.Keys ?? Enumerable.Empty<decimal>()).Where(r => r >= 0 && r < 100).Select(r => (long)Math.Round(r * 100)).Distinct().ToList();

            var shoppingCartTotal = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (shoppingCartTotal.shoppingCartTotal == null)
                throw new NopException("Order total prepearing exeption");

            result.OrderDiscount = shoppingCartTotal.discountAmount;
            // A null gift card list gives an empty list, and only usable amounts above zero are
            // kept.
            result.GiftCards = (shoppingCartTotal.appliedGiftCards ?? new List<AppliedGiftCard>()).Select(g => g.AmountCanBeUsed).Where(v => v > 0).ToList();
            result.RewardPointsAmount = shoppingCartTotal.redeemedRewardPointsAmount;
            result.OrderTotal = shoppingCartTotal.shoppingCartTotal.Value;
            return result;
        }
    }
}
