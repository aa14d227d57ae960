/*
 * Holds whether an exchange notification was accepted, with a message; Success sets Ok true, Retry
 * sets it false, and neither value changes after construction.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Service acceptance result of an exchange notification.
/// </summary>
public class PayNLExchangeResult
{
    public PayNLExchangeResult(bool ok, string message)
    {
        Ok = ok;
        Message = message;
    }

    public bool Ok { get; }

    public string Message { get; }

    public static PayNLExchangeResult Success(string message) => new(true, message);

    public static PayNLExchangeResult Retry(string message) => new(false, message);
}
