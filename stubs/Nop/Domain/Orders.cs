// Part of the nopCommerce stand-in: order, cart and payment entities, enums and settings.
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Orders
{
    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public bool Deleted { get; set; }
        public string CustomOrderNumber { get; set; }
        public int PaymentStatusId { get; set; }
        public int OrderStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public string ShippingMethod { get; set; }
        public bool PickupInStore { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public string TaxRates { get; set; }
        public int CustomerLanguageId { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public string CustomerIp { get; set; }
        public string CustomValuesXml { get; set; }

        public PaymentStatus PaymentStatus
        {
            get => (PaymentStatus)PaymentStatusId;
            set => PaymentStatusId = (int)value;
        }

        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public int ShoppingCartTypeId { get; set; }

        public ShoppingCartType ShoppingCartType
        {
            get => (ShoppingCartType)ShoppingCartTypeId;
            set => ShoppingCartTypeId = (int)value;
        }
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1
    }

    /// <summary>
    /// Values run 0, 1, 2 here, and there is no Complete. nopCommerce uses 10, 20, 30 (Complete)
    /// and 40, so OrderStatusId 2 means Cancelled here, and 0, the default, means Pending.
    /// </summary>
    public enum OrderStatus
    {
        Pending,
        Processing,
        Cancelled
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    /// <summary>
    /// Empty here, while nopCommerce's ShoppingCartSettings carries many properties.
    /// </summary>
    public class ShoppingCartSettings : ISettings { }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// Values run 0 to 5 here, while nopCommerce stores 10, 20, 30, 35, 40 and 50, so
    /// PaymentStatusId 2 is Paid here.
    /// </summary>
    public enum PaymentStatus
    {
        Pending,
        Authorized,
        Paid,
        PartiallyRefunded,
        Refunded,
        Voided
    }

    public class PaymentSettings : ISettings
    {
        public bool SkipPaymentInfoStepForRedirectionPaymentMethods { get; set; }
        public bool RoundPricesDuringCalculation { get; set; }
    }
}
