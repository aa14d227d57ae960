/*
 * Holds the state for placing one nopCommerce order from the customer's current cart once a PayNL
 * transaction exists. PlaceOrder checks the cart and its total, compares a fresh cart fingerprint
 * with the one stored on the transaction, and places the order under the transaction's OrderGuid.
 * While it does so it keeps that GUID in the session. Every failure before placement adds a
 * localised message to the caller's warnings list and returns null. Problems after placement are
 * only logged, and the order is still returned.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    private sealed partial class PlaceOrderContext
    {
        private const string LocalePrefix = InstallLocaleResources.LocalePrefix;

        private readonly PayNLPaymentManager manager;
        private readonly Customer customer;
        private readonly Store store;
        private readonly PayNLTransaction transaction;
        /// <summary>
        /// Caller-owned list. PlaceOrder only appends user-facing messages to it and never clears
        /// it.
        /// </summary>
        private readonly IList<string> warnings;

        /// <summary>
        /// True when the cart no longer matches the cart the transaction was paid for.
        /// </summary>
        public bool cartChanged;

        public PlaceOrderContext(PayNLPaymentManager manager, Customer customer, Store store, PayNLTransaction transaction, IList<string> warnings)
        {
            this.manager = manager;
            this.customer = customer;
            this.store = store;
            this.transaction = transaction;
            this.warnings = warnings;
        }

        /// <summary>
        /// Places the order for the current cart and PayNL transaction.
        /// </summary>
        /// <returns>Created order entity.</returns>
        public async Task<Nop.Core.Domain.Orders.Order> PlaceOrder()
        {
            // Loads the cart for this store only. An empty cart stops placement with a CartEmpty
            // warning.
            var cart = await manager._shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
            {
                warnings.Add(await manager.GetResourceAsync($"{LocalePrefix}.CartEmpty"));
                return null;
            }

            await manager._genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            var cartTotal = await manager._orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            // A total that cannot be calculated stops placement before any fingerprint or session
            // work.
            if (!cartTotal.shoppingCartTotal.HasValue)
            {
                warnings.Add(await manager.GetResourceAsync($"{LocalePrefix}.CartTotalUnavailable"));
                return null;
            }

            // The fingerprint covers the customer, cart, store, total and transaction currency.
            // The ordinal comparison means any difference, including letter case, marks the cart
            // as changed.
            var cartFingerprint = await manager.GetCartFingerprintAsync(
                customer,
                cart,
                store.Id,
                cartTotal.shoppingCartTotal.Value,
                transaction.CurrencyCode);
            cartChanged = !string.Equals(cartFingerprint, transaction.CartFingerprint, StringComparison.Ordinal);

            // Using the transaction's OrderGuid gives the placed order the GUID that
            // GetNopCommerceOrderAsync and the payment flow look up.
            var paymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = transaction.OrderGuid
            };

            ISession session;
            try
            {
                // In ASP.NET Core, reading HttpContext.Session throws when session middleware is
                // not configured, so that case is treated like a missing session.
                session = manager._httpContextAccessor.HttpContext?.Session;
            }
            catch
            {
                session = null;
            }
            if (session is null)
            {
                warnings.Add(await manager.GetResourceAsync($"{LocalePrefix}.SessionUnavailable"));
                await manager._logger.WarningAsync(
                    $"PayNL order creation session was unavailable. Order: {GetOrderIdentity(transaction)}");
                return null;
            }
            // The GUID stays in the session only for the PlaceOrderAsync call. The finally block
            // removes it whether placement succeeds, fails or throws.
            await session.SetAsync(PayNLDefaults.SessionToken, transaction.OrderGuid);

            PlaceOrderResult result;
            try
            {
                result = await manager._orderProcessingService.PlaceOrderAsync(paymentRequest);
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, because it is usually the more specific
                // cause of a wrapped failure.
                warnings.Add(
                    string.Format(
                        await manager.GetResourceAsync($"{LocalePrefix}.CheckoutProcessingFailed"),
                        ex.InnerException?.Message ?? ex.Message));
                return null;
            }
            finally
            {
                await session.RemoveAsync(PayNLDefaults.SessionToken);
            }

            if (!result.Success || result.PlacedOrder == null)
            {
                // A failed placement adds the SessionUnavailable text, then every error returned
                // by the order service.
                warnings.Add(await manager.GetResourceAsync($"{LocalePrefix}.SessionUnavailable"));
                foreach (var error in result.Errors)
                    warnings.Add(error);
                return null;
            }

            var order = result.PlacedOrder;

            // The order already exists at this point, so failures in the follow-up steps are
            // logged and the order is still returned.
            try
            {
                await manager._orderProcessingService.SetProcessPaymentRequestAsync(null);

                await manager.SaveOrderNoteAsync(
                    order,
                    $"PayNL TGU {transaction.TguOrderId}, PayOrderId {transaction.PayOrderId}");

                // Flags the order when the cart changed or the totals differ by half a cent or
                // more. For example, 100.00 against 100.004 gives no note, while 100.00 against
                // 100.01 adds one.
                if (cartChanged || Math.Abs(order.OrderTotal - transaction.OrderTotal) >= 0.005m)
                {
                    await manager.SaveOrderNoteAsync(
                        order,
                        $"PayNL transaction {GetOrderIdentity(transaction)} was used. Paid {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} for {transaction.OrderTotal:0.00}; checkout currently calculates {order.OrderTotal:0.00}.",
                        true);
                }

                if (manager._showDebugInfo)
                {
                    await manager.LogAsync(
                        $"Order placed. Id {order.Id}, CustomOrderNumber {order.CustomOrderNumber}, OrderGuid {transaction.OrderGuid}, " +
                        $"PayNLTransactionId {transaction.Stamp}, Total {order.OrderTotal}, PayNLTotal {transaction.OrderTotal}, " +
                        $"CartChanged {cartChanged}, Customer {customer.Id}, Store {store.Id}");
                }
            }
            catch (Exception ex)
            {
                await manager._logger.ErrorAsync(
                    $"PayNL-order #{order.Id} payment information cannot be stored. Order: {GetOrderIdentity(transaction)}. {ex.Message}",
                    ex);
            }

            return order;
        }
    }
}
