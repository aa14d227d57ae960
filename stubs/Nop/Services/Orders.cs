// Part of the nopCommerce stand-in: order and payment service contracts, custom values and payment request/result types.
using System.Collections;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Orders
{
    /// <summary>
    /// SearchOrdersAsync takes no filters or paging here and returns a plain list; nopCommerce's
    /// version takes store, customer, date and status filters with a page index and size and
    /// returns a paged list.
    /// </summary>
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

        /// <summary>All orders, newest first.</summary>
        Task<IList<Order>> SearchOrdersAsync();
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

        // Admin order page actions, through the order's payment processor; each returns the errors.
        Task<IList<string>> CaptureAsync(Order order);
        Task<IList<string>> VoidAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount, decimal paymentMethodAdditionalFee)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);

        Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, decimal subTotalWithoutDiscountInclTax, decimal subTotalInclTax, decimal subTotalExclTax, decimal subTotalWithoutDiscountExclTax, decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);

        Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, decimal discountAmount)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);

        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee);
    }

    /// <summary>
    /// AddToCartAsync takes only customer, product, cart type, store and quantity; nopCommerce's
    /// version also takes attributes XML, a customer-entered price, rental dates and whether to add
    /// required products.
    /// </summary>
    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType shoppingCartType, int storeId);
        Task<(decimal unitPrice, decimal discountAmount)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> cart, string checkoutAttributesXml, bool validateCheckoutAttributes);

        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool addRequiredProducts,
            int shoppingCartItemId, bool checkStandard, bool checkAttributes, bool checkGiftCard, bool checkRequiredProducts, bool checkRental);

        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> cart);

        /// <summary>Adds the product to the cart (or raises its quantity); returns the warnings.</summary>
        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);
    }

    public interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    /// <summary>
    /// Holds only the usable amount; nopCommerce's class also carries the gift card itself.
    /// </summary>
    public class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public class CustomValue
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Named values of an order, kept in Order.CustomValuesXml.</summary>
    public class CustomValues : IEnumerable<CustomValue>
    {
        private readonly List<CustomValue> _values = new();

        public object this[string name]
        {
            get => _values.FirstOrDefault(v => v.Name == name)?.Value;
            set
            {
                _values.RemoveAll(v => v.Name == name);
                _values.Add(new CustomValue { Name = name, Value = value });
            }
        }

        public void FillByXml(string customValuesXml, bool clearFirst = true)
        {
            if (clearFirst)
                _values.Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            foreach (var item in XElement.Parse(customValuesXml).Elements("item"))
                this[(string)item.Attribute("name")] = item.Value;
        }

        public string SerializeToXml()
            => new XElement("values", _values.Select(v => new XElement("item", new XAttribute("name", v.Name), v.Value?.ToString()))).ToString(SaveOptions.DisableFormatting);

        public IEnumerator<CustomValue> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>
    /// Lacks the recurring-payment members of nopCommerce's interface, such as
    /// ProcessRecurringPaymentAsync, CancelRecurringPaymentAsync and the recurring payment type and
    /// payment method type properties.
    /// </summary>
    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        bool SkipPaymentInfo { get; }
    }

    /// <summary>
    /// Carries only these fields; nopCommerce's request also holds credit card details and
    /// recurring-payment settings.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    /// <summary>
    /// Has no transaction ids or recurring-payment fields here; nopCommerce's result provides them,
    /// such as the authorization and capture transaction ids.
    /// </summary>
    public class ProcessPaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }
}
