/*
 * Starts a PayNL payment for a store order that has already been placed. First it checks the
 * store's credentials. It then works out the amount in minor units and the currency, and gathers
 * the addresses, language, customer and the resolved payment method. If a matching earlier
 * transaction is reported as paid, that transaction is returned. Otherwise a new transaction row
 * is inserted, the create request is built and configured, and any failure in those steps marks
 * the row as Error and rethrows. After the PayNL order is created, the reloaded store order
 * receives the PayNL order and payment ids, and an order note records the payment.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    #region Usings

    using System;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Nop.Core;
    using Nop.Core.Domain.Customers;
    using Nop.Core.Domain.Orders;
    using MelveVo.Plugin.Payments.PayNLPayment.Domain;
    using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
    using MelveVo.Plugin.Payments.PayNLPayment.Helpers;

    #endregion

    /// <summary>
    /// Provides a PayNL payment manager
    /// </summary>
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        #region Methods

        /// <summary>
        /// Creates a PayNL order for the specified store order and records the created transaction.
        /// An existing transaction of the same order that is already being processed is returned instead.
        /// </summary>
        /// <param name="order">Order being paid.</param>
        /// <param name="customer">The order customer; loaded from the order when null.</param>
        /// <param name="returnUrl">Return URL passed to the order create request.</param>
        /// <returns>The transaction and whether an existing transaction was re-used.</returns>
        public async Task<(PayNLTransaction, bool)> CreateOrderForOrderAsync(Order order, Customer customer, string returnUrl)
        {
            ArgumentNullException.ThrowIfNull(order);

            // Settings are loaded for the order's own StoreId, so credentials are checked per
            // store. Missing credentials stop the call with a localized configuration message
            // before any lookups or API calls.
            var settings = await this.LoadSettingsAsync(order.StoreId);
            if (!this.HasCredentials(settings))
                throw new NopException(await this.GetResourceAsync("MelveVo.PayNLPayment.Configuration"));

            var (amountMinor, currencyCode, currencyRate) = await this.GetOrderAmountAsync(order, settings);
            var billing = await this._addressService.GetAddressByIdAsync(order.BillingAddressId);
            // Pickup-in-store orders, and orders without a shipping address id, get a null
            // shipping address. Pickup is tested first, so pickup orders skip the address lookup
            // entirely.
            var shipping = order.PickupInStore ? null : order.ShippingAddressId is { } shippingAddressId ? await this._addressService.GetAddressByIdAsync(shippingAddressId) : null;
            var language = await this.GetRequestLanguageAsync(order.CustomerLanguageId);
            // The customer argument is optional; when it is null, the customer is loaded from the
            // order's CustomerId.
            customer ??= await this._customerService.GetCustomerByIdAsync(order.CustomerId);
            var billingCountry = await this.GetRequestCountryCodeAsync(billing);
            var email = PayNLTextHelper.PickEmail(billing?.Email, customer?.Email);
            // The method selection stored on the order is resolved against the amount, currency,
            // billing country and e-mail. The resulting methodTag may be null, and it is treated
            // as an empty string when it is matched and stored below.
            var (method, methodTag) = await this.ResolveInputAsync(this.GetSelectionFromOrder(order), settings, amountMinor, currencyCode, billingCountry, false, email);

            // A transaction is a re-use candidate only if it is a BeforePayment transaction with
            // the same order GUID, minor amount, currency and method tag. For example, a total
            // that changed from 1000 to 1050 minor units never matches, so a new transaction is
            // created.
            var existing = (await this._transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid)).FirstOrDefault(i => i.Mode == CreateOrderMode.BeforePayment && i.Amount == amountMinor && i.CurrencyCode == currencyCode && i.MethodTag == (methodTag ?? ""));
            if (existing != null)
            {
                // The existing transaction is returned only when PayNL reports it as paid. An
                // unpaid transaction, or a status lookup that throws PayNLException, falls through
                // to creating a new transaction.
                try
                {
                    var paymentData = await this.GetPaymentDataAsync(existing);
                    if (paymentData is { IsPaid: true })
                    {
                        await this.LogAsync($"Pay start, order {order.Id}, PayNL order {existing.TguOrderId} is already paid, the payment callback has not updated this order yet.");

                        // The true flag tells the caller that an existing transaction was re-used
                        // and no new PayNL order was created.
                        return (existing, true);
                    }
                }
                catch (PayNLException e)
                {
                    await this.LogAsync($"Pay start, order {order.Id}, the existing PayNL order {existing.TguOrderId} can not be re-used: {e.Message}");
                }
            }

            var currency = await this._currencyService.GetCurrencyByCodeAsync(currencyCode);
            // MethodId, LanguageId and CurrencyId fall back to 0 when the method, language or
            // currency was not found. The Stamp is derived from the order GUID and is later sent
            // as stats Extra1.
            var transaction = new PayNLTransaction
            {
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                OrderGuid = order.OrderGuid,
                OrderId = order.Id,
                Mode = CreateOrderMode.BeforePayment,
                Stamp = GenerateOrderNumber(order.OrderGuid),
                Reference = PayNLTextHelper.Reference(order.CustomOrderNumber, order.Id.ToString(CultureInfo.InvariantCulture)),
                Amount = amountMinor,
                CurrencyCode = currencyCode,
                CurrencyRate = currencyRate,
                OrderTotal = order.OrderTotal,
                MethodTag = methodTag ?? "",
                MethodId = method?.Id ?? 0,
                Status = PayNLTransactionStatus.Created,
                LanguageId = language?.Id ?? 0,
                CurrencyId = currency?.Id ?? 0
            };

            // The row is inserted before the request is built. This way the record and its Stamp
            // exist even if building fails, and the catch below has a stored row to mark as Error.
            await this._transactionService.InsertTransactionAsync(transaction);
            PayNLOrderCreateRequest request;
            try
            {
                request = await this.CreateOrderRequestAsync(settings, order.CustomOrderNumber, transaction, returnUrl, method, billing, shipping, customer, language, order.CustomerIp);
                PayNLCartSnapshot snapshot = null;
                // Order lines are only snapshotted when SendOrderLines is on. A snapshot failure
                // is logged as a warning, and the request continues with a null snapshot.
                if (settings.SendOrderLines)
                {
                    try
                    {
                        snapshot = await this.GetOrderSnapshotAsync(order);
                    }
                    catch (Exception e)
                    {
                        await this._logger.WarningAsync($"Pay start, order {order.Id}, the snapshot fallback failed: {e.Message}", e);
                    }
                }

                await this.ConfigurePaymentRequestAsync(transaction, settings, snapshot, currencyRate, request);

                // Saves the transaction again after the request has been built and configured.
                await this._transactionService.UpdateTransactionAsync(transaction);
            }
            catch (Exception e)
            {
                transaction.Status = PayNLTransactionStatus.Error;
                transaction.Note = e.Message;
                await this._transactionService.UpdateTransactionAsync(transaction);
                throw;
            }

            if (this._showDebugInfo)
                await this.LogAsync($"Pay start, order {order.Id}, stamp {transaction.Stamp}, amount {PayNLMoney.Format(amountMinor, currencyCode)}, method {DescribeMethod(transaction)}, products mode {transaction.ProductsMode}, exchange {request.ExchangeUrl != null}");

            var response = await this.CreatePayNLOrderAsync(settings, transaction, request);

            // The order is reloaded by id, so the update is applied to the stored order rather
            // than to the instance that was passed in.
            order = await this._orderService.GetOrderByIdAsync(order.Id);
            order.AuthorizationTransactionId = transaction.TguOrderId;
            order.AuthorizationTransactionCode = transaction.PayOrderId;
            // The status action is truncated to 200 characters before it is stored as the
            // authorization result.
            order.AuthorizationTransactionResult = PayNLTextHelper.Truncate(response.Status?.Action, 200);
            await this._orderService.UpdateOrderAsync(order);

            // The note gets a " (test)" suffix when the store is in test mode or the transaction
            // itself is flagged as a test.
            await this.SaveOrderNoteAsync(order, $"Pay.nl transaction created, PayNL order {transaction.TguOrderId}, payment {transaction.PayOrderId}, transaction amount {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}, reference {transaction.Reference}, method {DescribeMethod(transaction)}, products mode {transaction.ProductsMode}{(settings.TestMode || transaction.IsTest ? " (test)" : "")}", false, false);

            // False means a new PayNL order was created for this call.
            return (transaction, false);
        }
        #endregion
    }
}
