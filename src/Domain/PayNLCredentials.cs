namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Effective API credentials (test and live are the same shape).
/// </summary>
public record PayNLCredentials(string TokenCode, string ApiToken, string ServiceId);
