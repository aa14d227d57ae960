// Part of the nopCommerce stand-in: working order, order processing, totals, cart, gift card, reward point, payment and payment plug-in services.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Orders
{
    public class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

        public async Task<Order> GetOrderByGuidAsync(Guid orderGuid)
            => (await orderRepository.GetAllAsync(q => q.Where(o => o.OrderGuid == orderGuid))).FirstOrDefault();

        public Task InsertOrderAsync(Order order) => orderRepository.InsertAsync(order);

        public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

        public Task InsertOrderItemAsync(OrderItem orderItem) => orderItemRepository.InsertAsync(orderItem);

        public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => orderItemRepository.GetAllAsync(q => q.Where(i => i.OrderId == orderId).OrderBy(i => i.Id));

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) => orderNoteRepository.GetAllAsync(q => q.Where(n => n.OrderId == orderId).OrderBy(n => n.Id));

        /// <summary>
        /// SearchOrdersAsync takes no filters and returns every order not flagged deleted, newest
        /// id first, as a plain list. nopCommerce's version filters by store, customer, statuses,
        /// dates and more, and returns a paged list.
        /// </summary>
        public Task<IList<Order>> SearchOrdersAsync() => orderRepository.GetAllAsync(q => q.Where(o => !o.Deleted).OrderByDescending(o => o.Id));
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private const string ProcessPaymentRequestKey = "OrderPaymentInfo";
        private readonly OrderService _orderService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ICustomerService _customerService;
        private readonly IRepository<Address> _addressRepository;
        private readonly IRepository<ShoppingCartItem> _cartRepository;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPaymentService _paymentService;
        private readonly IWorkContext _workContext;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Nop.Services.Helpers.IWebHelper _webHelper;

        public OrderProcessingService(IOrderService orderService, IOrderTotalCalculationService orderTotalCalculationService, IShoppingCartService shoppingCartService,
            ICustomerService customerService, IRepository<Address> addressRepository, IRepository<ShoppingCartItem> cartRepository, IPaymentPluginManager paymentPluginManager,
            IPaymentService paymentService, IWorkContext workContext, IHttpContextAccessor httpContextAccessor, Nop.Services.Helpers.IWebHelper webHelper)
        {
            _orderService = (OrderService)orderService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _customerService = customerService;
            _addressRepository = addressRepository;
            _cartRepository = cartRepository;
            _paymentPluginManager = paymentPluginManager;
            _paymentService = paymentService;
            _workContext = workContext;
            _httpContextAccessor = httpContextAccessor;
            _webHelper = webHelper;
        }

        private Task AddNoteAsync(Order order, string note)
            => _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        private async Task SetPaymentStatusAsync(Order order, PaymentStatus status, string note)
        {
            order.PaymentStatus = status;
            if (status == PaymentStatus.Paid && order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, note);
        }

        /// <summary>Makes the order from the customer's cart after the processor has processed the payment.</summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (customer == null || !cart.Any())
            {
                result.Errors.Add("Cart is empty");
                return result;
            }
            foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart, null, true))
                result.Errors.Add(warning);

            var (discountInclTax, discountExclTax, _, subTotalInclTax, subTotalExclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
            var (shippingInclTax, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
            var (taxTotal, taxRates) = await _orderTotalCalculationService.GetTaxTotalAsync(cart, true);
            var total = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName);
            if (total.shoppingCartTotal == null)
                result.Errors.Add("Order total couldn't be calculated");
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (processor == null)
                result.Errors.Add("Payment method couldn't be loaded");
            if (!result.Success)
                return result;

            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            processPaymentRequest.OrderTotal = total.shoppingCartTotal.Value;
            var paymentResult = await processor.ProcessPaymentAsync(processPaymentRequest);
            foreach (var error in paymentResult.Errors)
                result.Errors.Add(error);
            if (!result.Success)
                return result;

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            var addressCopy = JsonSerializer.Deserialize<Address>(JsonSerializer.Serialize(billingAddress ?? new Address()));
            await _addressRepository.InsertAsync(addressCopy);
            var currency = await _workContext.GetWorkingCurrencyAsync();

            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                CustomerLanguageId = (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0,
                CustomerIp = _webHelper.GetCurrentIpAddress(),
                CustomerCurrencyCode = currency.CurrencyCode,
                CurrencyRate = currency.Rate,
                OrderSubtotalInclTax = subTotalInclTax,
                OrderSubtotalExclTax = subTotalExclTax,
                OrderSubTotalDiscountInclTax = discountInclTax,
                OrderSubTotalDiscountExclTax = discountExclTax,
                OrderShippingInclTax = shippingInclTax ?? 0m,
                OrderShippingExclTax = shippingExclTax ?? 0m,
                PaymentMethodAdditionalFeeInclTax = fee,
                PaymentMethodAdditionalFeeExclTax = fee,
                TaxRates = string.Join(";", taxRates.Select(r => $"{r.Key}:{r.Value}")),
                OrderDiscount = total.discountAmount,
                OrderTotal = total.shoppingCartTotal.Value,
                BillingAddressId = addressCopy.Id,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CustomValuesXml = processPaymentRequest.CustomValues.SerializeToXml(),
                PaymentStatus = paymentResult.NewPaymentStatus,
                OrderStatus = paymentResult.NewPaymentStatus == PaymentStatus.Paid ? OrderStatus.Processing : OrderStatus.Pending
            };
            // After saving, the stub only copies the cart lines into order items and deletes them.
            // nopCommerce also adjusts inventory, records discount, gift card and reward point
            // usage, and sends notifications.
            await _orderService.InsertOrderAsync(order);
            order.CustomOrderNumber = order.Id.ToString();
            await _orderService.UpdateOrderAsync(order);

            foreach (var item in cart)
            {
                var (unitPrice, _) = await _shoppingCartService.GetUnitPriceAsync(item, true);
                var (subTotal, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
                await _orderService.InsertOrderItemAsync(new OrderItem
                {
                    OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity,
                    UnitPriceInclTax = unitPrice, PriceInclTax = subTotal, PriceExclTax = subTotal
                });
                await _cartRepository.DeleteAsync(item);
            }
            await AddNoteAsync(order, "Order placed");
            result.PlacedOrder = order;
            return result;
        }

        public Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var session = _httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;
            if (processPaymentRequest == null)
                session?.Remove(ProcessPaymentRequestKey);
            else
                session?.SetString(ProcessPaymentRequestKey, JsonSerializer.Serialize(processPaymentRequest));
            return Task.CompletedTask;
        }

        public bool CanRefundOffline(Order order) => order.OrderTotal > 0m && order.RefundedAmount == 0m && order.PaymentStatus == PaymentStatus.Paid;

        public async Task RefundOfflineAsync(Order order)
        {
            // The stub does not check CanRefundOffline first. nopCommerce throws an exception when
            // it is false.
            order.RefundedAmount += order.OrderTotal;
            await SetPaymentStatusAsync(order, PaymentStatus.Refunded, $"Order has been marked as refunded. Amount = {order.OrderTotal:0.00}");
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
            => amountToRefund > 0m && order.RefundedAmount + amountToRefund <= order.OrderTotal
               && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            // The stub does not check CanPartiallyRefundOffline first. nopCommerce throws an
            // exception when it is false.
            order.RefundedAmount += amountToRefund;
            await SetPaymentStatusAsync(order, order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded,
                $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");
        }

        public bool CanVoidOffline(Order order) => order.OrderTotal > 0m && order.PaymentStatus == PaymentStatus.Authorized;

        /// <summary>
        /// The stub does not check CanVoidOffline first. nopCommerce throws an exception when it is
        /// false.
        /// </summary>
        public Task VoidOfflineAsync(Order order) => SetPaymentStatusAsync(order, PaymentStatus.Voided, "Order has been marked as voided");

        public bool CanMarkOrderAsAuthorized(Order order) => order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

        public Task MarkAsAuthorizedAsync(Order order) => SetPaymentStatusAsync(order, PaymentStatus.Authorized, "Order has been marked as authorized");

        public bool CanMarkOrderAsPaid(Order order)
            => order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.PartiallyRefunded or PaymentStatus.Voided);

        /// <summary>
        /// The stub does not check CanMarkOrderAsPaid first. nopCommerce throws an exception when
        /// it is false.
        /// </summary>
        public Task MarkOrderAsPaidAsync(Order order) => SetPaymentStatusAsync(order, PaymentStatus.Paid, "Order has been marked as paid");

        /// <summary>
        /// Both minimum checks always pass in this stub. nopCommerce compares the cart against the
        /// minimum order subtotal and total amounts in its order settings.
        /// </summary>
        public Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) => Task.FromResult(true);

        public Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) => Task.FromResult(true);

        private async Task<IList<string>> ThroughProcessorAsync<TResult>(Order order, string action, bool allowed,
            Func<IPaymentMethod, Task<TResult>> call, Func<TResult, IList<string>> errors, Func<TResult, Task> onSuccess)
        {
            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            IList<string> result = processor == null ? ["Payment method couldn't be loaded"] : !allowed ? [$"{action} is not possible for this order"] : null;
            if (result == null)
            {
                var paymentResult = await call(processor);
                result = errors(paymentResult);
                if (!result.Any())
                    await onSuccess(paymentResult);
            }
            if (result.Any())
                await AddNoteAsync(order, $"Unable to {action.ToLowerInvariant()} order. {string.Join(". ", result)}");
            return result;
        }

        public Task<IList<string>> CaptureAsync(Order order)
            => ThroughProcessorAsync(order, "Capture", order.PaymentStatus == PaymentStatus.Authorized,
                p => p.SupportCapture ? p.CaptureAsync(new CapturePaymentRequest { Order = order }) : Task.FromResult(Fail<CapturePaymentResult>("Capture method not supported")),
                r => r.Errors, async r =>
                {
                    order.CaptureTransactionId = r.CaptureTransactionId;
                    order.CaptureTransactionResult = r.CaptureTransactionResult;
                    await SetPaymentStatusAsync(order, r.NewPaymentStatus, "Order has been captured");
                });

        public Task<IList<string>> VoidAsync(Order order)
            => ThroughProcessorAsync(order, "Void", order.PaymentStatus == PaymentStatus.Authorized,
                p => p.SupportVoid ? p.VoidAsync(new VoidPaymentRequest { Order = order }) : Task.FromResult(Fail<VoidPaymentResult>("Void method not supported")),
                r => r.Errors, r => SetPaymentStatusAsync(order, r.NewPaymentStatus, "Order has been voided"));

        public Task<IList<string>> RefundAsync(Order order)
            => RefundThroughProcessorAsync(order, order.OrderTotal - order.RefundedAmount, false);

        public Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
            => RefundThroughProcessorAsync(order, amountToRefund, true);

        private Task<IList<string>> RefundThroughProcessorAsync(Order order, decimal amount, bool partial)
            => ThroughProcessorAsync(order, partial ? "Partially refund" : "Refund",
                amount > 0m && order.RefundedAmount + amount <= order.OrderTotal && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded,
                p => (partial ? p.SupportPartiallyRefund : p.SupportRefund)
                    ? p.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = partial })
                    : Task.FromResult(Fail<RefundPaymentResult>("Refund method not supported")),
                r => r.Errors, async r =>
                {
                    order.RefundedAmount += amount;
                    await SetPaymentStatusAsync(order, r.NewPaymentStatus, $"Order has been {(partial ? "partially " : "")}refunded. Amount = {amount:0.00}");
                });

        private static T Fail<T>(string error) where T : new()
        {
            var result = new T();
            ((dynamic)result).AddError(error);
            return result;
        }
    }

    /// <summary>Totals from the cart lines; tax, shipping, discounts, gift cards and reward points are zero.</summary>
    public class OrderTotalCalculationService(IShoppingCartService shoppingCartService, IPaymentService paymentService, ICustomerService customerService, IGenericAttributeService genericAttributeService) : IOrderTotalCalculationService
    {
        /// <summary>
        /// The total here is subtotal plus shipping, tax and the payment fee, rounded to two
        /// places. Unlike nopCommerce, it never applies order-total discounts, gift cards or reward
        /// points, so those parts of the tuple are always zero or empty.
        /// </summary>
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount, decimal paymentMethodAdditionalFee)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var (_, _, _, subTotal, _, _, _, _) = await GetShoppingCartSubTotalsAsync(cart);
            var (shipping, _, _, _) = await GetShoppingCartShippingTotalsAsync(cart);
            var (tax, _) = await GetTaxTotalAsync(cart, usePaymentMethodAdditionalFee);
            var fee = 0m;
            if (usePaymentMethodAdditionalFee && cart.Any())
            {
                var customer = await customerService.GetCustomerByIdAsync(cart[0].CustomerId);
                var systemName = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                if (!string.IsNullOrEmpty(systemName))
                    fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, systemName);
            }
            var total = Math.Round(subTotal + (shipping ?? 0m) + tax + fee, 2);
            return (total, 0m, new List<AppliedGiftCard>(), 0, 0m, fee);
        }

        public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, decimal subTotalWithoutDiscountInclTax, decimal subTotalInclTax, decimal subTotalExclTax, decimal subTotalWithoutDiscountExclTax, decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
        {
            // The stub applies no discounts and no tax, so the incl-tax and excl-tax subtotals are
            // the same sum. For example, 2 × 5.00 plus 1 × 3.50 gives 13.50 in all four subtotal
            // slots.
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
            return (0m, 0m, subTotal, subTotal, subTotal, subTotal, 0m, new SortedDictionary<decimal, decimal>());
        }

        public async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, decimal discountAmount)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
            => await shoppingCartService.ShoppingCartRequiresShippingAsync(cart) ? (null, null, 0m, 0m) : (0m, 0m, 0m, 0m);

        /// <summary>
        /// Tax is always zero with no rates, and the argument is ignored. nopCommerce computes tax
        /// on items, shipping and the payment fee through its tax service.
        /// </summary>
        public Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee)
            => Task.FromResult((0m, new SortedDictionary<decimal, decimal>()));
    }

    public class ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IProductService productService) : IShoppingCartService
    {
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType shoppingCartType, int storeId)
            => cartRepository.GetAllAsync(q => q.Where(i => i.CustomerId == customer.Id && i.ShoppingCartTypeId == (int)shoppingCartType && i.StoreId == storeId).OrderBy(i => i.Id));

        /// <summary>
        /// The unit price here is the product's Price alone, or 0 for a missing product, and
        /// includeDiscounts is ignored. nopCommerce also applies attributes, tier prices,
        /// customer-entered prices and discounts.
        /// </summary>
        public async Task<(decimal unitPrice, decimal discountAmount)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
            => ((await productService.GetProductByIdAsync(shoppingCartItem.ProductId))?.Price ?? 0m, 0m);

        public async Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
            => ((await GetUnitPriceAsync(shoppingCartItem, includeDiscounts)).unitPrice * shoppingCartItem.Quantity, 0m);

        public async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> cart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            var warnings = new List<string>();
            foreach (var item in cart)
                warnings.AddRange(await GetShoppingCartItemWarningsAsync(null, item.ShoppingCartType, await productService.GetProductByIdAsync(item.ProductId), item.StoreId,
                    item.AttributesXml, item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc, item.Quantity, false, item.Id, true, true, true, true, true));
            return warnings;
        }

        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool addRequiredProducts,
            int shoppingCartItemId, bool checkStandard, bool checkAttributes, bool checkGiftCard, bool checkRequiredProducts, bool checkRental)
        {
            // Only a missing product or a non-positive quantity yields a warning, and every check
            // flag is ignored. nopCommerce also checks publishing, stock, minimum and maximum
            // quantities, attributes, gift card and rental details.
            IList<string> warnings = new List<string>();
            if (product == null)
                warnings.Add("Product not found");
            else if (quantity <= 0)
                warnings.Add($"{product.Name}: quantity should be positive");
            return Task.FromResult(warnings);
        }

        /// <summary>
        /// This always returns false, so the shipping totals above are always zero. nopCommerce
        /// returns true when any cart product has shipping enabled.
        /// </summary>
        public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> cart) => Task.FromResult(false);

        public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1)
        {
            // An existing line is matched by product id alone. nopCommerce also compares
            // attributes, the entered price and rental dates before merging quantities.
            var item = (await GetShoppingCartAsync(customer, shoppingCartType, storeId)).FirstOrDefault(i => i.ProductId == product.Id);
            var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, null, 0m, null, null,
                (item?.Quantity ?? 0) + quantity, false, item?.Id ?? 0, true, true, true, true, true);
            if (warnings.Any())
                return warnings;
            if (item == null)
                await cartRepository.InsertAsync(new ShoppingCartItem { CustomerId = customer.Id, StoreId = storeId, ProductId = product.Id, Quantity = quantity, ShoppingCartType = shoppingCartType });
            else
            {
                item.Quantity += quantity;
                await cartRepository.UpdateAsync(item);
            }
            return warnings;
        }
    }

    public class GiftCardService(IRepository<GiftCardUsageHistory> historyRepository) : IGiftCardService
    {
        public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
            => historyRepository.GetAllAsync(q => q.Where(h => h.UsedWithOrderId == order.Id));
    }

    public class RewardPointService(IRepository<RewardPointsHistory> historyRepository) : IRewardPointService
    {
        public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId) => historyRepository.GetByIdAsync(rewardPointsHistoryEntryId);
    }
}

namespace Nop.Services.Payments
{
    public class PaymentService(IPaymentPluginManager paymentPluginManager) : IPaymentService
    {
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var processor = await paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            var fee = processor == null ? 0m : await processor.GetAdditionalHandlingFeeAsync(cart);
            return fee < 0m ? 0m : Math.Round(fee, 2);
        }
    }

    /// <summary>Finds the processor by system name among the registered payment methods; installed ones are active.</summary>
    public class PaymentPluginManager(IServiceProvider serviceProvider, PluginRegistry pluginRegistry) : IPaymentPluginManager
    {
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
        {
            var type = pluginRegistry.PluginTypes.FirstOrDefault(t => typeof(IPaymentMethod).IsAssignableFrom(t)
                && string.Equals(pluginRegistry.GetSystemName(t), systemName, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(type == null ? null : (IPaymentMethod)serviceProvider.GetRequiredService(type));
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod)
            => paymentMethod != null && pluginRegistry.Installed.Contains(pluginRegistry.GetSystemName(paymentMethod.GetType()));
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>The plug-in assemblies of the host, their plug-in types, system names and which are installed.</summary>
    public class PluginRegistry
    {
        public PluginRegistry(IEnumerable<Assembly> assemblies)
        {
            Assemblies = assemblies.Distinct().ToList();
            PluginTypes = Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t)).ToList();
        }

        public IList<Assembly> Assemblies { get; }
        public IList<Type> PluginTypes { get; }
        public HashSet<string> Installed { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>"SystemName" of the plugin.json beside the plug-in's assembly, else its public static SystemName.</summary>
        public string GetSystemName(Type pluginType)
        {
            var file = Path.Combine(Path.GetDirectoryName(pluginType.Assembly.Location) ?? "", "plugin.json");
            if (File.Exists(file) && JsonDocument.Parse(File.ReadAllText(file)).RootElement.TryGetProperty("SystemName", out var name))
                return name.GetString();
            return pluginType.Assembly.GetTypes()
                .Select(t => t.GetField("SystemName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? t.GetProperty("SystemName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null))
                .OfType<string>().FirstOrDefault();
        }
    }
}
