/*
 * Values step by ten; an unset refund status reads as Requested, because that member is 0.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>Interne minimale refund-statusmachine.</summary>
public enum PayNLRefundStatus
{
    Requested = 0,
    Completed = 10,
    Rejected = 20,
    Unknown = 30
}
