namespace MelveVo.Plugin.Payments.PayNLPayment.Models;

/// <summary>
/// Represents a payment method the customer can choose
/// </summary>
public class PayNLMethodModel : ConfigurationModel.MethodListModel
{
}
