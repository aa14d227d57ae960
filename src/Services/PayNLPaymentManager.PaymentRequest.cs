/*
 * Builds the outgoing PayNL order request (order lines and addresses) and books PayNL refunds onto
 * nopCommerce orders. ConfigurePaymentRequestAsync sets the transaction's products mode and then
 * trims the request so that it carries order data only when there are lines or addresses to send.
 * BuildAddressAsync turns a nopCommerce address into a PayNL address, or gives null when a
 * required part cannot be derived. BookRefundAsync picks a full or partial offline refund from how
 * the refunded amount compares to what is still open on the order. It marks the refund as booked
 * only when one of those refunds was actually performed.
 */
using System.Text.Encodings.Web;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// Implements <see cref="IPayNLPaymentManager" />
/// </summary>
public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    /// <summary>
    /// Starts from products mode None so that any failure or empty result leaves the request
    /// without order lines. If the setting is off, any products already on request.Order are still
    /// cleared by the normalisation step below.
    /// </summary>
    public async Task ConfigurePaymentRequestAsync(PayNLTransaction transaction, PayNLPaymentSettings settings,
        PayNLCartSnapshot snapshot, decimal rate, PayNLOrderCreateRequest request)
    {
        transaction.ProductsMode = PayNLProductsMode.None;

        if (settings.SendOrderLines && snapshot != null)
        {
            try
            {
                // roundingDelta is the number of minor units the builder shifted the lines by so
                // that their sum equals transaction.Amount.
                var products = PayNLProductBuilder.Build(snapshot, rate, transaction.CurrencyCode, transaction.Amount, out var roundingDelta);

                // A delta of one minor unit is not logged, because the check is strictly greater
                // than 1. A delta of 2 or -2 is logged when debug info is on.
                if (_showDebugInfo && Math.Abs(roundingDelta) > 1)
                    await LogAsync($"PayNL: order lines for cart \"{snapshot.Label}\" were adjusted by {roundingDelta} minor units to match the transaction amount ({transaction.Amount} minor units).");

                if (products.Any())
                {
                    request.Order ??= new PayNLOrderDetails();
                    request.Order.Products = products;
                    transaction.ProductsMode = PayNLProductsMode.Detailed;
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed and the mode stays None, so the normalisation below
                // removes any partial product list.
                await _logger.WarningAsync($"PayNL: order lines for cart \"{snapshot.Label}\" could not be built, sending simple product line. {ex.Message}", ex);
            }
        }

        if (request.Order != null)
        {
            // Guarantees a non-null product list so the Any and Clear calls below cannot fail.
            request.Order.Products ??= new List<PayNLProduct>();

            if (transaction.ProductsMode == PayNLProductsMode.None)
                request.Order.Products.Clear();

            // Drops the whole Order block when it would carry no lines and no invoice or delivery
            // address.
            if (!request.Order.Products.Any() && request.Order.InvoiceAddress == null && request.Order.DeliveryAddress == null)
                request.Order = null;
        }
    }

    /// <summary>
    /// Street, house number, zip, city and country are all required. If any of them is missing the
    /// whole address is null. Names and region may come back empty or null.
    /// </summary>
    public async Task<PayNLAddress> BuildAddressAsync(Address address)
    {
        if (address == null)
            return null;

        var countryCode = await GetRequestCountryCodeAsync(address);
        var parts = PayNLAddressHelper.Split(address.Address1, address.Address2);
        var zip = PayNLTextHelper.Zip(address.ZipPostalCode);
        var city = PayNLTextHelper.Truncate(address.City, PayNLDefaults.CityMaxLength);

        if (parts == null || zip == null || city == null || countryCode == null)
            return null;

        // The region lookup runs only when the address has a state id. Otherwise Region is built
        // from a null name.
        var stateProvince = address.StateProvinceId != null
            ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
            : null;

        return new PayNLAddress
        {
            FirstName = PayNLTextHelper.Truncate(address.FirstName, PayNLDefaults.NameMaxLength),
            LastName = PayNLTextHelper.Truncate(address.LastName, PayNLDefaults.NameMaxLength),
            Street = parts.Street,
            StreetNumber = parts.Number,
            StreetNumberExtension = string.IsNullOrWhiteSpace(parts.Extension) ? null : parts.Extension,
            ZipCode = zip,
            City = city,
            Country = countryCode,
            Region = PayNLTextHelper.Truncate(stateProvince?.Name, PayNLDefaults.RegionMaxLength)
        };
    }

    /// <summary>
    /// Books a PayNL refund on a nopCommerce order and leaves an order note
    /// explaining how the amount maps onto the order.
    /// </summary>
    /// <param name="refund">Locally created refund (<see cref="PayNLRefund.Id" /> must be set)</param>
    public async Task BookRefundAsync(PayNLRefund refund)
    {
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);

        if (order == null)
            return;

        var amount = PayNLMoney.Format(refund.Amount, refund.CurrencyCode);
        var amountPrimary = refund.AmountPrimary;

        // Treats the refund as full when it matches the amount still open within 0.01 in the
        // primary currency. For example, with a total of 100.00, 40.00 already refunded and a
        // refund of 60.00, the difference is 0, so a full offline refund is done. A refund of
        // 59.00 leaves 1.00 and goes to the partial branch.
        if (Math.Abs(order.OrderTotal - order.RefundedAmount - amountPrimary) < 0.01m && _orderProcessingService.CanRefundOffline(order))
        {
            await _orderProcessingService.RefundOfflineAsync(order);
            await SaveOrderNoteAsync(order,
                $"PayNL: refund {refund.RefundCode ?? refund.Id.ToString()} for {amount} was processed offline by the store owner.", false, false);
        }
        else if (amountPrimary > decimal.Zero && _orderProcessingService.CanPartiallyRefundOffline(order, amountPrimary))
        {
            await _orderProcessingService.PartiallyRefundOfflineAsync(order, amountPrimary);
            await SaveOrderNoteAsync(order,
                $"PayNL: refund {refund.RefundCode ?? refund.Id.ToString()} for {amount} was processed offline by the store owner. (About {amountPrimary:F2} in the store's currency.)", false, false);
        }
        else
        {
            // Neither offline refund is possible (for example a zero amount or a status that
            // allows no refund), so only a note is written. The early return leaves Booked false.
            await SaveOrderNoteAsync(order,
                $"PayNL: refund {refund.RefundCode ?? refund.Id.ToString()} for {amount} was ordered. The store currently keeps it as {order.PaymentStatus} - pay the customer back offline and set the status manually.", true, false);
            return;
        }

        // Booked is set and saved only after a full or partial offline refund has gone through.
        refund.Booked = true;
        await _transactionService.UpdateRefundAsync(refund);
    }
}
