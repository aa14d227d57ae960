/*
 * Covers two checkout steps for PayNL: fingerprinting the current cart together with the
 * customer's stored checkout choices, and turning a PayNL transaction into a nopCommerce order.
 * The fingerprint combines cart lines with attributes stored for the customer (checkout
 * attributes, shipping option, pickup point, coupon codes, reward points), the address ids, the
 * order total and the currency. Order creation first returns any order already stored under the
 * transaction's OrderGuid. Otherwise it loads the customer and store and places the order through
 * PlaceOrderContext, running as that customer, with warnings collected in one shared list.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Method

    /// <summary>
    /// Builds the fingerprint of the cart, the checkout choices and the order total.
    /// </summary>
    public async Task<string> GetCartFingerprintAsync(
        Customer customer,
        IList<ShoppingCartItem> cart,
        int storeId,
        decimal orderTotal,
        string currencyCode)
    {
        // Each cart line contributes its product, attribute XML, quantity, customer-entered price
        // and rental dates; Select is deferred, so the lines are not read here.
        var items = cart.Select(sci => new PayNLCartFingerprint.Item(
            sci.ProductId,
            sci.AttributesXml,
            sci.Quantity,
            sci.CustomerEnteredPrice,
            sci.RentalStartDateUtc,
            sci.RentalEndDateUtc));

        // The shipping option becomes "name|computation method" and the pickup point
        // "id|provider", or an empty string when unset. Coupon codes are read without a store id
        // and joined with "|", while reward points use is read per store.
        return PayNLCartFingerprint.Compute(
            items,
            await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId),
            await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId)
                is ShippingOption shippingOption ? $"{shippingOption.Name}|{shippingOption.ShippingRateComputationMethodSystemName}" : string.Empty,
            await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId)
                is PickupPoint pickupPoint ? $"{pickupPoint.Id}|{pickupPoint.ProviderSystemName}" : string.Empty,
            customer.BillingAddressId,
            customer.ShippingAddressId,
            await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute) + "|"
            + await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.GiftCardCouponCodesAttribute),
            await _genericAttributeService.GetAttributeAsync<bool>(customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId),
            orderTotal,
            currencyCode);
    }

    /// <summary>
    /// Returns the existing order of a PayNL transaction, or places it from the customer's checkout state.
    /// </summary>
    public async Task<(Order order, IList<string> warnings, bool cartChanged)> TryCreateOrderFromCheckoutStateAsync(PayNLTransaction transaction)
    {
        // The same list is filled by PlaceOrderContext and handed back to the caller.
        var warnings = new List<string>();

        // An order already stored under the transaction's OrderGuid is returned as it is, with no
        // warnings and cartChanged false.
        var order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
        if (order != null)
        {
            return (order, warnings, false);
        }

        var customer = await _customerService.GetCustomerByIdAsync(transaction.CustomerId);
        // A deleted customer is handled like a missing one: the result has no order and one
        // localized warning formatted with the customer id.
        if (customer == null || customer.Deleted)
        {
            warnings.Add(string.Format(await GetResourceAsync("ShoppingCart.LiveValidation.CustomerNotFoundDuringPayNLCallback"), transaction.CustomerId));
            return (null, warnings, false);
        }

        // If the transaction's store cannot be loaded, the current store is used instead.
        var store = await _storeService.GetStoreByIdAsync(transaction.StoreId)
            ?? await _storeContext.GetCurrentStoreAsync();

        var context = new PlaceOrderContext(this, customer, store, transaction, warnings);

        // The order is placed in the language and currency recorded on the transaction;
        // cartChanged is read from the context only after placement finishes.
        var placedOrder = await RunAsCustomerAsync(customer, transaction.LanguageId, transaction.CurrencyId, context.PlaceOrder);

        return (placedOrder, warnings, context.cartChanged);
    }

    #endregion
}
