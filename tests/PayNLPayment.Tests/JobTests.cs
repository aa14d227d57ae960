/*
 * Integration tests that drive the example shop host end to end, one per plug-in job: install and
 * uninstall, the admin configure page, the log file, licence handling, checkout before and after
 * payment, exchange calls, capture, void, refunds, reconciliation and auto-refund. Each test
 * builds a fresh ShopHost with its own SQLite file, saves credentials with host.Settings, then
 * acts only over HTTP. Results are read back through scoped services, the plug-in repositories and
 * the in-process PAY. order store (AtPayNL). The shared "Host" collection runs these tests one at
 * a time.
 */
using MelveVo.Plugin.Payments.PayNLPayment;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace PayNLPayment.Tests;

/// <summary>One test per job of the README, through the example host, the stand-ins and the PAY. replacement.</summary>
[Collection("Host")]
public class JobTests
{
    /// <summary>
    /// One route serves both the GET that renders the form, which supplies the antiforgery token,
    /// and the POST that saves or tests it.
    /// </summary>
    private const string Configure = "/Admin/PayNLPaymentSettings/Configure";

    /// <summary>
    /// Yields three flags in a fixed order: the SendOrderLines setting exists, the success resource
    /// resolves to text other than its own key, and the reconcile task is registered. A lookup that
    /// answers with its own key is treated as a missing resource.
    /// </summary>
    private static Task<(bool Settings, bool Resources, bool Task)> Installed(ShopHost host) => host.Scoped(async p => (
        await ((SettingService)p.GetRequiredService<ISettingService>()).GetSettingAsync("PayNLPaymentSettings.SendOrderLines") != null,
        await p.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.PayNL.TestConnection.Success") != "Plugins.PayNL.TestConnection.Success",
        await p.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(PayNLDefaults.TaskType) != null));

    [Fact]
    public async Task Install_MakesTablesSettingsResourcesTask_UninstallRemovesThem()
    {
        using var host = new ShopHost();
        // The first request starts the host, and the asserts below expect the plug-in to be
        // installed by then.
        await host.Page("/");
        // Counts the plug-in's two tables in sqlite_master over a separate connection to the same
        // file, so the count does not depend on the host's data layer. COUNT(*) comes back boxed
        // as a long, which is why the asserts compare with 2L and 0L.
        async Task<object> Tables()
        {
            await using var connection = new SqliteConnection("Data Source=" + host.Db);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('NfsPayNLTransaction', 'NfsPayNLRefund')";
            return await command.ExecuteScalarAsync();
        }
        Assert.Equal(2L, await Tables());
        Assert.Equal((true, true, true), await Installed(host));

        // The home page is fetched only to obtain an antiforgery token for the admin POST.
        await host.Follow(await host.Post("/admin/plugin/uninstall", await host.Page("/")));

        Assert.Equal((false, false, false), await Installed(host));
        Assert.Equal(0L, await Tables());
        // After reinstalling, only the tables are checked to confirm they come back.
        await host.Follow(await host.Post("/admin/plugin/install", await host.Page("/")));
        Assert.Equal(2L, await Tables());
    }

    [Fact]
    public async Task ConfigurePage_ShowsServiceMethodsMaskedTokenExchangeUrlAndLicence()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);

        var page = await host.Page(Configure);

        Assert.Contains("Service SL-1234-5678 (Replacement web shop)", page);
        Assert.Contains("iDEAL (000010)", page);
        Assert.Contains("Bank transfer (000136)", page);
        // The API token must appear only in masked form; the next assert makes sure the full value
        // never reaches the HTML.
        Assert.Contains("AP********BC", page);
        Assert.DoesNotContain("AP-1234-5678-9ABC", page);
        Assert.Contains("value=\"http://localhost/MelveVoPayNLExchange\"", page);
        Assert.Contains("<td>Licence status</td><td>Unregistered</td>", page);
    }

    [Fact]
    public async Task Save_WarnsOnABadTokenCode_StoresTheSelectedMethods()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);

        // The lower-case code "at-12" is expected to be stored upper-cased and saved despite the
        // warning. The repeated SelectedMethodTags fields are expected back as one comma-joined
        // string in posted order. ApiToken is not posted, so the value saved by Settings must
        // survive.
        var page = (await host.Follow(await host.Post(Configure, await host.Page(Configure), ("save", "save"), ("TokenCode", "at-12"),
            ("ServiceId", "SL-1234-5678"), ("CreateOrderModeId", "2"), ("MethodListLoaded", "true"),
            ("SelectedMethodTags", "000010"), ("SelectedMethodTags", "000138")))).Html;

        Assert.Contains("Warning: The token code should look like AT-####-####.", page);
        Assert.Contains("Success: Settings saved.", page);
        var settings = await host.Scoped(p => p.GetRequiredService<ISettingService>().LoadSettingAsync<PayNLPaymentSettings>());
        Assert.Equal(("AT-12", "000010,000138", CreateOrderMode.AfterPayment, "AP-1234-5678-9ABC"),
            (settings.TokenCode, settings.EnabledMethods, settings.CreateOrderMode, settings.ApiToken));
    }

    [Fact]
    public async Task TestConnection_NamesTheService_OrShowsTheErrorOfAWrongApiToken()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        (string, string)[] fields = [("testconnection", "testconnection"), ("TokenCode", "AT-1234-5678"), ("ServiceId", "SL-1234-5678")];

        var ok = (await host.Follow(await host.Post(Configure, await host.Page(Configure), fields))).Html;
        // Repeats the same fields and appends a wrong ApiToken through the collection spread, so
        // the two posts differ only in that token.
        var wrong = (await host.Follow(await host.Post(Configure, await host.Page(Configure), [.. fields, ("ApiToken", "AP-0000-0000-0000")]))).Html;

        Assert.Contains("Success: Connected to service SL-1234-5678 (Replacement web shop).", ok);
        Assert.Contains("Error: The connection failed: ", wrong);
        // Cuts out the error text between the prefix and the next tag, so "token" is searched only
        // in the reported reason.
        Assert.Contains("token", wrong.Split("The connection failed: ")[1].Split('<')[0]);
    }

    [Fact]
    public async Task LogFile_WrittenWithDebugInfo_DownloadedAndCleared()
    {
        using var host = new ShopHost();
        // The log is cleared first because the log file is shared by every host, and an earlier
        // test's entries would otherwise count.
        await host.Settings(CreateOrderMode.BeforePayment, s => s.showDebugInfo = true);
        await host.Client.GetAsync("/Admin/PayNLPaymentSettings/ClearLogFile");

        await host.Pay(await host.StartBeforePayment(), "paid");
        var log = await host.Client.GetAsync("/Admin/PayNLPaymentSettings/GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Order amount: order #1", await log.Content.ReadAsStringAsync());

        await host.Client.GetAsync("/Admin/PayNLPaymentSettings/ClearLogFile");
        // A cleared log downloads as an empty body, not as a missing file.
        Assert.Equal("", await (await host.Client.GetAsync("/Admin/PayNLPaymentSettings/GetLogFile")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ExtendTrial_RefusalShownAsError_ConfigureShowsLicenceStatus()
    {
        using var host = new ShopHost();
        // The serial number is set so the trial request is refused, leaving the status at
        // BadSerialNumber rather than Unregistered.
        await host.Settings(CreateOrderMode.BeforePayment, s => s.SerialNumber = "SN-1");

        var page = (await host.Follow(await host.Client.GetAsync("/Admin/PayNLPaymentSettings/ExtendTrial"))).Html;

        Assert.Contains("Error: Licence refused: no trial period of Payments.PayNLPayment is granted to http://localhost/", page);
        Assert.Contains("<td>Licence status</td><td>BadSerialNumber</td>", page);
    }

    [Fact]
    public async Task PaymentInfo_ListsEnabledMethods_FlagsTestMode_WarnsWithoutCredentials()
    {
        using var host = new ShopHost();
        // A tuple assignment sets both settings in one lambda. 000138 stays disabled, so it must
        // not be offered at checkout.
        await host.Settings(CreateOrderMode.BeforePayment, s => (s.EnabledMethods, s.TestMode) = ("000010,000706", true));
        await host.AddToCart();

        var page = await host.Page("/checkout/paymentinfo");
        Assert.Contains("value=\"000010\"", page);
        Assert.Contains("value=\"000706\"", page);
        Assert.DoesNotContain("value=\"000138\"", page);
        Assert.Contains(">Test mode<", page);

        // Settings rewrites every credential and then blanks only ApiToken, which is enough for
        // the payment-info step to report the method as not configured.
        await host.Settings(CreateOrderMode.BeforePayment, s => s.ApiToken = "");
        Assert.Contains("<li>This payment method is not configured.</li>", await host.Page("/checkout/paymentinfo"));
    }

    [Fact]
    public async Task BeforePayment_ConfirmPayReturn_OrderPaidWithNotes()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);

        var id = await host.CheckoutBeforePayment("paid");

        Assert.Equal(PaymentStatus.Paid, (await host.Order(id)).PaymentStatus);
        // All notes are joined so each expected phrase may sit in any note.
        var notes = string.Join("\n", (await host.Notes(id)).Select(n => n.Note));
        Assert.Contains("Pay.nl transaction created", notes);
        Assert.Contains("Status: PAID (100)", notes);
    }

    [Fact]
    public async Task AfterPayment_StartPayReturn_OrderPlacedFromCartAndPaid_PendingAndNotPaidPages()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.AfterPayment);
        // Product 2 with quantity 2 totals 49.90, twice the 24.95 that the refund test charges for
        // one unit of product 2.
        await host.AddToCart(2, 2);

        var payUrl = ShopHost.RedirectUrl(await host.StartPayment());
        // The return page is visited before paying; with no order yet it must report processing
        // rather than failure.
        var returnUrl = $"{PayNLDefaults.ReturnHandlerUrl}?orderGuid={(await host.Transactions())[0].OrderGuid}";
        Assert.Contains("Your payment is being processed.", await host.Page(returnUrl));
        var (url, html) = await host.Pay(payUrl, "paid");

        Assert.Contains("/checkout/completed/", url);
        var order = (await host.Scoped(p => p.GetRequiredService<Nop.Services.Orders.IOrderService>().SearchOrdersAsync())).Single();
        Assert.Equal((49.90m, PaymentStatus.Paid), (order.OrderTotal, order.PaymentStatus));
        // The cart total reads 0.00 once the order has been placed from the cart.
        Assert.Contains("<td colspan=\"2\"><b>Total</b></td><td id=\"total\"><b>0.00</b>", await host.Page("/cart"));

        await host.AddToCart();
        (_, html) = await host.Pay(ShopHost.RedirectUrl(await host.StartPayment()), "cancelled");
        Assert.Contains("The payment was not completed.", html);
    }

    [Fact]
    public async Task Exchange_GetAndFormPostUpdateTheOrder()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        var first = await host.StartBeforePayment();
        // With follow: false the return handler is never reached, so only the exchange call below
        // can change the order.
        await host.Pay(first, "paid", follow: false);

        var answer = await host.Client.GetStringAsync($"{PayNLDefaults.ExchangeUrl}?action=new_ppt&orderId={host.AtPayNL(first).Id}");

        // The exchange answers "TRUE|" followed by the status it read from PAY.; order ids 1 and 2
        // rely on the database being new.
        Assert.Equal("TRUE|paid", answer);
        Assert.Equal(PaymentStatus.Paid, (await host.Order(1)).PaymentStatus);

        var second = await host.StartBeforePayment();
        await host.Pay(second, "authorized", follow: false);
        // Sends the same call as a form POST to show both request styles are accepted.
        var response = await host.Client.PostAsync(PayNLDefaults.ExchangeUrl, new FormUrlEncodedContent(
            [new("action", "new_ppt"), new("orderId", host.AtPayNL(second).Id)]));

        Assert.Equal("TRUE|authorized", await response.Content.ReadAsStringAsync());
        Assert.Equal(PaymentStatus.Authorized, (await host.Order(2)).PaymentStatus);
    }

    [Fact]
    public async Task Capture_AuthorizedOrderBecomesPaid()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        var id = await host.CheckoutBeforePayment("authorized");
        Assert.Equal(PaymentStatus.Authorized, (await host.Order(id)).PaymentStatus);

        Assert.Contains($"Order {id}: capture done", await host.OrderAction(id, "capture"));

        Assert.Equal(PaymentStatus.Paid, (await host.Order(id)).PaymentStatus);
    }

    [Fact]
    public async Task Void_AuthorizedOrderBecomesVoided()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        var id = await host.CheckoutBeforePayment("authorized");

        Assert.Contains($"Order {id}: void done", await host.OrderAction(id, "void"));

        Assert.Equal(PaymentStatus.Voided, (await host.Order(id)).PaymentStatus);
    }

    [Fact]
    public async Task Refund_PartialThenFull()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        var payUrl = await host.StartBeforePayment(2);
        await host.Pay(payUrl, "paid");

        // Refunds 5.00 out of 24.95; the PAY. side counts cents, so 5.00 appears there as 500.
        await host.OrderAction(1, "partialrefund", "5.00");
        var order = await host.Order(1);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 5.00m, 500L), (order.PaymentStatus, order.RefundedAmount, host.AtPayNL(payUrl).Refunded));

        // The full refund leaves the recorded total at 24.95, which is 2495 cents at PAY., and the
        // status at Refunded.
        await host.OrderAction(1, "refund");
        order = await host.Order(1);
        Assert.Equal((PaymentStatus.Refunded, 24.95m, 2495L), (order.PaymentStatus, order.RefundedAmount, host.AtPayNL(payUrl).Refunded));
    }

    [Fact]
    public async Task ReconcileTask_PicksUpAPaymentMadeWithoutReturn()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        // Paid without following the return, so the order stays Pending until the scheduled task
        // runs.
        await host.Pay(await host.StartBeforePayment(), "paid", follow: false);
        await host.Scoped(async p =>
        {
            var transaction = (await p.GetRequiredService<IRepository<PayNLTransaction>>().GetAllAsync(q => q)).Single();
            // Back-dates the transaction one minute past ReconcileMinAgeMinutes so the task treats
            // it as old enough to check.
            transaction.CreatedOnUtc = DateTime.UtcNow.AddMinutes(-PayNLDefaults.ReconcileMinAgeMinutes - 1);
            await p.GetRequiredService<IRepository<PayNLTransaction>>().UpdateAsync(transaction);
            return true;
        });
        Assert.Equal(PaymentStatus.Pending, (await host.Order(1)).PaymentStatus);

        await host.Follow(await host.Post("/admin/runtask", await host.Page("/")));

        Assert.Equal(PaymentStatus.Paid, (await host.Order(1)).PaymentStatus);
    }

    /// <summary>
    /// Covers the case where payment succeeds but the cart is emptied before the shopper returns,
    /// leaving nothing to place.
    /// </summary>
    [Fact]
    public async Task AutoRefund_PaidButCartEmptied_RefundedAtPayNL()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.AfterPayment, s => s.AutoRefundUnusedPayments = true);
        await host.AddToCart();
        var payUrl = ShopHost.RedirectUrl(await host.StartPayment());
        // The return URL is captured without being followed, so the cart can be emptied first.
        var (returnUrl, _) = await host.Pay(payUrl, "paid", follow: false);
        await host.Scoped(async p =>
        {
            var cart = p.GetRequiredService<IRepository<ShoppingCartItem>>();
            foreach (var item in await cart.GetAllAsync(q => q))
                await cart.DeleteAsync(item);
            return true;
        });

        var (_, html) = await host.Follow(await host.Client.GetAsync(returnUrl));

        Assert.Contains("has been refunded", html);
        // One unit of product 1 is 12.50, so 1250 cents come back at PAY., and PAY. reports the
        // Refund code.
        Assert.Equal((1250L, PayNLStatus.Refund), (host.AtPayNL(payUrl).Refunded, host.AtPayNL(payUrl).Code));
        Assert.Equal(PayNLTransactionStatus.Refunded, (await host.Transactions()).Single().Status);
    }
}
