/*
 * Newtonsoft.Json shapes for the bodies exchanged with the payment provider: order details with
 * addresses and product lines, refund requests and responses, service configuration with checkout
 * options and methods, and transaction status. Each JsonProperty attribute fixes the wire name, so
 * serialization does not depend on the C# property names. PayNLOrderDetails is the one type that
 * sets up a collection in its constructor, and every other list stays null until JSON fills it.
 * PayNLProduct.TotalMinor is the one piece of logic here, turning a price and a quantity into a
 * rounded line total.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain.Api
{
    public class PayNLOrderDetails
    {
        public PayNLOrderDetails()
        {
            // Products starts as an empty list, so a product can be added right after construction
            // without a null check; a JSON body with "products": null still sets it to null.
            Products = new List<PayNLProduct>();
        }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }

        [JsonProperty("invoiceAddress")]
        public PayNLAddress InvoiceAddress { get; set; }

        [JsonProperty("deliveryAddress")]
        public PayNLAddress DeliveryAddress { get; set; }

        [JsonProperty("products")]
        public List<PayNLProduct> Products { get; set; }
    }

    public class PayNLAddress
    {
        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("streetNumber")]
        public string StreetNumber { get; set; }

        [JsonProperty("streetNumberExtension")]
        public string StreetNumberExtension { get; set; }

        [JsonProperty("zipCode")]
        public string ZipCode { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }
    }

    public class PayNLProduct
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("price")]
        public PayNLAmount Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("vatPercentage")]
        public decimal VatPercentage { get; set; }

        // Line total in minor units, rounded away from zero.
        public long TotalMinor()
        {
            // The code multiplies Price.Value by Quantity and counts a null Price as 0. A price of
            // 1250 at quantity 3 gives 3750, a price of 333 at quantity 0.5 gives 166.5, which
            // rounds to 167, and -166.5 rounds to -167. The cast to long throws OverflowException
            // if the rounded value falls outside the long range.
            return (long)decimal.Round((Price?.Value ?? 0) * Quantity,
                0, System.MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Holds four free-form strings sent under the keys object, extra1, extra2 and extra3.
    /// </summary>
    public class PayNLStats
    {
        [JsonProperty("object")]
        public string Object { get; set; }

        [JsonProperty("extra1")]
        public string Extra1 { get; set; }

        [JsonProperty("extra2")]
        public string Extra2 { get; set; }

        [JsonProperty("extra3")]
        public string Extra3 { get; set; }
    }

    public class PayNLRefundRequest
    {
        [JsonProperty("amount")]
        public PayNLAmount Amount { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("exchangeUrl")]
        public string ExchangeUrl { get; set; }
    }

    public class PayNLRefundResponse
    {
        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("amount")]
        public PayNLAmount Amount { get; set; }

        [JsonProperty("amountRefunded")]
        public PayNLAmount AmountRefunded { get; set; }

        /// <summary>
        /// RefundedTransactions has no initializer, so it is null when the response omits it.
        /// </summary>
        [JsonProperty("refundedTransactions")]
        public List<PayNLRefundedTransaction> RefundedTransactions { get; set; }
    }

    public class PayNLRefundedTransaction
    {
        [JsonProperty("amountRefunded")]
        public PayNLAmount AmountRefunded { get; set; }

        [JsonProperty("refund")]
        public PayNLRefundRef Refund { get; set; }

        /// <summary>
        /// CreatedAt stays a raw string and no date parsing happens here, so its format is whatever
        /// the response sends.
        /// </summary>
        [JsonProperty("createdAt")]
        public string CreatedAt { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }
    }

    public class PayNLRefundRef
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class PayNLServiceConfig
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("testMode")]
        public bool TestMode { get; set; }

        [JsonProperty("secret")]
        public string Secret { get; set; }

        [JsonProperty("checkoutOptions")]
        public List<PayNLCheckoutOption> CheckoutOptions { get; set; }

        /// <summary>
        /// CheckoutSequence is kept as an unparsed JToken, as the Translations properties below
        /// are, so any JSON shape is accepted and is left to the reader to interpret.
        /// </summary>
        [JsonProperty("checkoutSequence")]
        public Newtonsoft.Json.Linq.JToken CheckoutSequence { get; set; }

        [JsonProperty("tguList")]
        public List<PayNLTgu> TguList { get; set; }

        /// <summary>
        /// IsEmpty and Error are skipped by the serializer, so they are never read from a response
        /// body and can only be set by code.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty { get; set; }

        [JsonIgnore]
        public string Error { get; set; }
    }

    public class PayNLCheckoutOption
    {
        [JsonProperty("tag")]
        public string Tag { get; set; }

        /// <summary>
        /// Id is an int here, while PayNLProduct.Id and PayNLMethodOption.Id are strings.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("translations")]
        public Newtonsoft.Json.Linq.JToken Translations { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("smartGrouping")]
        public bool SmartGrouping { get; set; }

        [JsonProperty("paymentMethods")]
        public List<PayNLMethodConfig> PaymentMethods { get; set; }
    }

    public class PayNLMethodConfig
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("translations")]
        public Newtonsoft.Json.Linq.JToken Translations { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("targetCountries")]
        public List<string> TargetCountries { get; set; }

        /// <summary>
        /// MinAmount and MaxAmount are whole numbers, and they stay 0 when the body omits them.
        /// </summary>
        [JsonProperty("minAmount")]
        public long MinAmount { get; set; }

        [JsonProperty("maxAmount")]
        public long MaxAmount { get; set; }

        [JsonProperty("options")]
        public List<PayNLMethodOption> Options { get; set; }
    }

    public class PayNLMethodOption
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }

    public class PayNLTgu
    {
        /// <summary>
        /// The wire name is upper-case "ID", unlike the lower-case "id" used elsewhere; Newtonsoft
        /// writes it exactly as given and also matches other casings when reading.
        /// </summary>
        [JsonProperty("ID")]
        public int Id { get; set; }

        [JsonProperty("share")]
        public int Share { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    public class PayNLTransactionInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }

        [JsonProperty("status")]
        public PayNLTransactionStatusInfo Status { get; set; }

        /// <summary>
        /// Amount, AmountPaid and AmountRefunded are separate PayNLAmount objects, and each is null
        /// when its field is missing.
        /// </summary>
        [JsonProperty("amount")]
        public PayNLAmount Amount { get; set; }

        [JsonProperty("amountPaid")]
        public PayNLAmount AmountPaid { get; set; }

        [JsonProperty("amountRefunded")]
        public PayNLAmount AmountRefunded { get; set; }

        [JsonProperty("paymentMethod")]
        public PayNLTransactionMethodInfo PaymentMethod { get; set; }

        [JsonProperty("integration")]
        public PayNLTransactionIntegrationInfo Integration { get; set; }
    }

    public class PayNLTransactionStatusInfo
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("phase")]
        public string Phase { get; set; }
    }

    public class PayNLTransactionMethodInfo
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// SubId is nullable, so a missing or null subId reads as null; Id is a plain int, and a
        /// JSON null for it makes Newtonsoft throw rather than default to 0.
        /// </summary>
        [JsonProperty("subId")]
        public int? SubId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class PayNLTransactionIntegrationInfo
    {
        /// <summary>
        /// A missing testMode reads as false.
        /// </summary>
        [JsonProperty("testMode")]
        public bool TestMode { get; set; }
    }
}
