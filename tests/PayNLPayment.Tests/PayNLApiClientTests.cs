/*
 * Tests PayNLApiClient against a fake HTTP handler that answers each request with the next canned
 * response in turn. The tests check how error bodies become exception messages and codes, when a
 * 404 becomes null, which hosts are asked, how a rate limit is retried and when order creation may
 * go to the backup host. The handler records each requested URI, so a test can count calls and see
 * the hosts used.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.PayNLPayment;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLApiClientTests
{
    /// <summary>
    /// The fake handler ignores the request, so these values only have to be well-formed.
    /// </summary>
    private static readonly PayNLCredentials Credentials = new("AT-1234-5678", "api-token", "SL-1234-5678");

    /// <summary>
    /// Serves as both the message handler and the IHttpClientFactory; each client wraps it with
    /// disposeHandler false, so disposing a client leaves the shared handler and its Calls list
    /// intact.
    /// </summary>
    private sealed class FakeHandler(params Func<HttpResponseMessage>[] answers) : HttpMessageHandler, IHttpClientFactory
    {
        public List<Uri> Calls { get; } = new();

        public HttpClient CreateClient(string name) => new(this, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls.Add(request.RequestUri);
            // The answer is chosen by call count: the first request gets answers[0], the second
            // answers[1]; a request beyond the list throws and fails the test.
            return Task.FromResult(answers[Calls.Count - 1]());
        }
    }

    /// <summary>
    /// Returns a factory, so each call gets a fresh response; a null json gives an empty body.
    /// </summary>
    private static Func<HttpResponseMessage> Answer(HttpStatusCode status, string json = null)
        => () => new HttpResponseMessage(status) { Content = new StringContent(json ?? "", Encoding.UTF8, "application/json") };

    // The logger is only used with showDebugInfo on, so none is needed here.
    private static PayNLApiClient Client(FakeHandler handler) => new(handler, new PayNLPaymentSettings(), null);

    [Fact]
    public async Task ErrorBody_BecomesTheMessageAndCode()
    {
        // The three responses are used up by the three identical calls below, in order.
        var handler = new FakeHandler(
            Answer(HttpStatusCode.UnprocessableEntity, """{"title":"Invalid request","detail":"Amount too low","code":"E1","violations":[{"propertyPath":"amount.value","message":"too low","code":"V1"}]}"""),
            Answer(HttpStatusCode.BadRequest, """{"violations":[{"propertyPath":"returnUrl","message":"not public","code":"V2"}]}"""),
            Answer(HttpStatusCode.Unauthorized));
        var client = Client(handler);

        var full = await Assert.ThrowsAsync<PayNLException>(() => client.GetTransactionAsync(Credentials, "51-1"));
        // The message joins title, detail and the violations as "title: detail [path: message]",
        // and the top-level code is kept.
        Assert.Equal((422, "Invalid request: Amount too low [amount.value: too low]", "E1"), (full.Status, full.Message, full.Code));

        var violationOnly = await Assert.ThrowsAsync<PayNLException>(() => client.GetTransactionAsync(Credentials, "51-1"));
        // With only a violation, the message is "path: message" and the violation's code is used.
        Assert.Equal(("returnUrl: not public", "V2"), (violationOnly.Message, violationOnly.Code));

        var empty = await Assert.ThrowsAsync<PayNLException>(() => client.GetTransactionAsync(Credentials, "51-1"));
        // An empty body falls back to the status number and reason phrase.
        Assert.Equal("HTTP 401 (Unauthorized)", empty.Message);
        Assert.True(empty.IsUnauthorized);
        // Three calls for three errors: none of these statuses is retried.
        Assert.Equal(3, handler.Calls.Count);
    }

    [Fact]
    public async Task OrderStatus_NotFoundIsNullAndOnlyPayHostsAreAsked()
    {
        var handler = new FakeHandler(Answer(HttpStatusCode.NotFound), Answer(HttpStatusCode.NotFound));
        var client = Client(handler);

        // A 404 gives null rather than an exception.
        Assert.Null(await client.GetOrderStatusAsync(Credentials, "https://tgu.pay.nl/v2/order/o-1/status", "o-1"));
        // A status URL on a foreign host is not called; the client asks the default TGU URL built
        // from the order id instead, as the recorded calls show.
        Assert.Null(await client.GetOrderStatusAsync(Credentials, "https://evil.example/order/o-1/status", "o-1"));
        Assert.Equal(new[] { "https://tgu.pay.nl/v2/order/o-1/status", PayNLDefaults.TguUrl + "/order/o-1/status" },
            handler.Calls.Select(u => u.AbsoluteUri));
    }

    [Fact]
    public async Task RateLimit_IsRetriedOnceAfterRetryAfter()
    {
        HttpResponseMessage Limited()
        {
            var answer = Answer(HttpStatusCode.TooManyRequests)();
            // The server asks for a wait of one second before retrying.
            answer.Headers.Add("Retry-After", "1");
            return answer;
        }
        var handler = new FakeHandler(Limited, Limited);
        var watch = Stopwatch.StartNew();

        var exc = await Assert.ThrowsAsync<PayNLException>(() => Client(handler).GetTransactionAsync(Credentials, "51-1"));

        Assert.True(exc.IsRateLimited);
        // One retry, then the second 429 is thrown with IsRateLimited set.
        Assert.Equal(2, handler.Calls.Count);
        // Waits the server's 1 s, not the 2 s default.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 1.9);
    }

    [Fact]
    public async Task CreateOrder_IsNotRetriedBlindly()
    {
        // Builds an answer that throws HttpRequestException with the given error instead of
        // returning a response.
        Func<HttpResponseMessage> Fail(HttpRequestError error) => () => throw new HttpRequestException(error, "down");
        var request = new PayNLOrderCreateRequest { ServiceId = Credentials.ServiceId };

        // The request may have reached PAY.: the outcome is unknown, so no second try.
        var lost = new FakeHandler(Fail(HttpRequestError.ResponseEnded));
        var exc = await Assert.ThrowsAsync<PayNLException>(() => Client(lost).CreateOrderAsync(Credentials, request));
        Assert.False(exc.IsConnectError);
        Assert.Single(lost.Calls);

        var serverError = new FakeHandler(Answer(HttpStatusCode.InternalServerError));
        // A 500 is not retried either, and the exception carries the status.
        Assert.Equal(500, (await Assert.ThrowsAsync<PayNLException>(() => Client(serverError).CreateOrderAsync(Credentials, request))).Status);
        Assert.Single(serverError.Calls);

        // Never connected: one try on the backup host.
        var unreachable = new FakeHandler(Fail(HttpRequestError.ConnectionError),
            Answer(HttpStatusCode.Created, """{"id":"o-1","links":{"payment":"https://pay.example/o-1"}}"""));
        Assert.Equal("o-1", (await Client(unreachable).CreateOrderAsync(Credentials, request)).Id);
        Assert.Equal(new[] { PayNLDefaults.TguUrl + "/order", PayNLDefaults.TguBackupUrl + "/order" },
            unreachable.Calls.Select(u => u.AbsoluteUri.TrimEnd('/')));
    }
}
