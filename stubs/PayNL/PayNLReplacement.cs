// Stand-in for PAY.'s API: the REST/TGU routes the plug-in calls, the shopper's pay page, and the host's wiring calls.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayNL.Replacement;

public static class PayNLReplacement
{
    public const string Prefix = "/paynl-replacement";

    public static IServiceCollection AddPayNLReplacement(this IServiceCollection services)
        => services.AddSingleton<PayNLStore>();

    public static IEndpointRouteBuilder MapPayNLReplacement(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup(Prefix);
        group.Map("/" + PayNLReplacementHandler.LicenceHost + "/{**path}", (Delegate)PayNLLicenceServer.RefuseAsync);
        group.MapGet("/{host}/{serviceId}", ServiceConfig);
        group.MapPost("/{host}/order", CreateOrderAsync);
        group.MapGet("/{host}/order/{id}/status", (HttpContext c, PayNLStore s, string id) => WithOrder(c, s, id, o => Json(o.ToJson())));
        group.MapMethods("/{host}/order/{id}/capture", ["PATCH"], (HttpContext c, PayNLStore s, string id) => Settle(c, s, id, 100, "PAID"));
        group.MapMethods("/{host}/order/{id}/void", ["PATCH"], (HttpContext c, PayNLStore s, string id) => Settle(c, s, id, -61, "VOID"));
        group.MapMethods("/{host}/order/{id}/refund", ["PATCH"], RefundAsync);
        group.MapGet("/{host}/transaction/{id}", (HttpContext c, PayNLStore s, string id) => WithOrder(c, s, id, Transaction));
        group.MapGet("/{host}/pay/{id}", PayPage);
        group.MapPost("/{host}/pay/{id}", PayChoiceAsync);
        return endpoints;
    }

    private static IResult Json(JToken body, int status = 200)
        => Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    private static IResult Error(int status, string code, string title, string detail, JArray? violations = null)
    {
        var body = new JObject { ["code"] = code, ["title"] = title, ["detail"] = detail };
        if (violations is { Count: > 0 })
            body["violations"] = violations;
        return Json(body, status);
    }

    private static JObject Violation(string path, string message)
        => new() { ["propertyPath"] = path, ["message"] = message };

    /// <summary>Basic token code:API token must be the configured pair; a given service id must be the configured one.</summary>
    private static IResult? Refuse(HttpContext context, PayNLStore store, string? serviceId)
    {
        var header = context.Request.Headers.Authorization.ToString();
        string[] pair = [];
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2); }
            catch (FormatException) { }

        if (pair.Length != 2 || pair[0] != store.TokenCode || pair[1] != store.ApiToken)
            return Error(401, "ERROR_AUTHENTICATION", "Unauthorized", "The token code or API token is not valid.");
        if (serviceId != null && !string.Equals(serviceId.Trim(), store.ServiceId, StringComparison.OrdinalIgnoreCase))
            return Error(403, "ERROR_SERVICE", "Forbidden", $"Service '{serviceId}' is not available for token {pair[0]}.");
        return null;
    }

    private static IResult WithOrder(HttpContext context, PayNLStore store, string id, Func<PayNLStoredOrder, IResult> action)
    {
        var refused = Refuse(context, store, null);
        if (refused != null)
            return refused;

        var order = store.Find(id);
        if (order == null)
            return Error(404, "ERROR_NOT_FOUND", "Not Found", $"Order '{id}' was not found.");
        lock (order)
            return action(order);
    }

    private static async Task<JObject?> ReadJsonAsync(HttpContext context)
    {
        try { return JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()); }
        catch (JsonException) { return null; }
    }

    private static IResult ServiceConfig(HttpContext context, PayNLStore store, string serviceId)
    {
        var service = (JObject)store.Service.DeepClone();
        service["code"] = store.ServiceId;
        service["status"] = "ACTIVE";
        return Refuse(context, store, serviceId) ?? Json(service);
    }

    private static async Task<IResult> CreateOrderAsync(HttpContext context, PayNLStore store, string host)
    {
        var body = await ReadJsonAsync(context);
        var refused = Refuse(context, store, body == null ? null : (string?)body["serviceId"] ?? "");
        if (refused != null || body == null)
            return refused ?? Error(400, "ERROR_PARAMETER", "Bad Request", "The body is not JSON.");

        var amount = (long?)body["amount"]?["value"] ?? 0;
        var currency = ((string?)body["amount"]?["currency"] ?? "").Trim().ToUpperInvariant();
        var methodId = (int?)body["paymentMethod"]?["id"] ?? 0;
        var method = store.Method(methodId);
        var violations = new JArray();
        if (amount <= 0)
            violations.Add(Violation("amount.value", "The amount must be greater than zero."));
        if (currency.Length != 3)
            violations.Add(Violation("amount.currency", "The currency must be an ISO 4217 code."));
        if (!Uri.TryCreate((string?)body["returnUrl"], UriKind.Absolute, out _))
            violations.Add(Violation("returnUrl", "The return URL must be an absolute URL."));
        if (methodId != 0 && (method == null || !PayNLStore.Accepts(method, amount, currency)))
            violations.Add(Violation("paymentMethod.id", $"Payment method {methodId} is not available for {amount} {currency}."));
        if (violations.Count > 0)
            return Error(422, "ERROR_PARAMETER", "Validation failed", "The order was not created.", violations);

        var customer = body["customer"];
        var order = new PayNLStoredOrder
        {
            Host = host, ServiceId = store.ServiceId, Description = (string?)body["description"], Reference = (string?)body["reference"],
            ReturnUrl = (string)body["returnUrl"]!, ExchangeUrl = (string?)body["exchangeUrl"], Amount = amount, Currency = currency,
            MethodId = methodId, Test = (bool?)body["integration"]?["test"] == true, Stats = body["stats"],
            CustomerName = $"{(string?)customer?["firstName"]} {(string?)customer?["lastName"]}".Trim()
        };
        order.PayLink = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{Prefix}/{host}/pay/{order.Id}";
        store.Add(order);
        return Json(order.ToJson(), 201);
    }

    /// <summary>Capture (→ paid) or void (→ cancelled) of an authorized order.</summary>
    private static IResult Settle(HttpContext context, PayNLStore store, string id, int code, string action)
        => WithOrder(context, store, id, order =>
        {
            if (order.Code != 95)
                return Error(422, "ERROR_STATUS", "Invalid status",
                    $"Order {order.Id} is {order.Action} ({order.Code}); only an authorized order can be captured or voided.");

            if (code == 100)
                order.Captured = order.Authorized;
            order.SetStatus(code, action);
            store.Notify(order, order.ExchangeUrl, code > 0 ? "new_ppt" : "cancel", order.Amount);
            return Json(order.ToJson());
        });

    private static async Task<IResult> RefundAsync(HttpContext context, PayNLStore store, string id)
    {
        var body = await ReadJsonAsync(context) ?? new JObject();
        return WithOrder(context, store, id, order =>
        {
            var value = (long?)body["amount"]?["value"] ?? 0;
            var currency = (string?)body["amount"]?["currency"];
            if (order.Code is not (100 or -82))
                return Error(422, "ERROR_STATUS", "Invalid status", $"Order {order.PayId} is {order.Action} ({order.Code}); only a paid order can be refunded.");
            if (value <= 0 || value > order.Captured - order.Refunded
                || (currency != null && !string.Equals(currency, order.Currency, StringComparison.OrdinalIgnoreCase)))
                return Error(422, "ERROR_PARAMETER", "Validation failed", "The refund was not accepted.", new JArray(Violation("amount",
                    $"A refund takes 0.01 to {(order.Captured - order.Refunded) / 100m:0.00} {order.Currency}.")));

            order.Refunded += value;
            order.SetStatus(order.Refunded == order.Captured ? -81 : -82, order.Refunded == order.Captured ? "REFUND" : "PARTIAL_REFUND");
            var refundId = "RF-" + Random.Shared.Next(1000, 9999) + "-" + Random.Shared.Next(1000, 9999);
            store.Notify(order, (string?)body["exchangeUrl"] ?? order.ExchangeUrl, "refund:received", value);
            var money = new JObject { ["value"] = value, ["currency"] = order.Currency };
            return Json(new JObject
            {
                ["orderId"] = order.Id, ["transactionId"] = order.PayId,
                ["amount"] = new JObject { ["value"] = order.Amount, ["currency"] = order.Currency }, ["amountRefunded"] = money,
                ["refundedTransactions"] = new JArray(new JObject
                {
                    ["amountRefunded"] = money.DeepClone(), ["refund"] = new JObject { ["id"] = refundId },
                    ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), ["createdBy"] = store.TokenCode
                })
            });
        });
    }

    private static IResult Transaction(PayNLStoredOrder order)
    {
        JObject Money(long value) => new() { ["value"] = value, ["currency"] = order.Currency };
        return Json(new JObject
        {
            ["id"] = order.PayId, ["orderId"] = order.Id, ["reference"] = order.Reference,
            ["status"] = new JObject { ["code"] = order.Code, ["action"] = order.Action },
            ["amount"] = Money(order.Amount), ["amountPaid"] = Money(order.Captured), ["amountRefunded"] = Money(order.Refunded),
            ["paymentMethod"] = new JObject { ["id"] = order.MethodId, ["name"] = order.MethodName },
            ["integration"] = new JObject { ["testMode"] = order.Test }
        });
    }

    private static string ReturnUrl(PayNLStoredOrder order)
        => order.ReturnUrl + (order.ReturnUrl.Contains('?') ? "&" : "?") + "t=" + order.Id
           + "&statusCode=" + order.Code.ToString(CultureInfo.InvariantCulture);

    private static IResult Html(string title, string body, int status = 200)
        => Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>" +
                           $"<h1>{title}</h1>{body}</body></html>", "text/html", Encoding.UTF8, status);

    /// <summary>The order's payment link: the shopper picks a method and paid, authorized or cancelled.</summary>
    private static IResult PayPage(PayNLStore store, string id)
    {
        var order = store.Find(id);
        if (order == null)
            return Html("PAY. replacement: unknown order", "<p>No such order.</p>", 404);

        var encode = (string? s) => WebUtility.HtmlEncode(s ?? "");
        var head = $"<p>{encode(order.Description)}: {order.Amount / 100m:0.00} {encode(order.Currency)} (order {order.PayId}, reference {encode(order.Reference)})</p>";
        if (order.Code != 20)
            return Html("PAY. replacement: order " + encode(order.Action), head + $"<p><a href=\"{encode(ReturnUrl(order))}\">Back to the shop</a></p>");

        var options = store.Service["checkoutOptions"]!.SelectMany(o => o["paymentMethods"]!).OfType<JObject>()
            .Where(m => PayNLStore.Accepts(m, order.Amount, order.Currency) && (order.MethodId == 0 || (int)m["id"]! == order.MethodId))
            .Select(m => $"<option value=\"{m["id"]}\">{encode((string?)m["name"])}</option>");
        return Html("PAY. replacement: pay", head + "<form method=\"post\"><p><select name=\"method\">" + string.Concat(options) + "</select></p>" +
            "<button name=\"choice\" value=\"paid\">Pay</button> <button name=\"choice\" value=\"authorized\">Authorize</button> " +
            "<button name=\"choice\" value=\"cancelled\">Cancel</button></form>");
    }

    private static async Task<IResult> PayChoiceAsync(HttpContext context, PayNLStore store, string id)
    {
        var form = await context.Request.ReadFormAsync();
        var order = store.Find(id);
        if (order == null)
            return Html("PAY. replacement: unknown order", "<p>No such order.</p>", 404);

        lock (order)
        {
            var method = store.Method(int.TryParse(form["method"], out var methodId) ? methodId : order.MethodId);
            var choice = form["choice"].ToString();
            if (order.Code == 20)
            {
                if (choice != "cancelled" && (method == null || !PayNLStore.Accepts(method, order.Amount, order.Currency)))
                    return Html("PAY. replacement: pay", "<p>Pick a payment method that takes this amount.</p>", 400);

                order.MethodId = (int?)method?["id"] ?? order.MethodId;
                order.MethodName = (string?)method?["name"];
                switch (choice)
                {
                    case "paid": order.Captured = order.Amount; order.SetStatus(100, "PAID"); break;
                    case "authorized": order.Authorized = order.Amount; order.SetStatus(95, "AUTHORIZE"); break;
                    case "cancelled": order.SetStatus(-90, "CANCEL"); break;
                    default: return Html("PAY. replacement: pay", "<p>Pick paid, authorized or cancelled.</p>", 400);
                }
                store.Notify(order, order.ExchangeUrl, order.Code > 0 ? "new_ppt" : "cancel", order.Amount);
            }
            return Results.Redirect(ReturnUrl(order));
        }
    }
}
