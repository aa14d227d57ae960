using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PayNLPayment;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using PayNL.Replacement;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Xunit;

namespace PayNLPayment.Tests;

/// <summary>The host tests share EngineContext, the log file and the PAY. replacement's exchange calls: one at a time.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public class HostCollection;

/// <summary>The example host in-process: a fresh SQLite file, the stand-ins, the PAY. replacement behind the plug-in's named HttpClient.</summary>
public sealed class ShopHost : WebApplicationFactory<Program>
{
    public readonly string Db = Path.Combine(Path.GetTempPath(), $"paynl-tests-{Guid.NewGuid():N}.db");
    private HttpClient _client;

    public HttpClient Client => _client ??= CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:NopStandIn", "Data Source=" + Db);
        builder.UseSetting("PayNL:ReplacementUrl", "http://localhost/paynl-replacement");
        builder.UseSetting("Store:Url", "http://localhost/");
        builder.ConfigureTestServices(services => services.AddHttpClient("default").ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler()));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        File.Delete(Db);
    }

    public async Task<T> Scoped<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>The replacement's credentials and the given mode, saved as the admin page would.</summary>
    public Task<bool> Settings(CreateOrderMode mode, Action<PayNLPaymentSettings> change = null) => Scoped(async provider =>
    {
        var service = provider.GetRequiredService<ISettingService>();
        var settings = await service.LoadSettingAsync<PayNLPaymentSettings>();
        (settings.TokenCode, settings.ApiToken, settings.ServiceId, settings.CreateOrderMode) = ("AT-1234-5678", "AP-1234-5678-9ABC", "SL-1234-5678", mode);
        change?.Invoke(settings);
        await service.SaveSettingAsync(settings);
        return true;
    });

    public static string Token(string html) => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    public async Task<string> Page(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.True(response.IsSuccessStatusCode, $"GET {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>A form POST with the antiforgery token of the page it sits on.</summary>
    public async Task<HttpResponseMessage> Post(string url, string page, params (string Name, string Value)[] fields)
    {
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(new("__RequestVerificationToken", Token(page)));
        return await Client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>Follows redirects; returns the last URL and its page.</summary>
    public async Task<(string Url, string Html)> Follow(HttpResponseMessage response)
    {
        var url = response.RequestMessage!.RequestUri!.ToString();
        while (response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found or HttpStatusCode.SeeOther)
            response = await Client.GetAsync(url = new Uri(new Uri(url), response.Headers.Location!).ToString());
        return (url, WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
    }

    public async Task AddToCart(int productId = 1, int quantity = 1)
        => await Follow(await Post($"/cart/add/{productId}", await Page("/"), ("quantity", quantity.ToString())));

    /// <summary>On the replacement's pay page: picks the first method offered and paid / authorized / cancelled; follows back to the shop unless told not to.</summary>
    public async Task<(string Url, string Html)> Pay(string payUrl, string choice, bool follow = true)
    {
        var method = Regex.Match(await Page(payUrl), "<option value=\"(\\d+)\"").Groups[1].Value;
        var response = await Client.PostAsync(payUrl, new FormUrlEncodedContent([new("method", method), new("choice", choice)]));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return follow ? await Follow(response) : (response.Headers.Location!.ToString(), "");
    }

    /// <summary>Order placed before payment: cart, confirm, RedirectHandler. Returns the pay page's URL.</summary>
    public async Task<string> StartBeforePayment(int productId = 1)
    {
        await AddToCart(productId);
        var (payUrl, _) = await Follow(await Post("/checkout/confirm", await Page("/checkout/paymentinfo")));
        Assert.Contains("/paynl-replacement/", payUrl);
        return payUrl;
    }

    /// <summary>Before payment, paid / authorized / cancelled and back. Returns the order id.</summary>
    public async Task<int> CheckoutBeforePayment(string choice, int productId = 1)
    {
        await Pay(await StartBeforePayment(productId), choice);
        return (await Scoped(p => p.GetRequiredService<IOrderService>().SearchOrdersAsync()))[0].Id;
    }

    /// <summary>After payment: the payment-info step's pay button (StartPayment). Returns its JSON answer.</summary>
    public async Task<string> StartPayment(string method = "")
    {
        var response = await Post(PayNLDefaults.StartPaymentUrl, await Page("/checkout/paymentinfo"), ("method", method), ("termsAccepted", "true"));
        return await response.Content.ReadAsStringAsync();
    }

    public static string RedirectUrl(string json) => Newtonsoft.Json.Linq.JObject.Parse(json)["redirectUrl"]!.ToString();

    public Task<IList<PayNLTransaction>> Transactions() => Scoped(p => p.GetRequiredService<IRepository<PayNLTransaction>>().GetAllAsync(q => q.OrderBy(t => t.Id)));

    public PayNLStoredOrder AtPayNL(string payUrl) => Services.GetRequiredService<PayNLStore>().Find(payUrl.Split('/')[^1])!;

    public Task<Order> Order(int id) => Scoped(p => p.GetRequiredService<IOrderService>().GetOrderByIdAsync(id));

    public Task<IList<OrderNote>> Notes(int id) => Scoped(p => p.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(id));

    public async Task<string> OrderAction(int id, string operation, string amount = "0")
        => (await Follow(await Post($"/admin/order/{id}/{operation}", await Page($"/orderdetails/{id}"), ("amount", amount)))).Html;
}
