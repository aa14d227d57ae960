/*
 * Handles the browser-facing steps of a PayNL payment and the server-to-server status callback.
 * RedirectHandler resumes or starts payment for an existing pending order. StartPayment builds a
 * cart quote and a transaction for the create-after-payment checkout. Both send the customer to
 * PayNL with a link from ReturnUrlFor that points back to ReturnHandler. ReturnHandler reads the
 * stored transactions for the order guid and asks PayNL for their status; it then redirects to
 * checkout completion, shows an error page, or shows a pending page that reloads itself with a
 * rising attempt counter. Exchange parses PayNL's callback, passes it to the payment manager, and
 * answers in JSON or pipe-delimited text.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using MelveVo.Plugin.Payments.PayNLPayment.Models;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayNLPayment.Controllers
{
    /// <summary>
    /// Payment pages and exchange endpoint of the PayNLPayment plugin
    /// </summary> 
    public class PayNLPaymentController : BasePaymentController
    {
        #region Fields

        private readonly IPayNLPaymentManager _paymentManager;
        private readonly IPayNLTransactionService _transactionService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly OrderSettings _orderSettings;
        /// <summary>
        /// Copied from the settings when the controller is constructed. It gates all output of Log
        /// and also the optional debug log calls, which check it first so their interpolated
        /// messages are not built when debugging is off.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// May be null; Log then writes nothing.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public PayNLPaymentController(IPayNLPaymentManager payNLPaymentManager,
            IPayNLTransactionService transactionService,
            IPaymentPluginManager paymentPluginManager,
            IShoppingCartService shoppingCartService,
            IOrderService orderService,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            OrderSettings orderSettings,
            PayNLPaymentSettings payNLPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _paymentManager = payNLPaymentManager;
            _transactionService = transactionService;
            _paymentPluginManager = paymentPluginManager;
            _shoppingCartService = shoppingCartService;
            _orderService = orderService;
            _localizationService = localizationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _orderSettings = orderSettings;
            _showDebugInfo = payNLPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes only when debug output is enabled and the logger exists; otherwise it returns at
        /// once, so callers can use it freely on error paths.
        /// </summary>
        private async Task Log(string message)
        {
            if (!_showDebugInfo || _zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Loads the plugin by its system name and casts it to the processor type. A missing
        /// plugin, a plugin of another type, or an inactive plugin all give false.
        /// </summary>
        private async Task<bool> Active()
        {
            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as
                PayNLPaymentProcessor;

            return method != null && _paymentPluginManager.IsPluginActive(method);
        }

        /// <summary>
        /// Wraps a single warning in a list so both overloads render the same Message view.
        /// </summary>
        private async Task<IActionResult> ErrorView(string warning, string returnUrl = null, string returnText = null)
        {
            return await ErrorView([warning], returnUrl, returnText);
        }

        /// <summary>
        /// A null list counts as empty and blank entries are dropped, so the Message view may be
        /// shown with no warnings at all. The view path is resolved through the helper and not by a
        /// fixed name.
        /// </summary>
        private async Task<IActionResult> ErrorView(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl, 
                ReturnText = returnText
            };
            foreach (var warning in (warnings ?? new List<string>()).Where(w => !string.IsNullOrWhiteSpace(w)))
                model.Warnings.Add(warning);

            return View(await ResolveViewPathHelper.GetViewPathAsync("Message"), model);
        }

        /// <summary>
        /// Returns {"redirectUrl": ...} for the checkout script to follow. It is used both for the
        /// PayNL payment page and for sending the customer back to the payment info step.
        /// </summary>
        private IActionResult RedirectJson(string redirectUrl)
        {
            return Json(new
            {
                redirectUrl
            });
        }

        /// <summary>
        /// Passing the current request protocol makes RouteUrl return an absolute URL. PayNL needs
        /// that to send the browser back from outside the site. The order guid goes into the route
        /// values.
        /// </summary>
        private string ReturnUrlFor(Guid orderGuid)
        {
            return Url.RouteUrl(PayNLDefaults.ReturnHandlerRoute, new
            {
                orderGuid
            }, _webHelper.GetCurrentRequestProtocol());
        }

        /// <summary>
        /// Relative link to the customer's order details page, used as the back link on error and
        /// pending pages.
        /// </summary>
        private string BackOrderUrl(int orderId)
        {
            return Url.RouteUrl("OrderDetails", new
            {
                orderId
            });
        }

        private async Task<string> ResourceAsync(string resource)
        {
            return await _localizationService.GetResourceAsync(resource);
        }

        /// <summary>
        /// Uses the Abandoned text when the payment was refunded and the Failed text otherwise.
        /// Non-blank warnings are joined with " / " and put into the text as {0}. For example,
        /// warnings "A", "" and "B" give the details "A / B". A null warnings list gives empty
        /// details.
        /// </summary>
        private async Task<string> ErrorText(bool refunded, IEnumerable<string> warnings)
        {
            var text = await _localizationService.GetResourceAsync(refunded
                ? "Plugins.MelveVo.PayNLPayment.Return.Abandoned"
                : "Plugins.MelveVo.PayNLPayment.Return.Failed");
            var details = string.Join(" / ", (warnings ?? Enumerable.Empty<string>()).Where(w => !string.IsNullOrWhiteSpace(w)));

            return string.Format(text, details).Replace("{DETAILS}", " / ");
        }

        /// <summary>
        /// The refresh link points back to ReturnHandler with attempt + 1, so attempt 0 refreshes
        /// to attempt 1, and so on. Finished becomes true once attempt reaches PendingMaxAttempts.
        /// When another customer is viewing, no back link is set. Otherwise it goes to the order
        /// details if the order exists, or to the home page if not.
        /// </summary>
        private async Task<IActionResult> RenderPending(Guid orderGuid, int attempt, Order order,
            bool differentCustomer)
        {
            var model = new PendingModel
            {
                RefreshUrl = Url.RouteUrl(PayNLDefaults.ReturnHandlerRoute, new
                {
                    orderGuid,
                    attempt = attempt + 1
                }, _webHelper.GetCurrentRequestProtocol()),
                RefreshSeconds = PayNLDefaults.PendingRefreshSeconds,
                Finished = attempt >= PayNLDefaults.PendingMaxAttempts
            };

            if (!differentCustomer)
            {
                if (order != null)
                {
                    model.BackUrl = BackOrderUrl(order.Id);
                    model.BackText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Return.BackOrder");
                }
                else
                {
                    model.BackUrl = Url.RouteUrl("HomePage");
                    model.BackText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Return.Home");
                }
            }

            return View(await ResolveViewPathHelper.GetViewPathAsync("Pending"), model);
        }

        /// <summary>
        /// A visitor who does not own the order sees a message with the custom order number instead
        /// of the checkout-completed page. The owner is redirected to that page with the order id.
        /// </summary>
        private async Task<IActionResult> CompletedResult(Order order, bool differentCustomer)
        {
            if (differentCustomer)
            {
                var message = await ResourceAsync("Plugins.MelveVo.PayNLPayment.Return.Completed");

                return await ErrorView(string.Format(message, order.CustomOrderNumber));
            }

            return RedirectToRoute("CheckoutCompleted", new {orderId = order.Id});
        }

        /// <summary>
        /// An unsupported-currency error gets its own text with the currency code. That code can be
        /// null when no cart quote was built. Every other PayNL error is shown as the generic error
        /// text with the exception message.
        /// </summary>
        private async Task<string> PayNLErrorText(PayNLException exc, string currencyCode)
        {
            if (exc.IsCode(new[] {PayNLDefaults.ErrorUnsupportedCurrencyExceptionCode}))
            {
                return string.Format(
                    await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.ErrorNoCurrency"),
                    currencyCode);
            }

            return string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Error"),
                exc.Message);
        }

        /// <summary>
        /// A null message becomes "TRUE" or "FALSE". Line breaks become spaces so that the
        /// plain-text reply stays on one line. A signed exchange is answered with JSON {status,
        /// description}. An unsigned one, or a null exchange when parsing never ran, is answered
        /// with "TRUE|message" or "FALSE|message".
        /// </summary>
        private IActionResult ExchangeResponse(PayNLExchange exchange, bool ok, string message)
        {
            message = (message ?? (ok ? "TRUE" : "FALSE")).Replace("\r\n", " ").Replace("\n", " ");

            if (exchange?.Signed == true)
            {
                var body = new JObject
                {
                    ["status"] = ok,
                    ["description"] = message
                };

                return Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8);
            }

            return Content(
                (ok ? "TRUE" : "FALSE") + "|" + message,
                "text/plain",
                Encoding.UTF8);
        }

        /// <summary>
        /// Buffering lets the body be read again later by ReadFormAsync and by the parser.
        /// </summary>
        private async Task<byte[]> ReadBoundedBody()
        {
            try
            {
                Request.EnableBuffering();

                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;

                // Reads in 8 KB chunks and stops before the chunk that would take the total past
                // ExchangeBodyMaxBytes. The result is therefore cut short at that limit and the
                // rest of the body is left unread.
                while ((read = await Request.Body.ReadAsync(chunk.AsMemory(0, chunk.Length))) > 0)
                {
                    if (buffer.Length + read > PayNLDefaults.ExchangeBodyMaxBytes)
                        break;

                    buffer.Write(chunk, 0, read);
                }

                // Rewinds the buffered body so that later readers start from the first byte.
                Request.Body.Position = 0;

                return buffer.ToArray();
            }
            catch
            {
                // Any failure while reading gives an empty body, so parsing can still go on from
                // the query and the headers.
                return Array.Empty<byte>();
            }
        }

        #endregion

        #region Pages

        /// <summary>
        /// Starts or resumes the PayNL payment of an existing, still pending order of the current customer:
        /// an open PayNL transaction that has been started is confirmed, otherwise a new transaction is created
        /// and the customer is redirected to PayNL.
        /// </summary>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            // Throws rather than returning a page, unlike StartPayment, which answers with JSON.
            if (!await Active())
                throw new NopException("Plugin not active");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByIdAsync(orderId);

            // A missing order, a deleted order, or another customer's order gets a challenge
            // instead of any detail about the order.
            if (order == null || order.Deleted || order.CustomerId != customer.Id)
            {
                return Challenge();
            }

            if (_showDebugInfo)
                await Log($"Back from PayNL - order {order.Id}, status {order.PaymentStatus}, PayNL ref. {order.AuthorizationTransactionId}");
            
            var backText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Return.Back");

            // Only a pending, uncancelled order paid through this plugin goes on. Any other order
            // gets the NotConfirmed text with its custom order number and its localized payment
            // status.
            if (order.PaymentStatus != PaymentStatus.Pending ||
                order.OrderStatus == OrderStatus.Cancelled ||
                !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            {
                var message = await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.PayNLPayment.Return.NotConfirmed");
                var status = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus);

                return await ErrorView(string.Format(message, order.CustomOrderNumber, status),
                    BackOrderUrl(order.Id), backText);
            }

            try
            {
                // Candidates are stored transactions that are still Created, Pending or Authorized
                // and have a PayNL order id. At most the first three, in the order the service
                // returns them, are checked.
                var candidates = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                    .Where(t => (t.Status == PayNLTransactionStatus.Created ||
                                 t.Status == PayNLTransactionStatus.Pending ||
                                 t.Status == PayNLTransactionStatus.Authorized) &&
                                !string.IsNullOrWhiteSpace(t.TguOrderId))
                    .Take(3)
                    .ToList();

                foreach (var transaction in candidates)
                {
                    PayNLPaymentData data;

                    try
                    {
                        // A failed status query is logged and that transaction is skipped, so one
                        // broken transaction does not block the payment.
                        data = await _paymentManager.GetPaymentDataAsync(transaction);
                    }
                    catch (PayNLException exc)
                    {
                        await Log($"Order {order.Id}, transaction {transaction.TguOrderId}: {exc.Message}");
                        continue;
                    }

                    // Only a transaction PayNL reports as started is processed. If processing
                    // yields an order, the customer goes straight to checkout completion.
                    if (data?.IsStarted == true)
                    {
                        var confirmed = await _paymentManager.ProcessPaymentResultAsync(transaction, data,
                            "order after payment", false);

                        if (confirmed.Order != null)
                            return RedirectToRoute("CheckoutCompleted", new {orderId = confirmed.Order.Id});

                        // transaction not finished over there, try next one or create new
                        data = null;
                    }
                    // no data or exception => try next one or create new
                }

                // Reached when no candidate produced an order. A new PayNL transaction is created
                // with a return link keyed by the order guid. The second tuple value is only
                // written to the debug log.
                var (created, reused) = await _paymentManager.CreateOrderForOrderAsync(order, customer,
                    ReturnUrlFor(order.OrderGuid));

                if (_showDebugInfo)
                    await Log(
                        $"Order {order.Id}: created new PayNL transaction {created.Stamp} (different customer logged in: {reused}), redirecting to {created.RedirectUrl}");

                return Redirect(created.RedirectUrl);
            }
            catch (PayNLException exc)
            {
                // PayNL failures are written to the system log and as a note on the order. The
                // customer then sees a message, which is currency-specific when the error code
                // says so.
                await _logger.ErrorAsync(
                    $"Order {order.Id}: creating a PayNL transaction failed - {exc.Message} (Code: {exc.Code})",
                    exc);
                await _paymentManager.SaveOrderNoteAsync(order, "Creating PayNL transaction failed: " + exc.Message,
                    false, false);

                return await ErrorView(await PayNLErrorText(exc, order.CustomerCurrencyCode), BackOrderUrl(order.Id), backText);
            }
            catch (NopException exc)
            {
                // Nop exceptions carry a message for the customer, so it is shown as it stands
                // with a link back to the order.
                await Log($"Order {order.Id}: {exc.Message}");

                return await ErrorView(exc.Message, BackOrderUrl(order.Id), backText);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Order {order.Id}: back from PayNL failed - {exc.Message}", exc);
                var message = await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.PayNLPayment.Error");

                return await ErrorView(string.Format(message, exc.Message), BackOrderUrl(order.Id), backText);
            }
        }

        /// <summary>
        /// Handles the "Confirm" click when the PayNL checkout creates the order after payment: validates the cart,
        /// creates the PayNL transaction and returns the url to redirect the customer to.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> StartPayment(string method, bool termsAccepted)
        {
            // The request comes from the checkout script, so failures are returned as JSON errors
            // instead of being thrown.
            if (!await Active())
                return ErrorJson(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.MethodDisabled"));

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _paymentManager.LoadSettingsAsync(store.Id);

            // When the store is not in create-after-payment mode, the script is sent back to the
            // normal payment info step.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
                return RedirectJson(Url.RouteUrl("CheckoutPaymentInfo"));

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // An empty cart also goes back to the payment info step, and no transaction is
            // started.
            if (!cart.Any())
                return RedirectJson(Url.RouteUrl("CheckoutPaymentInfo"));

            // The terms checkbox is enforced only when the order settings show the terms on the
            // confirm page.
            if (_orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
            {
                var termsWarning = await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.PayNLPayment.ErrorTermsOfService");

                return ErrorJson(termsWarning);
            }

            // Any cart warning stops the payment. All warnings are returned together, joined with
            // "; ".
            var warnings = await _paymentManager.GetCartWarningsAsync(cart, customer, store, settings);

            if (warnings.Any())
                return ErrorJson(string.Join("; ", warnings));

            // Without PayNL credentials for this store, the method is reported as disabled and no
            // API call is made.
            if (!_paymentManager.HasCredentials(settings))
            {
                var notAvailable = await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.PayNLPayment.MethodDisabled");

                return ErrorJson(notAvailable);
            }

            // Declared outside the try block so that the PayNL error handler can read its
            // currency. It is still null if BuildCartQuoteAsync threw.
            PayNLCartQuote quote = null;

            try
            {
                quote = await _paymentManager.BuildCartQuoteAsync(cart, customer, store, settings);

                // The transaction gets a return link keyed by the quote's order guid, the payment
                // method chosen by the customer, and the client IP address.
                var transaction =
                    await _paymentManager.CreateOrderForCartAsync(quote, cart, customer, store,
                        ReturnUrlFor(quote.OrderGuid), method,
                        _webHelper.GetCurrentIpAddress());

                if (_showDebugInfo)
                    await Log(
                        $"Customer {customer.Id}: new cart quote {quote.OrderGuid} (reused: {quote.Reused}), method '{method}', transaction {transaction.Stamp}, redirecting to {transaction.RedirectUrl}");

                return RedirectJson(transaction.RedirectUrl);
            }
            catch (PayNLException exc)
            {
                await _logger.ErrorAsync(
                    $"Customer {customer.Id}: cart quote failed - {exc.Message} (Code: {exc.Code})", exc);

                return ErrorJson(await PayNLErrorText(exc, quote?.CurrencyCode));
            }
            catch (NopException exc)
            {
                await Log($"Customer {customer.Id}: {exc.Message}");

                return ErrorJson(exc.Message);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Customer {customer.Id}: cart quote failed - {exc.Message}", exc);
                var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Error");

                return ErrorJson(string.Format(message, exc.Message));
            }
        }

        /// <summary>
        /// Browser return page: resolves the outcome once the order exists and PayNL reports its final status.
        /// </summary>
        public async Task<IActionResult> ReturnHandler(Guid orderGuid, int attempt = 0)
        {
            // Throws when the plugin is inactive, as RedirectHandler does.
            if (!await Active())
                throw new NopException("Plugin not active");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var transactions = await _transactionService.GetTransactionsByOrderGuidAsync(orderGuid);

            // The query value "t" picks one specific transaction, but only when it has the form of
            // a PayNL order id. Anything else falls back to the first stored transaction for the
            // guid.
            var requestedId = Request.Query["t"].ToString().Trim();
            var transaction = PayNLTextHelper.IsTguOrderId(requestedId)
                ? transactions.FirstOrDefault(t =>
                    string.Equals(t.TguOrderId, requestedId, StringComparison.OrdinalIgnoreCase))
                : null;

            transaction ??= transactions.FirstOrDefault();

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // The owner comes from the transaction first, then the order, then the current
            // customer, and 0 if none is known. For example, a transaction owned by customer 5
            // viewed by customer 7 sets differentCustomer. The page then still renders, but
            // without back links.
            var customerId = transaction?.CustomerId ?? order?.CustomerId ?? customer?.Id ?? 0;
            var differentCustomer =
                (customer == null || customer.Id != customerId);

            // Reached only when a transaction was found, because without one the owner is taken
            // from the order itself. An order owned by someone other than the transaction's
            // customer gets a challenge.
            if (order != null && order.CustomerId != customerId)
            {
                return Challenge();
            }

            if (_showDebugInfo)
                await Log($"Return {orderGuid} (#{attempt}) - query {Request.QueryString}, transaction {transaction?.Stamp}, PayNL status {transaction?.Status}, different customer: {differentCustomer}, order: {order?.Id}");

            // Without any transaction, an existing order counts as completed. Otherwise the
            // customer gets an error with a link to the cart.
            if (transaction == null)
            {
                if (order != null)
                    return await CompletedResult(order, differentCustomer);

                var backText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Return.BackOrder");
                var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Return.OrderError");

                return await ErrorView(message, Url.RouteUrl("ShoppingCart"), backText);
            }

            var isAfterPayment = transaction.Mode == CreateOrderMode.AfterPayment;

            // Another customer gets no back link. The owner goes back to the order details if the
            // order exists, or to the payment info step if it does not yet exist.
            var backUrl = differentCustomer ? null : 
                (order != null ? BackOrderUrl(order.Id) : Url.RouteUrl("CheckoutPaymentInfo"));

            var backLinkText = await _localizationService.GetResourceAsync(
                order != null
                    ? "Plugins.MelveVo.PayNLPayment.Return.BackOrder"
                    : "Plugins.MelveVo.PayNLPayment.Return.Back");

            // A transaction already stored as Paid needs no query to PayNL. If the guid finds no
            // order, the order is looked up by the transaction's order id. If that also fails, the
            // checks below continue.
            if (transaction.Status == PayNLTransactionStatus.Paid)
            {
                order ??= await _orderService.GetOrderByIdAsync(transaction.OrderId);

                if (order != null)
                    return await CompletedResult(order, differentCustomer);
            }

            // A refunded transaction with no order is reported as abandoned.
            if (transaction.Status == PayNLTransactionStatus.Refunded && order == null)
            {
                var abandoned = await ErrorText(true, null);

                return await ErrorView(abandoned, backUrl, backLinkText);
            }

            // Failing order creation MaxOrderAttempts times with still no order turns the pending
            // loop into a final error that shows the transaction note.
            if (transaction.Status == PayNLTransactionStatus.OrderFailed &&
                transaction.OrderAttempts >= PayNLDefaults.MaxOrderAttempts &&
                order == null)
            {
                // Neither flow produced the order after MaxOrderAttempts tries - stop rendering the same
                // "pending" page forever.
                var failedWarning = await ErrorText(false, [transaction.Note]);

                return await ErrorView(failedWarning, backUrl, backLinkText);
            }

            PayNLPaymentData data;

            try
            {
                // A failed query is treated like having no data, so the customer sees the pending
                // page and it refreshes.
                data = await _paymentManager.GetPaymentDataAsync(transaction);
            }
            catch (PayNLException exc)
            {
                await Log($"Could not query PayNL for {transaction.TguOrderId}: {exc.Message}");
                data = null;
            }

            // While PayNL reports the payment as open, or nothing is known, the pending page is
            // shown and it retries itself.
            if (data == null || data.IsOpen)
            {
                return await RenderPending(orderGuid, attempt, order, differentCustomer);
            }

            try
            {
                // Each result state below ends in one of three outcomes: a completed redirect, the
                // pending page, or an error page.
                var result =
                    await _paymentManager.ProcessPaymentResultAsync(transaction, data, "return url", false);

                switch (result.State)
                {
                    case PayNLConfirmState.Paid:
                    case PayNLConfirmState.Authorized:
                    case PayNLConfirmState.Pending:
                        // For paid, authorized or pending results, the pending page is shown until
                        // the order exists. After that the visitor gets the completed result.
                        if (result.Order != null)
                            return await CompletedResult(result.Order, differentCustomer);

                        return await RenderPending(orderGuid, attempt, order, differentCustomer);

                    case PayNLConfirmState.InProgress:
                        return await RenderPending(orderGuid, attempt, order, differentCustomer);

                    // Refunded failures use the abandoned text; other failures use the failed
                    // text. Either way the warnings from processing are included.
                    case PayNLConfirmState.Failed:
                        var failed = await ErrorText(result.Refunded, result.Warnings);
                        return await ErrorView(failed, backUrl, backLinkText);

                    case PayNLConfirmState.NotPaid:
                        var notPaidText = await ResourceAsync("Plugins.MelveVo.PayNLPayment.Return.NotPaid");

                        // In the order-first flow the order already exists, so the customer goes
                        // back to it. In the create-after-payment flow, or with no order, the link
                        // goes to the payment info step.
                        if (!isAfterPayment && result.Order != null)
                        {
                            var orderUrl = differentCustomer ? null : BackOrderUrl(result.Order.Id);
                            var orderText = await ResourceAsync("Plugins.MelveVo.PayNLPayment.Return.BackOrder");

                            return await ErrorView(notPaidText, orderUrl, orderText);
                        }

                        var checkoutUrl = differentCustomer ? null : Url.RouteUrl("CheckoutPaymentInfo");
                        var checkoutText = await ResourceAsync("Plugins.MelveVo.PayNLPayment.Return.Back");

                        return await ErrorView(notPaidText, checkoutUrl, checkoutText);

                    default:
                        // A transaction stored as Refunded with no order is reported as abandoned.
                        // Otherwise the warnings from processing are shown, or the generic
                        // NotPaidDetails text when there are none.
                        if (transaction.Status == PayNLTransactionStatus.Refunded && result.Order == null)
                        {
                            var abandoned = await ErrorText(true, null);

                            return await ErrorView(abandoned, backUrl, backLinkText);
                        }

                        var details = result.Warnings.Any()
                            ? result.Warnings
                            : new List<string>
                            {
                                await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.Return.NotPaidDetails")
                            };

                        return await ErrorView(details, backUrl, backLinkText);
                }
            }
            catch (NoFoundOrderException exc)
            {
                // A result with no matching order is treated as not ready yet, so the pending page
                // keeps refreshing.
                await Log($"No result on PayNL {exc.Message}");

                return await RenderPending(orderGuid, attempt, order, differentCustomer);
            }
            catch (PayNLException exc)
            {
                // Only PayNL errors are caught here; other exception types from processing are not
                // caught in this method.
                await _logger.ErrorAsync(
                    $"Order {orderGuid}: checking the PayNL result failed - {exc.Message}", exc);

                var message = await _localizationService.GetResourceAsync(
                    "Plugins.MelveVo.PayNLPayment.Error");

                return await ErrorView(string.Format(message, exc.Message), backUrl, backLinkText);
            }
        }

        /// <summary>
        /// The endpoint PayNL calls to report the status of a transaction (server to server).
        /// </summary>
        [HttpGet, HttpPost, IgnoreAntiforgeryToken]
        public async Task<IActionResult> Exchange()
        {
            // Declared outside the try block so that the error handler can still choose the reply
            // format. It stays null if reading or parsing failed, and the reply is then plain
            // text.
            PayNLExchange exchange = null;

            try
            {
                // The body is read only for POST requests, and at most ExchangeBodyMaxBytes of it.
                // GET callbacks rely on the query string.
                var raw = HttpMethods.IsPost(Request.Method) ? await ReadBoundedBody() : Array.Empty<byte>();

                IEnumerable<KeyValuePair<string, string>> form = null;

                // This read works after ReadBoundedBody because buffering was enabled and the body
                // was rewound.
                if (Request.HasFormContentType)
                    form = (await Request.ReadFormAsync()).Select(f => new KeyValuePair<string, string>(f.Key, f.Value.ToString()))
                        .ToList();

                // The parser gets the query pairs, the optional form pairs, the raw body bytes,
                // and a header lookup function. It returns the fields used for logging and
                // processing.
                exchange = PayNLExchangeParser.Parse(
                    Request.Query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString())).ToList(),
                    form, raw,
                    h => Request.Headers[h].ToString());

                if (_showDebugInfo)
                {
                    // The logged body is cut at 4096 characters, with "..." added, to keep log
                    // entries bounded.
                    var bodyText = Encoding.UTF8.GetString(raw);

                    if (bodyText.Length > 4096)
                        bodyText = bodyText.Substring(0, 4096) + "...";

                    await Log($"Exchange {Request.Method} from {_webHelper.GetCurrentIpAddress()}: query {Request.QueryString}, format {exchange.Format}, action '{exchange.Action}', order {exchange.TguOrderId}, PayOrderId {exchange.PayOrderId}, extra {exchange.Extra1}, signed {exchange.Signed}, signature {exchange.SignatureAlgorithm} (key {exchange.SignatureKeyId}){Environment.NewLine}{bodyText}");
                }

                // When the plugin is inactive, the callback is still answered with a success
                // status.
                if (!await Active())
                    return ExchangeResponse(exchange, true, "Plugin not active");

                // The manager decides the result; its Ok flag and message go back to PayNL
                // unchanged.
                var result = await _paymentManager.ProcessExchangeAsync(exchange);

                await Log("Exchange answered " + (result.Ok ? "TRUE" : "FALSE") + ": " + result.Message);

                return ExchangeResponse(exchange, result.Ok, result.Message);
            }
            catch (Exception exc)
            {
                // Any failure is logged in full, but PayNL only gets FALSE with the text "Internal
                // error".
                await _logger.ErrorAsync("PayNLPayment exchange failed: " + exc.Message, exc);
                await Log("Exchange failed: " + exc.Message);

                return ExchangeResponse(exchange, false, "Internal error");
            }
        }

        #endregion
    }
}
