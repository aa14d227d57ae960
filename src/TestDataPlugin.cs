/*
 * Checks the plugin licence over HTTP and keeps the result for the life of the instance.
 * GetLicenseStatusAsync runs the check only on first use; after that, RefreshRegisterAsync or
 * RenewTrialPeriodAsync must be called to ask again. Every check goes through CallAsync. It resets
 * the errors, debug text and trial end, posts a JSON request and sets the status, message and
 * trial end from the answer. The errors, debug text and trial end always reflect only the latest
 * call.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Licence check: asks the licence server about the serial number and the store URL.
/// Keeps the errors and debug text of the last call; without a positive answer the licence is not valid.
/// </summary>
public class TestDataPlugin
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IWebHelper _webHelper;

    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Set at the start of every call, even one that fails, so a failed check is not repeated
    /// automatically by GetLicenseStatusAsync.
    /// </summary>
    private bool _checked;
    private LicenseStatus _status;
    private string _message = "";
    private string _trialEnd = "";

    public TestDataPlugin(IHttpClientFactory httpClientFactory,
        ISettingService settingService,
        ILocalizationService localizationService,
        IWebHelper webHelper)
    {
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _localizationService = localizationService;
        _webHelper = webHelper;
    }

    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (!_checked)
            await RefreshRegisterAsync();

        return _status;
    }

    public async Task RefreshRegisterAsync()
    {
        await CallAsync("/check");
    }

    public async Task<bool> RenewTrialPeriodAsync()
    {
        return await CallAsync("/trial");
    }

    public string GetTrialPeriodEnd()
    {
        return _trialEnd;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        // A Registered status gives an empty string; any other status is formatted into the
        // localized text together with the last server message.
        if (status == LicenseStatus.Registered)
            return "";

        return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.Licence.Status"), status, _message);
    }

    public bool HasErrors()
    {
        return _errors.Any();
    }

    public IEnumerable<string> GetErrors()
    {
        return _errors;
    }

    public string GetDebug()
    {
        return _debug.ToString();
    }

    /// <summary>
    /// Posts the serial number and store URL to the licence server; true only on an accepted answer
    /// </summary>
    private async Task<bool> CallAsync(string action)
    {
        _checked = true;
        _errors.Clear();
        _debug.Clear();
        _trialEnd = "";

        var settings = await _settingService.LoadSettingAsync<PayNLPaymentSettings>(0);
        // A missing serial number is sent as an empty string, and it decides the fallback status
        // at the end.
        var serialNumber = (settings.SerialNumber ?? "").Trim();
        var request = new JObject
        {
            ["serialNumber"] = serialNumber,
            ["storeUrl"] = await GetStoreUrlAsync(),
            ["systemName"] = PluginLog.SystemName
        };
        var url = PayNLDefaults.LicenceUrl + action;
        _debug.AppendLine($"POST {url} {request.ToString(Formatting.None)}");

        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var response = await client.PostAsync(url, new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json"));
            var body = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"{(int)response.StatusCode} {body}");

            // An empty body is read as an empty object; a body that is not JSON throws and is
            // handled by the catch.
            var answer = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            _message = answer.Value<string>("message") ?? "";

            // Success needs both a 2xx response and a status text that Enum.TryParse accepts as a
            // LicenseStatus; otherwise an error is added.
            if (response.IsSuccessStatusCode && Enum.TryParse<LicenseStatus>(answer.Value<string>("status"), out var status))
            {
                _status = status;
                _trialEnd = answer.Value<string>("trialEnd") ?? "";
                return true;
            }

            // The error text is the server message when there is one, else the HTTP reason phrase,
            // else the status code.
            _errors.Add(string.IsNullOrEmpty(_message) ? response.ReasonPhrase ?? response.StatusCode.ToString() : _message);
        }
        catch (Exception e)
        {
            _debug.AppendLine(e.ToString());
            _message = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.Licence.NoAnswer"), e.Message);
            _errors.Add(_message);
        }

        // Every failed call ends here, whatever the server answered: without a serial number the
        // status is Unregistered, otherwise BadSerialNumber. Example: a 500 reply for serial "ABC"
        // gives BadSerialNumber.
        _status = string.IsNullOrEmpty(serialNumber) ? LicenseStatus.Unregistered : LicenseStatus.BadSerialNumber;
        return false;
    }
}
