/*
 * Payment results reduce to one of these categories; the explicit values keep each number fixed
 * even if members are reordered.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>Eenduidige PAY.-statuscategorie.</summary>
public enum PayNLConfirmState
{
    Paid = 0,
    Authorized = 1,
    Pending = 2,
    Failed = 3,
    Final = 4,
    InProgress = 5,
    NotPaid = 6
}
