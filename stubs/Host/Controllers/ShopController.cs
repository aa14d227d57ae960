// Example host for the plug-in (stand-in for the shop): the shop pages the plug-in links to or needs to be driven.
using MelveVo.Plugin.Payments.PayNLPayment;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework;

namespace Host.Controllers;

public record CartLine(string Name, int Quantity, decimal SubTotal);

public record CartModel(IList<CartLine> Lines, decimal? Total);

public record OrderModel(Order Order, IList<OrderNote> Notes);

public class ShopController : Controller
{
    private const string SystemName = "Payments.PayNLPayment";

    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IProductService _productService;
    private readonly IShoppingCartService _cartService;
    private readonly IOrderTotalCalculationService _totalService;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly INotificationService _notificationService;

    public ShopController(IWorkContext workContext, IStoreContext storeContext, IProductService productService,
        IShoppingCartService cartService, IOrderTotalCalculationService totalService, IOrderService orderService,
        IOrderProcessingService orderProcessingService, IPaymentPluginManager paymentPluginManager, INotificationService notificationService)
    {
        _workContext = workContext;
        _storeContext = storeContext;
        _productService = productService;
        _cartService = cartService;
        _totalService = totalService;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _paymentPluginManager = paymentPluginManager;
        _notificationService = notificationService;
    }

    [HttpGet("", Name = "HomePage")]
    public async Task<IActionResult> Home() => View(await _productService.GetAllProductsAsync());

    [HttpPost("cart/add/{productId:int}", Name = "AddToCart")]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        await _cartService.AddToCartAsync(await _workContext.GetCurrentCustomerAsync(), await _productService.GetProductByIdAsync(productId),
            ShoppingCartType.ShoppingCart, store.Id, quantity);
        return RedirectToRoute("ShoppingCart");
    }

    [HttpGet("cart", Name = "ShoppingCart")]
    public async Task<IActionResult> Cart()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await _cartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, store.Id);
        var lines = new List<CartLine>();
        foreach (var item in cart)
            lines.Add(new CartLine((await _productService.GetProductByIdAsync(item.ProductId)).Name, item.Quantity,
                (await _cartService.GetSubTotalAsync(item, true)).subTotal));
        var total = cart.Any() ? (await _totalService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal : 0;
        return View(new CartModel(lines, total));
    }

    [HttpGet("checkout/paymentinfo", Name = "CheckoutPaymentInfo")]
    public IActionResult PaymentInfo() => View();

    [HttpPost("checkout/confirm", Name = "CheckoutConfirm")]
    public async Task<IActionResult> Confirm()
    {
        var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(SystemName);
        var errors = await processor.ValidatePaymentFormAsync(Request.Form);
        if (!errors.Any())
        {
            var request = await processor.GetPaymentInfoAsync(Request.Form);
            request.StoreId = (await _storeContext.GetCurrentStoreAsync()).Id;
            request.CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id;
            request.PaymentMethodSystemName = SystemName;
            request.OrderGuid = Guid.NewGuid();
            var result = await _orderProcessingService.PlaceOrderAsync(request);
            if (result.Success)
            {
                await processor.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
                if (!string.IsNullOrEmpty(Response.Headers.Location))
                    return new EmptyResult();
                return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
            }
            errors = result.Errors;
        }
        foreach (var error in errors)
            _notificationService.ErrorNotification(error);
        return RedirectToRoute("CheckoutPaymentInfo");
    }

    [HttpGet("checkout/completed/{orderId:int}", Name = "CheckoutCompleted")]
    public async Task<IActionResult> Completed(int orderId) => View(await _orderService.GetOrderByIdAsync(orderId));

    [HttpGet("orders", Name = "Orders")]
    public async Task<IActionResult> Orders() => View(await _orderService.SearchOrdersAsync());

    [HttpGet("orderdetails/{orderId:int}", Name = "OrderDetails")]
    public async Task<IActionResult> OrderDetails(int orderId)
        => View(new OrderModel(await _orderService.GetOrderByIdAsync(orderId), await _orderService.GetOrderNotesByOrderIdAsync(orderId)));

    /// <summary>
    /// Runs capture, void and refunds with no permission check, whereas nopCommerce's admin order
    /// actions first check that the user may manage orders.
    /// </summary>
    [HttpPost("admin/order/{orderId:int}/{operation}", Name = "OrderAction")]
    public async Task<IActionResult> OrderAction(int orderId, string operation, decimal amount = 0)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        var errors = operation switch
        {
            "capture" => await _orderProcessingService.CaptureAsync(order),
            "void" => await _orderProcessingService.VoidAsync(order),
            "refund" => await _orderProcessingService.RefundAsync(order),
            "partialrefund" => await _orderProcessingService.PartiallyRefundAsync(order, amount),
            _ => new List<string> { "Unknown operation " + operation }
        };
        foreach (var error in errors)
            _notificationService.ErrorNotification(error);
        if (!errors.Any())
            _notificationService.SuccessNotification($"Order {orderId}: {operation} done");
        return RedirectToRoute("OrderDetails", new { orderId });
    }

    /// <summary>
    /// Gives the same fixed text for any system name, whereas nopCommerce looks the topic up and
    /// renders its body.
    /// </summary>
    [HttpGet("t-popup/{SystemName}", Name = "TopicPopup")]
    public IActionResult TopicPopup(string systemName) => Content($"{systemName}: the example shop's terms of service. Paying means you agree to them.");

    [HttpPost("admin/runtask", Name = "RunTask")]
    public async Task<IActionResult> RunTask([FromServices] IScheduleTaskService taskService, [FromServices] IScheduleTaskRunner taskRunner)
    {
        await taskRunner.ExecuteAsync(await taskService.GetTaskByTypeAsync(PayNLDefaults.TaskType));
        _notificationService.SuccessNotification("Task " + PayNLDefaults.TaskType + " ran");
        return RedirectToRoute("Orders");
    }

    [HttpPost("admin/plugin/{operation}", Name = "PluginAction")]
    public async Task<IActionResult> PluginAction(string operation)
    {
        var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(SystemName);
        await HttpContext.RequestServices.SetPluginInstalledAsync(plugin, SystemName, operation != "uninstall");
        _notificationService.SuccessNotification($"Plug-in {SystemName}: {operation} done");
        return RedirectToRoute("HomePage");
    }
}
