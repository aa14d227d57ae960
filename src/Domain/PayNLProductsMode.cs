/*
 * Two-value switch for products: None is 0 and Detailed is 1.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

public enum PayNLProductsMode
{
    None = 0,
    Detailed = 1
}
