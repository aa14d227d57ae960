// Stand-in for PAY.'s API: the in-memory orders, the service's checkout options and the accepted credentials.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayNL.Replacement;

public class PayNLStore
{
    private static readonly HttpClient Http = new();
    private readonly IConfiguration _configuration;
    private readonly ConcurrentDictionary<string, PayNLStoredOrder> _orders = new(StringComparer.OrdinalIgnoreCase);

    public PayNLStore(IConfiguration configuration)
    {
        _configuration = configuration;
        var file = configuration["PayNL:CheckoutOptionsFile"] ?? Path.Combine(AppContext.BaseDirectory, "checkout-options.json");
        Service = JObject.Parse(File.ReadAllText(file));
    }

    /// <summary>The data file: name, testMode and checkoutOptions as PAY. sends them.</summary>
    public JObject Service { get; }

    public string TokenCode => _configuration["PayNL:TokenCode"] ?? "AT-1234-5678";

    public string ApiToken => _configuration["PayNL:ApiToken"] ?? "AP-1234-5678-9ABC";

    public string ServiceId => _configuration["PayNL:ServiceId"] ?? "SL-1234-5678";

    public JObject? Method(int id) => Service["checkoutOptions"]!.SelectMany(o => o["paymentMethods"]!)
        .OfType<JObject>().FirstOrDefault(m => (int?)m["id"] == id);

    /// <summary>The method takes the currency, and (in EUR, as PAY. states its limits) the amount.</summary>
    public static bool Accepts(JObject method, long amount, string currency)
    {
        var currencies = method["currencies"]?.Values<string>().ToList();
        if (currencies is { Count: > 0 } && !currencies.Contains(currency, StringComparer.OrdinalIgnoreCase))
            return false;

        return currency != "EUR" || (amount >= ((long?)method["minAmount"] ?? 0)
            && ((long?)method["maxAmount"] is not > 0 || amount <= (long)method["maxAmount"]!));
    }

    public void Add(PayNLStoredOrder order) => _orders[order.Id] = order;

    /// <summary>By TGU id or PAY order id; an open order past its expiry becomes expired.</summary>
    public PayNLStoredOrder? Find(string id)
    {
        var order = _orders.TryGetValue(id.Trim(), out var o) ? o
            : _orders.Values.FirstOrDefault(x => string.Equals(x.PayId, id.Trim(), StringComparison.OrdinalIgnoreCase));
        if (order != null)
            lock (order)
                if (order.Code == 20 && DateTime.UtcNow > order.ExpiresAt)
                    order.SetStatus(-80, "EXPIRED");
        return order;
    }

    /// <summary>Posts a signed TGU exchange to the order's exchange URL, when the plug-in sent one.</summary>
    public void Notify(PayNLStoredOrder order, string? url, string action, long amount)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        var body = new JObject
        {
            ["event"] = action.StartsWith("refund") ? "refund" : "status_changed",
            ["type"] = "exchange",
            ["object"] = new JObject
            {
                ["id"] = order.PayId, ["orderId"] = order.Id, ["reference"] = order.Reference,
                ["custom"] = new JObject { ["extra1"] = order.Stats?["extra1"] },
                ["status"] = new JObject { ["code"] = order.Code, ["action"] = action },
                ["amount"] = new JObject { ["value"] = amount, ["currency"] = order.Currency }
            }
        }.ToString(Formatting.None);
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-PayNL-Signature-Present", "1");
        request.Headers.Add("X-PayNL-Signature-Alg", "hmac-sha256-v1");
        request.Headers.Add("X-PayNL-Signature-KeyId", TokenCode);
        request.Headers.Add("X-PayNL-Signature", Convert.ToHexString(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(ApiToken), Encoding.UTF8.GetBytes(body))).ToLowerInvariant());
        _ = Task.Run(async () =>
        {
            try { (await Http.SendAsync(request)).Dispose(); }
            catch (Exception) { /* the shop re-reads the status itself */ }
        });
    }
}

public class PayNLStoredOrder
{
    public string Id { get; } = Guid.NewGuid().ToString();

    public string PayId { get; } = "27" + Random.Shared.NextInt64(10_000_000, 99_999_999) + "X"
        + Convert.ToHexString(RandomNumberGenerator.GetBytes(3));

    public string Host, ServiceId, Description, Reference, ReturnUrl, ExchangeUrl, Currency, CustomerName, PayLink, MethodName;
    public long Amount, Authorized, Captured, Refunded;
    public int MethodId;
    public bool Test;
    public JToken? Stats;
    public int Code { get; private set; } = 20;
    public string Action { get; private set; } = "NEW";
    public DateTime ExpiresAt = DateTime.UtcNow.AddHours(1);

    public void SetStatus(int code, string action)
    {
        Code = code;
        Action = action;
    }

    private JObject Money(long value) => new() { ["value"] = value, ["currency"] = Currency };

    /// <summary>The TGU order as the plug-in reads it (status, amounts, payments, links).</summary>
    public JObject ToJson()
    {
        var status = new JObject { ["code"] = Code, ["action"] = Action };
        var api = "https://" + Host + "/order/" + Id;
        return new JObject
        {
            ["id"] = Id, ["serviceId"] = ServiceId, ["description"] = Description, ["reference"] = Reference,
            ["orderId"] = PayId, ["status"] = status, ["integration"] = new JObject { ["test"] = Test }, ["stats"] = Stats,
            ["amount"] = Money(Amount), ["authorizedAmount"] = Money(Authorized), ["capturedAmount"] = Money(Captured),
            ["payments"] = Code == 20 ? new JArray() : new JArray(new JObject
            {
                ["id"] = PayId, ["paymentMethod"] = new JObject { ["id"] = MethodId }, ["customerName"] = CustomerName,
                ["status"] = status.DeepClone(), ["amount"] = Money(Amount)
            }),
            ["expiresAt"] = ExpiresAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["links"] = new JObject
            {
                ["status"] = api + "/status", ["payment"] = PayLink, ["capture"] = api + "/capture", ["void"] = api + "/void"
            }
        };
    }
}
