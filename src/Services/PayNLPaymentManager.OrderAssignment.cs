/*
 * Writes PayNL references back onto a store order and checks the signatures of exchange calls.
 * Assigning a transaction reloads the order, then sets the authorization fields, and also the
 * capture fields when the payment is paid. Signature verification picks a secret by the exchange's
 * key id and compares a computed signature with the one received. It returns no result; every
 * outcome, including an exception, ends in a log entry.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    /// <summary>
    /// Stores the PayNL transaction references on the order.
    /// </summary>
    private async Task AssignTransactionToOrderAsync(Order order, PayNLTransaction transaction, PayNLPaymentData data, bool paid, string? methodName)
    {
        // The order is reloaded by id, so the fields are written onto the stored order rather than
        // the instance that was passed in.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        order.AuthorizationTransactionId = transaction.TguOrderId;
        order.AuthorizationTransactionCode = transaction.PayOrderId;
        order.AuthorizationTransactionResult = PayNLTextHelper.Truncate(data.StatusAction, 200);

        // Capture fields are only set for a paid payment. The capture result prefers the method
        // name, falls back to the status action, and is truncated to 200 characters.
        if (paid)
        {
            order.CaptureTransactionId = transaction.PayOrderId;
            order.CaptureTransactionResult = PayNLTextHelper.Truncate(methodName ?? data.StatusAction, 200);
        }

        await _orderService.UpdateOrderAsync(order);
    }
    /// <summary>
    /// Verifies that an exchange request came from PayNL.
    /// </summary>
    private async Task VerifyExchangeSignatureAsync(PayNLExchange exchange, PayNLTransaction transaction, PayNLPaymentSettings settings)
    {
        try
        {
            // An unsupported algorithm is logged as a warning, and the method returns without
            // computing anything.
            if (!PayNLSignature.IsSupportedAlgorithm(exchange.SignatureAlgorithm))
            {
                await _logger.WarningAsync($"PayNL refused exchange {GetOrderIdentity(transaction)}: signature algorithm {exchange.SignatureAlgorithm} is not supported");

                return;
            }

            var credentials = GetCredentials(settings);
            // A missing key id becomes an empty string, which matches neither the token code nor
            // the service id below.
            var keyId = exchange.SignatureKeyId?.Trim() ?? string.Empty;

            string? key = null;

            // The key is chosen as follows. A key id equal to the token code (ignoring case) uses
            // the API token, and one equal to the service id uses the service config secret. Any
            // other id leaves the key null, which is logged below.
            if (string.Equals(keyId, credentials.TokenCode, StringComparison.OrdinalIgnoreCase))
                key = credentials.ApiToken;
            else if (string.Equals(keyId, credentials.ServiceId, StringComparison.OrdinalIgnoreCase))
            {
                var serviceConfig = await GetServiceConfigAsync(settings);

                key = serviceConfig?.Secret;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                await LogAsync($"PayNL has no signature secret configured for clientId {keyId}, refused exchange {GetOrderIdentity(transaction)}");

                return;
            }

            // The signature is computed over the exchange's raw body, using the algorithm named in
            // the exchange itself.
            var expected = PayNLSignature.Compute(exchange.RawBody, key, exchange.SignatureAlgorithm);

            if (PayNLSignature.Matches(expected, exchange.Signature))
                await LogAsync($"PayNL verified exchange {GetOrderIdentity(transaction)}: signed by key {keyId} with {exchange.SignatureAlgorithm}");
            else
                await _logger.WarningAsync($"PayNL exchange {GetOrderIdentity(transaction)} signature did not match the configured secret for key {keyId} and {exchange.SignatureAlgorithm}");
        }
        catch (Exception ex)
        {
            await LogAsync($"PayNL refused exchange {GetOrderIdentity(transaction)}: signature verification failed: {ex.Message}");
        }
    }
}
