/*
 * Wraps the PayNL REST and TGU endpoints used by the payment plugin. Each public method builds an
 * absolute URL and passes it to SendAsync, which adds Basic auth, applies the timeout and the 429,
 * transport and 5xx retry rules, and turns any final status of 400 or more into a PayNLException
 * through ParseError. Successful bodies go through Deserialize, and some methods then check the
 * result further. The only shared state is the static serializer settings plus the factory, debug
 * flag and logger fixed at construction, so an instance has no per-call state between requests.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// ТГУ HTTP-клиент. 429+Retry-After единоразовый ретрай (≤10с).
/// Connect-ошибки при создании заказа → backup TGU URL. Идемпотентные методы — 1 транзиент-ретрай с паузой 1с.
/// Неидемпотентные (POST create / PATCH capture|void|refund) по транспорту НЕ ретраим
/// вслепую — результат неизвестен → бросаем.
/// </summary>
public class PayNLApiClient : IPayNLApiClient
{
    /// <summary>
    /// Used for request bodies, error bodies and response models alike; nulls are dropped from
    /// outgoing JSON, and date-like strings stay strings instead of being parsed to DateTime.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        Formatting = Formatting.None
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public PayNLApiClient(IHttpClientFactory httpClientFactory, PayNLPaymentSettings payNLPaymentSettings, ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        // Read once here, so a later change to the setting is not seen by an already constructed
        // client.
        _showDebugInfo = payNLPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes only when debug output is enabled and a logger was supplied; otherwise it does
    /// nothing.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Every request goes through this check in SendAsync, so a missing Token Code, API Token or
    /// service id fails as a 401 PayNLException before any network call.
    /// </summary>
    private static void EnsureCredentials(PayNLCredentials credentials)
    {
        if (credentials == null || string.IsNullOrWhiteSpace(credentials.TokenCode) ||
            string.IsNullOrWhiteSpace(credentials.ApiToken) || string.IsNullOrWhiteSpace(credentials.ServiceId))
        {
            throw new PayNLException(401, "Не настроены учётные данные PayNL (Token Code / API Token / ID сервиса).", null, null, null, null);
        }
    }

    /// <summary>
    /// Rejects blank ids with a 400 before they reach a URL, and escapes the trimmed value so
    /// characters such as '/' cannot change the path.
    /// </summary>
    private static string PathSegment(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new PayNLException(400, $"Не задан {name}.", null, null, null, null);

        return Uri.EscapeDataString(value.Trim());
    }

    /// <summary>
    /// Trims the trailing slash so the appended "/order/..." does not double it, and falls back to
    /// the default TGU URL when the helper yields null.
    /// </summary>
    private static string ApiBase(string url) => PayNLTextHelper.ApiBaseOf(url)?.TrimEnd('/') ?? PayNLDefaults.TguUrl;

    /// <summary>
    /// Достать информативное сообщение из тела ответа PayNL (title, detail, violations, code).
    /// </summary>
    public static PayNLException ParseError(int status, string? reason, string? responseBody)
    {
        PayNLError? error = null;
        var body = (responseBody ?? "").Trim();
        // Only bodies that look like a JSON object are parsed; a non-JSON or malformed body leaves
        // error null, and the fallback text further down is used.
        if (body.StartsWith("{", StringComparison.Ordinal))
        {
            try { error = JsonConvert.DeserializeObject<PayNLError>(body, JsonSettings); }
            catch { error = null; }
        }

        // Null violation entries are removed here so the selectors below can read their
        // properties.
        var violations = (error?.Violations ?? new List<PayNLViolation>()).Where(v => v != null).ToList();
        var title = error?.Title?.Trim();
        var detail = error?.Detail?.Trim();
        // Detail is appended only when it adds something. For example, title "Validation failed"
        // and detail "Amount invalid" give "Validation failed: Amount invalid"; a detail equal to
        // the title is dropped.
        if (!string.IsNullOrWhiteSpace(detail) && !string.Equals(detail, title, StringComparison.OrdinalIgnoreCase))
            title = string.IsNullOrWhiteSpace(title) ? detail : title + ": " + detail;

        // Each violation becomes "path: message", or just the message when it has no path; empty
        // results and exact duplicates are skipped.
        var violationText = string.Join("; ", violations
            .Select(v => string.IsNullOrWhiteSpace(v.PropertyPath)
                ? (v.Message ?? "").Trim()
                : $"{v.PropertyPath.Trim()}: {(v.Message ?? "").Trim()}")
            .Where(t => t.Length > 0)
            .Distinct());
        // Continuing the example, a violation amount/"must be > 0" turns the message into
        // "Validation failed: Amount invalid [amount: must be > 0]".
        if (!string.IsNullOrWhiteSpace(violationText) && !string.Equals(violationText, detail, StringComparison.OrdinalIgnoreCase))
            title = string.IsNullOrWhiteSpace(title) ? violationText : $"{title} [{violationText}]";

        // With nothing usable in the body, the message falls back to the status. For example, 502
        // without a reason phrase gives "HTTP 502 (BadGateway)", and an undefined status prints as
        // its number.
        if (string.IsNullOrWhiteSpace(title))
        {
            var statusText = !string.IsNullOrWhiteSpace(reason)
                ? reason.Trim()
                : ((HttpStatusCode)status).ToString();
            title = $"HTTP {status} ({statusText})";
        }
        // Caps the message at 500 characters.
        if (title.Length > 500) title = title[..500];

        // The top-level code wins; otherwise the first non-blank violation code is used, and the
        // result may be null.
        var code = !string.IsNullOrWhiteSpace(error?.Code) ? error.Code.Trim() : violations.Select(v => v.Code).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim();
        return new PayNLException(status, title, code, violations, responseBody, detail);
    }

    /// <summary>GET {RestUrl}/{serviceId} — конфигурация сервиса (checkoutOptions → paymentMethods).</summary>
    public virtual async Task<PayNLServiceConfig> GetServiceConfigAsync(PayNLCredentials credentials)
    {
        // Checked here as well because ServiceId is trimmed and escaped below, before SendAsync
        // runs its own check.
        EnsureCredentials(credentials);

        var url = $"{PayNLDefaults.RestUrl}/{Uri.EscapeDataString(credentials.ServiceId.Trim())}";
        var response = await SendAsync(HttpMethod.Get, url, null, credentials, retryIdempotent: true, timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
        // An empty body counts as a failure here, unlike the status and transaction lookups, which
        // return null.
        var config = Deserialize<PayNLServiceConfig>(response) ?? throw new PayNLException(response.Status, "Пустой ответ конфигурации сервиса.", null, null, null, null);
        // Null checkout options and null payment methods are removed, so callers can iterate both
        // lists without null checks.
        config.CheckoutOptions = (config.CheckoutOptions ?? new List<PayNLCheckoutOption>()).Where(o => o != null).ToList();
        foreach (var o in config.CheckoutOptions)
            o.PaymentMethods = (o.PaymentMethods ?? new List<PayNLMethodConfig>()).Where(m => m != null).ToList();
        return config;
    }

    /// <summary>POST {TguUrl}/order — создание платежа; при connect-ошибке повтор на backup TGU URL.</summary>
    public virtual async Task<PayNLOrder> CreateOrderAsync(PayNLCredentials credentials, PayNLOrderCreateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Uses the fixed primary TGU URL and not a per-order base, because no order exists yet.
        var url = PayNLDefaults.TguUrl + "/order";
        // Без транспортного авто-ретрая: транспортная ошибка create = исход неизвестен.
        PayNLHttpResponse response;
        try
        {
            response = await SendAsync(HttpMethod.Post, url, request, credentials, retryIdempotent: false,
                timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
        }
        catch (PayNLException exc) when (exc.IsConnectError)
        {
            // The backup is tried only for the connect errors the exception reports; a timeout or
            // any HTTP error response is rethrown to the caller without this second attempt.
            await LogDebugAsync($"[PayNLApiClient CreateOrderAsync] connect-error on {PayNLDefaults.TguUrl}: {exc.Message}; retry backup {PayNLDefaults.TguBackupUrl}");
            // Упала только главная — единственный повтор на бэкапе.
            response = await SendAsync(HttpMethod.Post, PayNLDefaults.TguBackupUrl + "/order", request, credentials, retryIdempotent: false,
                timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
        }
        // The backup attempt's response, or its exception, is what the caller gets; no third
        // attempt is made.
        var order = Deserialize<PayNLOrder>(response);
        // Успех без id или ссылки оплаты считается провалом.
        var payHref = order?.Links != null && order.Links.TryGetValue("payment", out var paymentUrl) ? paymentUrl : null;
        // Both the id and Links["payment"] must be non-blank, since the order cannot be paid or
        // tracked without them; the raw body is kept on the exception.
        if (string.IsNullOrWhiteSpace(order?.Id) || string.IsNullOrWhiteSpace(payHref))
        {
            throw new PayNLException(response.Status, "PayNL: ответ создания заказа без id/ссылки оплаты.", null, null, response.Body, null);
        }
        return order;
    }

    /// <summary>GET statusUrl (или {TguUrl}/order/{orderId}/status) — свежий статус ТГУ-заказа.</summary>
    public virtual async Task<PayNLOrder?> GetOrderStatusAsync(PayNLCredentials credentials, string? statusUrl, string orderId)
    {
        // A status URL stored on the order is used only when the helper accepts it; otherwise the
        // URL is rebuilt from orderId, which then must not be blank.
        var url = PayNLTextHelper.IsAllowedApiUrl(statusUrl)
            ? statusUrl!.Trim()
            : $"{PayNLDefaults.TguUrl}/order/{PathSegment(orderId, "ид заказа")}/status";

        // A 404 means the order is unknown to TGU and is returned as null; other errors propagate.
        try
        {
            var response = await SendAsync(HttpMethod.Get, url, null, credentials, retryIdempotent: true,
                timeoutSeconds: PayNLDefaults.StatusTimeoutSeconds);
            return Deserialize<PayNLOrder>(response);
        }
        catch (PayNLException exc) when (exc.IsNotFound)
        {
            return null;
        }
    }

    /// <summary>PATCH {apiBase}/order/{tguOrderId}/capture/ — подтверждение холда.</summary>
    public virtual async Task<PayNLOrder?> CaptureOrderAsync(PayNLCredentials credentials, string? baseUrl, string tguOrderId)
    {
        // The capture goes to the API base stored on the order, so an order created on the backup
        // host is captured there as well.
        var url = $"{ApiBase(baseUrl)}/order/{PathSegment(tguOrderId, "id заказа ТГУ")}/capture/";
        var response = await SendAsync(HttpMethod.Patch, url, null, credentials, retryIdempotent: false,
            timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
        return Deserialize<PayNLOrder>(response);
    }

    /// <summary>PATCH {apiBase}/order/{tguOrderId}/void/ — отмена холда.</summary>
    public virtual async Task<PayNLOrder?> VoidOrderAsync(PayNLCredentials credentials, string? baseUrl, string tguOrderId)
    {
        var url = $"{ApiBase(baseUrl)}/order/{PathSegment(tguOrderId, "id заказа ТГУ")}/void/";
        // No retry on transport errors or 5xx, because the void may already have taken effect.
        var response = await SendAsync(HttpMethod.Patch, url, null, credentials, retryIdempotent: false,
            timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
        return Deserialize<PayNLOrder>(response);
    }

    /// <summary>PATCH {RestUrl}/order/{payOrderId}/refund — возврат средств.</summary>
    public virtual async Task<PayNLRefundResponse> RefundAsync(PayNLCredentials credentials, string payOrderId, PayNLRefundRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The refund uses the REST host and the PayNL payment id, not the TGU base and order id
        // used by capture and void.
        var url = $"{PayNLDefaults.RestUrl}/order/{PathSegment(payOrderId, "id платежа PayNL")}/refund";
        var response = await SendAsync(HttpMethod.Patch, url, request, credentials, retryIdempotent: false,
            timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
        // An empty success body yields an empty response object instead of null.
        return Deserialize<PayNLRefundResponse>(response) ?? new PayNLRefundResponse();
    }

    /// <summary>GET {RestUrl}/transaction/{id} — статус транзакции.</summary>
    public virtual async Task<PayNLTransactionInfo?> GetTransactionAsync(PayNLCredentials credentials, string payOrderId)
    {
        var url = $"{PayNLDefaults.RestUrl}/transaction/{PathSegment(payOrderId, "id платежа PayNL")}";
        // As with the order status, a 404 returns null instead of throwing.
        try
        {
            var response = await SendAsync(HttpMethod.Get, url, null, credentials, retryIdempotent: true,
                timeoutSeconds: PayNLDefaults.RequestTimeoutSeconds);
            return Deserialize<PayNLTransactionInfo>(response);
        }
        catch (PayNLException exc) when (exc.IsNotFound)
        {
            return null;
        }
    }

    /// <summary>Ошибки DNS/соединения/TLS/прокси-туннеля — запрос до сервера не дошёл.</summary>
    private static bool IsTransientTransport(Exception exc)
    {
        // Only HttpRequestException carries the error kind, so a timeout, which surfaces as
        // OperationCanceledException, is never counted here.
        if (exc is not HttpRequestException httpExc)
            return false;

        // These four kinds cover cases where the request did not reach the server; any other kind,
        // including a response that could not be read, returns false.
        return httpExc.HttpRequestError is HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError
            or HttpRequestError.SecureConnectionError
            or HttpRequestError.ProxyTunnelError;
    }

    /// <summary>
    /// Весь обмен с TGU. 429 + Retry-After — единоразово ожидаем (≤10 с) и ретраим даже неидемпотентный
    /// (429 = запрос не принят). Идемпотентный → 1 ретрай с паузой 1 с при транспортной ошибке или 5xx;
    /// неидемпотентный (POST create/PATCH capture|void|refund) по транспорту НЕ ретраим — бросаем.
    /// </summary>
    private async Task<PayNLHttpResponse> SendAsync(HttpMethod method, string absoluteUrl, object? body,
        PayNLCredentials credentials, bool retryIdempotent, int timeoutSeconds, bool allowRetryOn429 = true)
    {
        // Run before serialization, so invalid credentials throw before any logging or network
        // use.
        EnsureCredentials(credentials);
        var json = body != null ? JsonConvert.SerializeObject(body, JsonSettings) : "";
        // The request log shows the token code and service id; the API token appears only inside
        // the encoded auth header, which is not logged.
        await LogDebugAsync($"[PayNLApiClient request] {method} {absoluteUrl}, credentials {credentials.TokenCode}/{credentials.ServiceId}{(json.Length > 0 ? Environment.NewLine + json : "")}");

        var status = 0;
        string? reason = null;
        var responseBody = "";
        TimeSpan? retryAfter = null;
        Exception? transportError = null;
        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var req = new HttpRequestMessage(method, absoluteUrl);
            // Basic auth over "TokenCode:ApiToken", both trimmed; for example, "AT-1" and "abc"
            // are sent as the Base64 of "AT-1:abc".
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.TokenCode.Trim() + ":" + credentials.ApiToken.Trim()));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.TryAddWithoutValidation("Accept-Language", PayNLDefaults.AcceptLanguage);
            req.Headers.TryAddWithoutValidation("User-Agent", PayNLDefaults.UserAgent);
            if (body != null)
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // One timeout covers both sending the request and reading the body; when it expires,
            // the cancellation is caught below as a transport error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var resp = await client.SendAsync(req, cts.Token);
            status = (int)resp.StatusCode;
            reason = resp.ReasonPhrase;
            // Retry-After: пауза до повтора (секунды или дата).
            retryAfter = resp.Headers.RetryAfter?.Delta;
            // An absolute Retry-After date becomes a delay from now, which can be negative and is
            // clamped to zero later.
            if (retryAfter == null && resp.Headers.RetryAfter?.Date is { } retryDate) retryAfter = retryDate - DateTimeOffset.UtcNow;
            // The body is read before the response is disposed, so ParseError and Deserialize work
            // on a plain string.
            responseBody = resp.Content != null ? await resp.Content.ReadAsStringAsync(cts.Token) : "";
            await LogDebugAsync($"[PayNLApiClient response] {method} {absoluteUrl} -> {status}{Environment.NewLine}{RedactTokens(responseBody)}");
        }
        catch (PayNLException) { throw; }
        catch (Exception exc) { transportError = exc; }

        if (transportError != null)
        {
            // The flag only feeds the log and the thrown exception; it does not decide whether to
            // retry.
            var transientSafe = IsTransientTransport(transportError);
            await LogDebugAsync($"[PayNLApiClient exception] {method} {absoluteUrl} transientSafe={transientSafe}: {transportError.Message}");

            // Транспортный ретрай (1 с) допустим только для идемпотентных методов.
            if (retryIdempotent)
            {
                // The single retry passes retryIdempotent as false, so a second transport failure
                // or 5xx throws instead of looping.
                await Task.Delay(1000);
                return await SendAsync(method, absoluteUrl, body, credentials, false, timeoutSeconds, allowRetryOn429);
            }

            // Неидемпотентный запрос: исход неизвестен — бросаем.
            var message = transportError is OperationCanceledException
                ? $"Истёк таймаут запроса ({timeoutSeconds} с), наличие выполнения неизвестно."
                : "Ошибка выполнения запроса создания платежа, наличие выполнения неизвестно: " + transportError.Message;
            // Both the primary and backup attempts of CreateOrderAsync end here on a transport
            // failure, carrying the original exception.
            throw new PayNLException(message, transportError, transientSafe);
        }

        // A 429 means the request was not accepted, so even POST and PATCH are repeated once.
        if (status == 429 && allowRetryOn429)
        {
            // The wait is the server's Retry-After clamped to 0–10 seconds, or 2 seconds when
            // absent. For example, Retry-After 30 waits 10 seconds.
            var wait = retryAfter ?? TimeSpan.FromSeconds(2);
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            if (wait > TimeSpan.FromSeconds(10)) wait = TimeSpan.FromSeconds(10);
            await Task.Delay(wait);
            // The repeat passes allowRetryOn429 as false, so a second 429 falls through to
            // ParseError. A GET can therefore make up to three attempts: transport retry, then one
            // 429 wait.
            return await SendAsync(method, absoluteUrl, body, credentials, retryIdempotent, timeoutSeconds, false);
        }

        // Неидемпотентные не ретраим по 5xx: сервер мог провести операцию до ошибки.
        if (status >= 500 && retryIdempotent)
        {
            await Task.Delay(1000);
            // allowRetryOn429 is passed on here, so a 429 after a 5xx still gets its one wait.
            return await SendAsync(method, absoluteUrl, body, credentials, false, timeoutSeconds, allowRetryOn429);
        }

        // Any 4xx, a repeated 429, or a 5xx without retry becomes a PayNLException here.
        if (status >= 400)
            throw ParseError(status, reason, responseBody);

        return new PayNLHttpResponse { Status = status, Body = responseBody };
    }

    /// <summary>
    /// A blank body gives null, and callers decide whether that is an error; unparseable JSON
    /// throws with the status and raw body attached.
    /// </summary>
    private static T? Deserialize<T>(PayNLHttpResponse answer) where T : class
    {
        if (string.IsNullOrWhiteSpace(answer?.Body)) return null;
        try
        {
            return JsonConvert.DeserializeObject<T>(answer.Body, JsonSettings);
        }
        catch (Exception exc)
        {
            throw new PayNLException(answer.Status, "Не удалось разобрать ответ PayNL: " + exc.Message, null, null, answer.Body, null);
        }
    }

    /// <summary>Убирает токены из тела ответа для debug-лога.</summary>
    private static string? RedactTokens(string? body)
    {
        // Parsing is skipped unless the body contains "token" in any letter case; every body
        // containing "paymentToken" also matches this first test.
        if (string.IsNullOrWhiteSpace(body) ||
            (!body.Contains("token", StringComparison.OrdinalIgnoreCase) &&
             !body.Contains("paymentToken", StringComparison.OrdinalIgnoreCase)))
            return body;

        try
        {
            var root = JToken.Parse(body);
            var containers = root as JContainer;
            // Both property names are removed from every object at any depth, including objects
            // inside arrays.
            foreach (var obj in containers != null ? containers.DescendantsAndSelf().OfType<JObject>().ToList() : new List<JObject>())
            {
                obj.Remove("token");
                obj.Remove("paymentToken");
            }
            return root.ToString(Newtonsoft.Json.Formatting.None);
        }
        catch
        {
            // A body that mentions a token but is not valid JSON is not logged at all.
            return "(тело ответа скрыто)";
        }
    }

    /// <summary>
    /// Holds the status and raw body of a successful exchange so Deserialize can attach them to
    /// parse errors.
    /// </summary>
    private sealed class PayNLHttpResponse
    {
        public int Status { get; set; }

        public string? Body { get; set; }
    }
}
