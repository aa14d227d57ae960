/*
 * Values mostly step by ten, with Authorized at 15 between Pending and Paid; an unset status reads
 * as Created.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>Interne transactiestatusmachine.</summary>
public enum PayNLTransactionStatus
{
    Created = 0,
    Pending = 10,
    Authorized = 15,
    Paid = 20,
    Failed = 30,
    OrderFailed = 40,
    Expired = 50,
    Error = 60,
    Duplicate = 70,
    Refunded = 80,
    Voided = 90
}
