/*
 * Turns PayNL payment status data into nopCommerce order state and handles PayNL exchange
 * callbacks. ProcessPaymentResultAsync serialises confirmation for each order GUID: first an
 * in-process order lock, then the shared ILocker key, and only inside both does
 * ConfirmPaymentAsync run. When another caller holds the work, it returns a Busy result, either at
 * once (quick) or after polling for the order to appear. ProcessExchangeAsync finds the matching
 * transaction by TGU order id, then pay order id, then the stamp in Extra1, fetches fresh payment
 * data and calls ProcessPaymentResultAsync in quick mode. It maps the outcome to Success or Retry.
 * GetNopCommerceOrderAsync retries the order lookup to cover an order that is still being
 * inserted.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    public virtual async Task<PayNLConfirmResult> ProcessPaymentResultAsync(
        PayNLTransaction transaction,
        PayNLPaymentData data,
        string source,
        bool quick = false)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(data);

        // Exchange callbacks (quick) wait ExchangeLockWaitMs for the order lock. Other callers
        // wait the longer OrderLockWaitMs.
        using (var orderLock = await PayNLOrderLock.LockAsync(transaction.OrderGuid,
            quick ? PayNLDefaults.ExchangeLockWaitMs : PayNLDefaults.OrderLockWaitMs))
        {
            // Entered is false when the wait timed out. The caller gets Busy with whatever order
            // exists so far, which may be null.
            if (!orderLock.Entered)
            {
                await LogAsync($"PayNL {source} | stamp {transaction.Stamp} | busy");
                return PayNLConfirmResult.Busy(await _orderService.GetOrderByGuidAsync(transaction.OrderGuid));
            }

            PayNLConfirmResult result = null;
            Exception error = null;

            // handled is the locker's return value, so it is false when the keyed action did not
            // run. Exceptions are captured inside the delegate so they can be rethrown after the
            // locker call has returned.
            var handled = await _locker.PerformActionWithLockAsync(
                $"{PayNLDefaults.CreateOrderLockKey}-{transaction.OrderGuid}",
                TimeSpan.FromSeconds(PayNLDefaults.CreateOrderLockSeconds),
                async () =>
                {
                    try
                    {
                        result = await ConfirmPaymentAsync(transaction.Id, source, data);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

            if (error != null)
            {
                // Rethrows the captured exception with its original stack trace instead of
                // wrapping it.
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            if (handled)
            {
                // A completed run that produced no result is reported as a final result with no
                // order and no message.
                return result ?? PayNLConfirmResult.Final(null, null);
            }

            // Quick callers do not wait for the other worker. They get Busy with the current order
            // straight away.
            if (quick)
            {
                return PayNLConfirmResult.Busy(await _orderService.GetOrderByGuidAsync(transaction.OrderGuid));
            }
        }

        // This point is reached only by non-quick callers whose locked action did not run, and the
        // order lock has been released by now. The loop polls up to CreateOrderWaitRetries times
        // and returns as soon as the order exists.
        for (var attempt = 0; attempt < PayNLDefaults.CreateOrderWaitRetries; attempt++)
        {
            await Task.Delay(PayNLDefaults.CreateOrderWaitDelayMs);

            var busyOrder = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
            if (busyOrder != null)
            {
                return PayNLConfirmResult.Busy(busyOrder);
            }
        }

        // The logged seconds use integer division. For example, 3 retries of 700 ms give 2100 /
        // 1000 = 2s.
        await LogAsync(
            $"PayNL {source} | stamp {transaction.Stamp} | still busy after {PayNLDefaults.CreateOrderWaitRetries * PayNLDefaults.CreateOrderWaitDelayMs / 1000}s");
        return PayNLConfirmResult.Busy(null);
    }

    public virtual async Task<PayNLPaymentData> GetPaymentDataAsync(PayNLTransaction transaction)
    {
        // Passes no TGU order id, unlike the exchange path, which supplies one when the
        // transaction has none yet.
        return await GetRemoteOrderAsync(transaction, null);
    }

    public virtual async Task<Order> GetNopCommerceOrderAsync(Guid orderGuid)
    {
        // An empty GUID returns null without querying.
        if (orderGuid == Guid.Empty)
        {
            return null;
        }

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        // Retry briefly: order may still be inserting when exchange arrives.
        for (var attempt = 0; order == null && attempt < PayNLDefaults.OrderLookupRetries; attempt++)
        {
            await Task.Delay(PayNLDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        // Reload by id to pick up fresh order_status / payment_status from DB.
        if (order != null)
        {
            order = await _orderService.GetOrderByIdAsync(order.Id);
        }

        return order;
    }

    /// <summary>
    /// Any return of Success tells the caller not to redeliver the exchange. Retry is used only for
    /// transient failures and busy orders.
    /// </summary>
    public virtual async Task<PayNLExchangeResult> ProcessExchangeAsync(PayNLExchange exchange)
    {
        if (exchange == null)
        {
            return PayNLExchangeResult.Success("missing");
        }

        PayNLTransaction transaction = null;

        // Lookups go from most to least specific identifier, and each one runs only if the earlier
        // ones found nothing and its id passes the format check.
        if (PayNLTextHelper.IsTguOrderId(exchange.TguOrderId))
        {
            transaction = await _transactionService.GetTransactionByTguOrderIdAsync(exchange.TguOrderId);
        }

        if (transaction == null && PayNLTextHelper.IsPayOrderId(exchange.PayOrderId))
        {
            transaction = await _transactionService.GetTransactionByPayOrderIdAsync(exchange.PayOrderId);
        }

        // Extra1 is used as a stamp only if its trimmed length fits StampMaxLength.
        if (transaction == null
            && !string.IsNullOrWhiteSpace(exchange.Extra1)
            && exchange.Extra1.Trim().Length <= PayNLDefaults.StampMaxLength)
        {
            transaction = await _transactionService.GetTransactionByStampAsync(exchange.Extra1);
        }

        if (transaction == null)
        {
            await LogAsync($"PayNL exchange: no matching transaction | tgu {exchange.TguOrderId} payOrder {exchange.PayOrderId} extra1 {exchange.Extra1} | ignored");
            // Exchanges for unknown transactions are acknowledged as success, so they are not
            // retried.
            return PayNLExchangeResult.Success("unknown order");
        }

        var settings = await LoadSettingsAsync(transaction.StoreId);
        if (!HasCredentials(settings))
        {
            await LogAsync($"PayNL exchange: {GetOrderIdentity(transaction)} | no credentials for store {transaction.StoreId} | ignored");
            return PayNLExchangeResult.Success("no settings");
        }

        if (exchange.Signed)
        {
            // Only signed exchanges are checked. The call sits outside the try below, so any
            // exception it throws goes to the caller rather than becoming a Retry result.
            await VerifyExchangeSignatureAsync(exchange, transaction, settings);
        }

        try
        {
            // Refund exchanges skip the payment status lookup and go straight to the refund
            // handler.
            if (exchange.IsRefund)
            {
                return await HandleExchangeAsync(transaction, exchange);
            }

            PayNLPaymentData data;
            try
            {
                // When the transaction has no TGU order id yet but the exchange carries a valid
                // one, that id is used for the remote lookup.
                if (string.IsNullOrWhiteSpace(transaction.TguOrderId)
                   && PayNLTextHelper.IsTguOrderId(exchange.TguOrderId))
                {
                    data = await GetRemoteOrderAsync(transaction, exchange.TguOrderId);
                }
                else
                {
                    data = await GetPaymentDataAsync(transaction);
                }
            }
            catch (Exception statusEx)
            {
                await LogAsync($"PayNL exchange status lookup failed: {GetOrderIdentity(transaction)} | {statusEx.Message}");
                // A failed status lookup is reported as Retry so the exchange can be processed
                // later.
                return PayNLExchangeResult.Retry("status lookup failed");
            }

            if (data == null)
            {
                // No remote data is acknowledged as success with reason "not found". A missing
                // order (the catch below) is a Retry instead.
                return PayNLExchangeResult.Success("not found");
            }

            // Quick mode keeps the callback short: a short lock wait and no polling for the order.
            var confirm = await ProcessPaymentResultAsync(transaction, data, "Exchange", true);

            if (_showDebugInfo)
            {
                await LogAsync($"PayNL exchange: {GetOrderIdentity(transaction)} | status {GetStatusLog(data)} | {confirm.State} busy={confirm.IsBusy} order={confirm.Order?.Id}");
            }

            if (confirm.IsBusy)
            {
                return PayNLExchangeResult.Retry("busy");
            }

            // The success reason is the confirm state's enum name in lower case.
            return PayNLExchangeResult.Success(confirm.State.ToString().ToLowerInvariant());
        }
        catch (NoFoundOrderException notFoundEx)
        {
            await LogAsync($"PayNL exchange: {notFoundEx.Message}");
            // NoFoundOrderException is treated as temporary and answered with Retry.
            return PayNLExchangeResult.Retry("not found");
        }
        catch (Exception exchangeEx)
        {
            await _logger.ErrorAsync(
                $"PayNL exchange processing failed: {GetOrderIdentity(transaction)} | {exchangeEx.Message}",
                exchangeEx);
            return PayNLExchangeResult.Retry(exchangeEx.Message);
        }
    }
}
