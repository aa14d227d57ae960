/*
 * Voids an authorized PAY. order for the shop's void request, and holds small helpers that format
 * a transaction's identity, status and test label and copy API status onto a stored transaction.
 * VoidAsync checks the settings, resolves the transaction and TGU order id, takes the per-order
 * lock and reads the live status. Only after that does it ask PAY. to cancel. Errors go back in
 * the VoidPaymentResult, and exceptions are caught and turned into error messages.
 */
#region Usings

using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

#endregion

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Void

    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError("Pay.: not configured settings bruh");
            return result;
        }

        var credentials = GetCredentials(settings);

        try
        {
            // ResolveTransactionAsync supplies the stored transaction, the TGU order id and the
            // status URL that both API calls below use.
            var (transaction, tguOrderId, statusUrl) = await ResolveTransactionAsync(order);
            if (string.IsNullOrWhiteSpace(tguOrderId))
            {
                result.AddError("not found OrderID");
                return result;
            }

            // The lock is held until the method returns, covering the status read, the cancel call
            // and the saves, so two operations on one order do not interleave.
            using var orderLock = await PayNLOrderLock.LockAsync(order.OrderGuid, PayNLDefaults.OrderLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError("Another operation in progress");
                return result;
            }

            // The live status is read first so that the cancel is only sent from the Authorize
            // state; a null result means no payment data could be built from the response.
            var current = PayNLPaymentData.FromOrder(await _apiClient.GetOrderStatusAsync(credentials, statusUrl, tguOrderId), "void status");
            if (current == null)
            {
                result.AddError("Data request status Pay. for order [" + tguOrderId + "] failed.");
                return result;
            }

            // An order already cancelled at PAY. counts as a successful void: the local
            // transaction and the payment status are set to Voided without a second cancel call.
            if (current.IsCancelled)
            {
                await TransactionVoidedAsync(transaction, current);
                result.NewPaymentStatus = PaymentStatus.Voided;
                await SaveOrderNoteAsync(order, $"Order [{tguOrderId}] already canceled in Pay. (status {current.StatusAction} {current.StatusCode}).", false, false);
                return result;
            }

            // PartlyCaptured, and any status other than Authorize, refuse the void without an API
            // cancel.
            if (current.StatusCode == PayNLStatus.PartlyCaptured)
            {
                result.AddError("Order cannot be canceled, it already completed.");
                return result;
            }

            if (current.StatusCode != PayNLStatus.Authorize)
            {
                result.AddError($"Order cannot be canceled, current Pay. status {current.StatusAction} {current.StatusCode}.");
                return result;
            }

            var cancelled = PayNLPaymentData.FromOrder(await _apiClient.VoidOrderAsync(credentials, statusUrl, tguOrderId), "void");
            // Only a negative status code in the cancel response counts as confirmed. Zero, a
            // positive code or no data is reported as not cancelled, and the local transaction is
            // left unchanged.
            if (cancelled == null || cancelled.StatusCode >= 0)
            {
                result.AddError($"Order was not cancelled (can not confirm transaction.cancel {cancelled?.StatusAction} {cancelled?.StatusCode}).");
                return result;
            }

            // If ResolveTransactionAsync found no transaction, this call changes nothing, but the
            // result still reports Voided.
            await TransactionVoidedAsync(transaction, cancelled);

            result.NewPaymentStatus = PaymentStatus.Voided;
            // The note amount is the authorized amount when it is positive, else the order amount,
            // both taken from the status read before the cancel.
            await SaveOrderNoteAsync(order,
                $"Order [{tguOrderId}] cancelled in Pay.. Refund amount should be {PayNLMoney.Format(
                    current.AuthorizedMinor > 0 ? current.AuthorizedMinor : current.AmountMinor, current.Currency)}.", false, false);

            if (_showDebugInfo)
                await LogAsync($"NopOrderID: {order.Id}; PayNL transaction.cancel fired manualy by user: TGU-ID: {tguOrderId}; TransactionStatus: {cancelled.StatusAction}; StatusCode: {cancelled.StatusCode};");
        }
        catch (PayNLException exc)
        {
            if (_showDebugInfo)
                await LogAsync($"NopOrderID: {order.Id}; PayNLException VoidOrderAsync: status={exc.Status}; code={exc.Code}; message={exc.Message}");
            result.AddError("Processing error: " + exc.Message);
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogAsync($"NopOrderID: {order.Id}; Exception VoidOrderAsync: message={exc.Message}");
            // For other exceptions the inner exception's message is used when there is one.
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Gives "TGU (pay PAY)" when both ids are set and the TGU id alone when only it is set. When
    /// the TGU id is blank it gives "stamp X", even if a pay order id exists.
    /// </summary>
    private static string GetOrderIdentity(PayNLTransaction transaction)
    {
        if (!string.IsNullOrWhiteSpace(transaction.TguOrderId))
        {
            if (!string.IsNullOrWhiteSpace(transaction.PayOrderId))
                return $"{transaction.TguOrderId} (pay {transaction.PayOrderId})";

            return transaction.TguOrderId;
        }

        return $"stamp {transaction.Stamp}";
    }

    private static string GetStatusLog(PayNLPaymentData data)
    {
        return $"{data.StatusAction} ({data.StatusCode})";
    }

    private static string GetTestLabel(PayNLTransaction transaction, PayNLPaymentData data)
    {
        // The label is set when either the transaction or the data is a test; null data counts as
        // not a test.
        return transaction.IsTest || data?.IsTest == true ? " TEST" : "";
    }

    /// <summary>
    /// The status code and action are always overwritten. A paid method id of zero or less keeps
    /// the old one, and IsTest is never reset to false. The status URL is set only once, when it is
    /// empty and the new URL passes IsAllowedApiUrl, and it is stored trimmed.
    /// </summary>
    private void ApplyStatus(PayNLTransaction transaction, PayNLPaymentData data)
    {
        transaction.PayStatusCode = data.StatusCode;
        transaction.PayStatusAction = data.StatusAction;

        if (data.PaidMethodId > 0)
            transaction.PaidMethodId = data.PaidMethodId;

        if (data.IsTest)
            transaction.IsTest = true;

        if (string.IsNullOrWhiteSpace(transaction.StatusUrl)
            && PayNLTextHelper.IsAllowedApiUrl(data.StatusUrl))
        {
            transaction.StatusUrl = data.StatusUrl.Trim();
        }
    }

    #endregion
}
