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
        /// <param name="returnUrl">Return URL passed to the order create request.</param>
        /// <param name="customer">The order customer; loaded from the order when null.</param>
        /// <returns>The transaction and whether an existing transaction was re-used.</returns>
        public async Task<(PayNLTransaction Transaction, bool Created)> MakePaymentAsync(Order order, string returnUrl, Customer customer)
        {
            ArgumentNullException.ThrowIfNull(order);

            var settings = await this.LoadSettingsAsync(order.StoreId);
            if (!this.HasCredentials(settings))
                throw new NopException(await this.GetResourceAsync("MelveVo.PayNLPayment.Configuration"));

            var (amountMinor, currencyCode, currencyRate) = await this.GetOrderAmountAsync(order, settings);
            var billing = await this.addressService.GetAddressByIdAsync(order.BillingAddressId);
            var shipping = order.PickupInStore ? null : order.ShippingAddressId is { } shippingAddressId ? await this.addressService.GetAddressByIdAsync(shippingAddressId) : null;
            var language = await this.GetLanguageAsync(order.CustomerLanguageId);
            customer ??= await this.customerService.GetCustomerByIdAsync(order.CustomerId);
            var fullName = await this.GetCustomerFullNameAsync(billing);
            var email = PayNLTextHelper.PickEmail(billing?.Email, customer?.Email);
            var selection = await this.SelectPaymentMethodAsync(settings, this.GetSelectionFromOrder(order), amountMinor, currencyCode, fullName, email, false);
            var method = selection.Item1;
            var methodTag = selection.Item2;

            var existing = (await this.transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid)).FirstOrDefault(i => i.Mode == CreateOrderMode.BeforePayment && i.Amount == amountMinor && i.CurrencyCode == currencyCode && i.MethodTag == (methodTag ?? ""));
            if (existing != null)
            {
                try
                {
                    var paymentData = await this.GetPaymentDataAsync(existing);
                    if (paymentData is { StatusCode: 20 })
                    {
                        await this.LogDebugAsync($"Pay start, order {order.Id}, PayNL order {existing.TguOrderId} is already paid, the payment callback has not updated this order yet.");

                        return (existing, true);
                    }
                }
                catch (PayNLException e)
                {
                    await this.LogDebugAsync($"Pay start, order {order.Id}, the existing PayNL order {existing.TguOrderId} can not be re-used: {e.Message}");
                }
            }

            var currency = await this.currencyService.GetCurrencyByCodeAsync(currencyCode);
            var transaction = new PayNLTransaction
            {
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                OrderGuid = order.OrderGuid,
                OrderId = order.Id,
                Mode = CreateOrderMode.BeforePayment,
                Stamp = GetStamp(order.OrderGuid),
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

            await this.transactionService.InsertTransactionAsync(transaction);
            PayNLOrderCreateRequest request;
            try
            {
                request = await this.BuildOrderCreateRequestAsync(settings, transaction, billing, shipping, customer, language, order.CustomerIp, returnUrl, order.CustomOrderNumber, method);
                PayNLCartSnapshot snapshot = null;
                if (settings.SendOrderLines)
                {
                    try
                    {
                        snapshot = await this.BuildSnapshotFromOrderAsync(order);
                    }
                    catch (Exception e)
                    {
                        await this.logger.WarningAsync($"Pay start, order {order.Id}, the snapshot fallback failed: {e.Message}", e);
                    }
                }

                await this.ApplyOrderLinesAsync(request, settings, snapshot, currencyRate, transaction);

                await this.transactionService.UpdateTransactionAsync(transaction);
            }
            catch (Exception e)
            {
                transaction.Status = PayNLTransactionStatus.Error;
                transaction.Note = e.Message;
                await this.transactionService.UpdateTransactionAsync(transaction);
                throw;
            }

            if (this.debugMode)
                await this.LogDebugAsync($"Pay start, order {order.Id}, stamp {transaction.Stamp}, amount {PayNLMoney.Format(amountMinor, currencyCode)}, method {GetMethodLabel(transaction)}, products mode {transaction.ProductsMode}, exchange {request.ExchangeUrl != null}");

            var response = await this.CreatePayNLOrderAsync(settings, transaction, request);

            order = await this.orderService.GetOrderByIdAsync(order.Id);
            order.AuthorizationTransactionId = transaction.TguOrderId;
            order.AuthorizationTransactionCode = transaction.PayOrderId;
            order.AuthorizationTransactionResult = PayNLTextHelper.Truncate(response.Status?.Action, 200);
            await this.orderService.UpdateOrderAsync(order);

            await this.SaveOrderNoteAsync(order, $"Pay.nl transaction created, PayNL order {transaction.TguOrderId}, payment {transaction.PayOrderId}, transaction amount {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}, reference {transaction.Reference}, method {GetMethodLabel(transaction)}, products mode {transaction.ProductsMode}{(settings.TestMode || transaction.IsTest ? " (test)" : "")}", false, false);

            return (transaction, false);
        }
        #endregion
    }
}
