using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Services;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Normalized snapshot of an order's current status, extracted from a PAY.nl order.
/// </summary>
public class PayNLPaymentData
{
    public PayNLPaymentData()
    {
        PaymentAmounts = [];
    }

    /// <summary>PAY.nl status code of the order (numeric, used for transitions).</summary>
    public int StatusCode { get; set; }

    /// <summary>PAY.nl action behind the status (NEW/PENDING/VERIFY/PAID/...).</summary>
    public string StatusAction { get; set; }

    /// <summary>NTU/TGU id.</summary>
    public string TguOrderId { get; set; }

    /// <summary>OAO/PAY id.</summary>
    public string PayOrderId { get; set; }

    /// <summary>Our merchant reference.</summary>
    public string Reference { get; set; }

    /// <summary>Our order guid as sent to PAY.nl (echoed back).</summary>
    public string Extra1 { get; set; }

    /// <summary>URL to re-check the status (&quot;links.status&quot;).</summary>
    public string StatusUrl { get; set; }

    public long AmountMinor { get; set; }

    public string Currency { get; set; }

    /// <summary>
    /// Per-payment amounts; used to match notifications with stale order-level totals.
    /// </summary>
    public IList<PayNLAmount> PaymentAmounts { get; set; }

    public long AuthorizedMinor { get; set; }

    public long CapturedMinor { get; set; }

    public int PaidMethodId { get; set; }

    public string CustomerName { get; set; }

    /// <summary>Human-readable id of the paying method (e.g. "Visa ****1234", "IBAN …5678").</summary>
    public string MethodText { get; set; }

    public bool IsTest { get; set; }

    public string ExpiresAt { get; set; }

    /// <summary>Where this snapshot came from, for warning messages.</summary>
    public string Origin { get; set; }

    public bool IsPaid => PayNLStatus.IsPaid(StatusCode);

    public bool IsAuthorized => PayNLStatus.IsAuthorized(StatusCode);

    public bool IsVerify => PayNLStatus.IsVerify(StatusCode);

    public bool IsPendingConfirmed => PayNLStatus.IsPendingConfirmed(StatusCode);

    public bool IsStarted => PayNLStatus.IsStarted(StatusCode);

    public bool IsAfterPaid => PayNLStatus.IsAfterPaid(StatusCode);

    public bool IsCheckAmount => PayNLStatus.IsCheckAmount(StatusCode);

    public bool IsCancelled => PayNLStatus.IsCancelled(StatusCode);

    public bool IsOpen => PayNLStatus.IsOpen(StatusCode);

    /// <summary>
    /// Only the card suffix and the IBAN tail are shown to customers.
    /// </summary>
    private static string Last4(string value)
    {
        var digits = new string((value ?? "").Where(char.IsAsciiLetterOrDigit).ToArray());

        return digits.Length > 4 ? digits[^4..] : digits;
    }

    public static string DescribeMethod(PayNLCustomerMethod method)
    {
        var data = method?.Data as Newtonsoft.Json.Linq.JObject;
        string Value(string key) => data?[key] is Newtonsoft.Json.Linq.JValue v && v.Value != null
            ? v.Value.ToString()?.Trim()
            : null;

        if (data == null)
            return null;

        var type = (method.Type ?? "").Trim().ToLowerInvariant();
        if (type == "card")
        {
            var brand = Value("scheme") ?? Value("brandName") ?? "Card";
            var pan = Last4(Value("maskedPan"));

            return string.IsNullOrEmpty(pan) ? brand : $"{brand} ****{pan}";
        }

        if (type == "iban")
        {
            var iban = Last4(Value("iban"));

            return string.IsNullOrEmpty(iban) ? "IBAN" : $"IBAN …{iban}";
        }

        return null;
    }

    public static PayNLPaymentData FromOrder(PayNLOrder order, string origin = "api")
    {
        if (order == null)
            return null;

        var payments = (order.Payments ?? []).Where(p => p != null).ToList();
        var status = order.Status?.Code ?? 0;

        // The payment entry whose own status matches the order is the one that moved
        // it (the order itself can lag a moment behind its payment); entries without
        // a per-payment status fall back to the plain last entry.
        var payment = payments.LastOrDefault(p => p.Status != null && p.Status.Code == status)
            ?? payments.LastOrDefault();

        var result = new PayNLPaymentData
        {
            StatusCode = status,
            StatusAction = order.Status?.Action?.Trim(),
            TguOrderId = order.Id?.Trim(),
            PayOrderId = order.OrderId?.Trim(),
            Reference = order.Reference,
            Extra1 = order.Stats?.Extra1?.Trim(),
            AmountMinor = order.Amount?.Value ?? 0,
            Currency = order.Amount?.Currency?.Trim().ToUpperInvariant(),
            AuthorizedMinor = order.AuthorizedAmount?.Value ?? 0,
            CapturedMinor = order.CapturedAmount?.Value ?? 0,
            PaidMethodId = payment?.PaymentMethod?.Id ?? 0,
            CustomerName = payment?.CustomerName,
            MethodText = DescribeMethod(payment?.CustomerMethod),
            IsTest = order.Integration?.Test == true,
            ExpiresAt = order.ExpiresAt,
            Origin = origin
        };

        if (order.Links != null && order.Links.TryGetValue("status", out var statusUrl))
            result.StatusUrl = statusUrl;

        foreach (var entry in payments)
        {
            if (entry.Amount != null)
                result.PaymentAmounts.Add(entry.Amount);
            if (entry.CurrencyAmount != null)
                result.PaymentAmounts.Add(entry.CurrencyAmount);
        }

        return result;
    }

    /// <summary>
    /// True when the snapshot's amount matches the expected minor amount and currency
    /// (compared as PAY.nl reports it).
    /// </summary>
    public bool AmountMatches(long amountMinor, string currencyCode)
    {
        bool Same(long value, string currency)
            => value == amountMinor && (string.IsNullOrWhiteSpace(currency)
                || string.Equals(currency.Trim(), (currencyCode ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        if (AmountMinor > 0 && Same(AmountMinor, Currency))
            return true;

        return PaymentAmounts.Any(a => a != null && Same(a.Value, a.Currency));
    }
}
