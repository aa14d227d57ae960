/*
 * Mapping types for PAY.nl JSON bodies using Newtonsoft attributes, so the JsonProperty strings
 * must match the wire names exactly while the C# names are free. PayNLOrder and its nested types
 * are flattened by PayNLPaymentData.FromOrder into a status snapshot. PayNLOrderCreateRequest and
 * its nested types describe a new order. PayNLAmount and PayNLIntegration appear on both sides,
 * and PayNLError with PayNLViolation hold an error body.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;

/// <summary>
/// Any key absent from the body leaves its property null, including Violations.
/// </summary>
public class PayNLError
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("detail")]
    public string Detail { get; set; }

    [JsonProperty("violations")]
    public List<PayNLViolation> Violations { get; set; }
}

public class PayNLViolation
{
    [JsonProperty("propertyPath")]
    public string PropertyPath { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }
}

/// <summary>
/// FromOrder tolerates a null Status, Amount, AuthorizedAmount, CapturedAmount, Payments or Links,
/// mapping missing amounts and status to 0. Id goes to TguOrderId and OrderId to PayOrderId, both
/// trimmed, while Reference is copied untrimmed.
/// </summary>
public class PayNLOrder
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("serviceId")]
    public string ServiceId { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("orderId")]
    public string OrderId { get; set; }

    [JsonProperty("uuid")]
    public string Uuid { get; set; }

    /// <summary>
    /// Code is the number every PayNLStatus check in PayNLPaymentData runs on; a missing status
    /// becomes 0.
    /// </summary>
    [JsonProperty("status")]
    public PayNLOrderStatus Status { get; set; }

    [JsonProperty("integration")]
    public PayNLIntegration Integration { get; set; }

    [JsonProperty("stats")]
    public PayNLStats Stats { get; set; }

    [JsonProperty("amount")]
    public PayNLAmount Amount { get; set; }

    [JsonProperty("authorizedAmount")]
    public PayNLAmount AuthorizedAmount { get; set; }

    [JsonProperty("capturedAmount")]
    public PayNLAmount CapturedAmount { get; set; }

    /// <summary>
    /// FromOrder skips null entries and takes the last entry whose own status code equals the
    /// order's as the paying one, or else the plain last entry. It also adds every entry's Amount
    /// and CurrencyAmount to PaymentAmounts.
    /// </summary>
    [JsonProperty("payments")]
    public List<PayNLOrderPayment> Payments { get; set; }

    [JsonProperty("createdAt")]
    public string CreatedAt { get; set; }

    /// <summary>
    /// Kept as a raw string and copied unparsed into the snapshot.
    /// </summary>
    [JsonProperty("expiresAt")]
    public string ExpiresAt { get; set; }

    [JsonProperty("completedAt")]
    public string CompletedAt { get; set; }

    /// <summary>
    /// Only the "status" key is read, becoming StatusUrl; other links are ignored there.
    /// </summary>
    [JsonProperty("links")]
    public Dictionary<string, string> Links { get; set; }
}

public class PayNLOrderStatus
{
    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("action")]
    public string Action { get; set; }
}

public class PayNLOrderPayment
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("paymentMethod")]
    public PayNLMethodRef PaymentMethod { get; set; }

    [JsonProperty("customerName")]
    public string CustomerName { get; set; }

    [JsonProperty("customerMethod")]
    public PayNLCustomerMethod CustomerMethod { get; set; }

    [JsonProperty("status")]
    public PayNLOrderStatus Status { get; set; }

    [JsonProperty("amount")]
    public PayNLAmount Amount { get; set; }

    /// <summary>
    /// Both this and Amount go into PaymentAmounts, so AmountMatches accepts a match on either one.
    /// </summary>
    [JsonProperty("currencyAmount")]
    public PayNLAmount CurrencyAmount { get; set; }
}

public class PayNLMethodRef
{
    /// <summary>
    /// Becomes PaidMethodId; an absent reference yields 0.
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }
}

public class PayNLCustomerMethod
{
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>
    /// Method-specific details (scheme/maskedPan for cards, iban for IBAN); kept raw
    /// and interrogated only for customer-facing display.
    /// </summary>
    [JsonProperty("data")]
    public Newtonsoft.Json.Linq.JToken Data { get; set; }
}

public class PayNLOrderCreateRequest
{
    [JsonProperty("serviceId")]
    public string ServiceId { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("returnUrl")]
    public string ReturnUrl { get; set; }

    [JsonProperty("exchangeUrl")]
    public string ExchangeUrl { get; set; }

    [JsonProperty("amount")]
    public PayNLAmount Amount { get; set; }

    [JsonProperty("paymentMethod")]
    public PayNLPaymentMethodInput PaymentMethod { get; set; }

    [JsonProperty("integration")]
    public PayNLIntegration Integration { get; set; }

    [JsonProperty("customer")]
    public PayNLCustomer Customer { get; set; }

    [JsonProperty("order")]
    public PayNLOrderDetails Order { get; set; }

    [JsonProperty("stats")]
    public PayNLStats Stats { get; set; }
}

/// <summary>
/// Value is in minor units of Currency, for example 1234 with "EUR" for 12.34 euro. FromOrder trims
/// and upper-cases Currency, and AmountMatches skips the currency check when it is blank and
/// otherwise compares it case-insensitively.
/// </summary>
public class PayNLAmount
{
    [JsonProperty("value")]
    public long Value { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }
}

public class PayNLPaymentMethodInput
{
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>
    /// Optional structured input (e.g. issuer id for iDEAL).
    /// </summary>
    [JsonProperty("input")]
    public Newtonsoft.Json.Linq.JObject Input { get; set; }
}

public class PayNLIntegration
{
    /// <summary>
    /// FromOrder counts only an explicit true as test, so both null and false read as live.
    /// </summary>
    [JsonProperty("test")]
    public bool? Test { get; set; }
}

public class PayNLCustomer
{
    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("firstName")]
    public string FirstName { get; set; }

    [JsonProperty("lastName")]
    public string LastName { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("birthDate")]
    public string BirthDate { get; set; }

    [JsonProperty("locale")]
    public string Locale { get; set; }

    [JsonProperty("ipAddress")]
    public string IpAddress { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("company")]
    public PayNLCompany Company { get; set; }
}

public class PayNLCompany
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("vatNumber")]
    public string VatNumber { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }
}
