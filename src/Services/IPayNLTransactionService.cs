/*
 * Storage contract for PAY. transactions and their refunds. A transaction can be found by id,
 * stamp, tguOrderId, PAY order id, or shop order GUID or id. Refunds can be found by id, order id,
 * transaction id or PAY order id. The time-window queries take UTC bounds, and most of them also
 * take a maxCount cap.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;
public interface IPayNLTransactionService
{
    Task InsertTransactionAsync(PayNLTransaction transaction);

    Task UpdateTransactionAsync(PayNLTransaction transaction);

    Task<PayNLTransaction?> GetTransactionByIdAsync(int id);

    Task<PayNLTransaction?> GetTransactionByStampAsync(string stamp);

    Task<PayNLTransaction?> GetTransactionByTguOrderIdAsync(string tguOrderId);

    Task<PayNLTransaction?> GetTransactionByPayOrderIdAsync(string payOrderId);

    Task<IList<PayNLTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid);

    Task<IList<PayNLTransaction>> GetTransactionsByOrderIdAsync(int orderId);

    /// <summary>
    /// Returns null when no transaction for this customer, store and fingerprint exists since
    /// sinceUtc.
    /// </summary>
    Task<PayNLTransaction?> GetReusableAfterPaymentTransactionAsync(int customerId, int storeId, string fingerprint, DateTime sinceUtc);

    /// <summary>
    /// Takes two lower bounds, createdFromUtc and longFromUtc, which share the same upper bound
    /// toUtc.
    /// </summary>
    Task<IList<PayNLTransaction>> GetTransactionsToReconcileAsync(DateTime createdFromUtc, DateTime longFromUtc, DateTime toUtc, int maxCount);

    Task<IList<PayNLTransaction>> GetStaleTransactionsAsync(DateTime createdBeforeUtc, int maxCount);

    /// <summary>Zet oude transacties op <c>Expired</c>.</summary>
    Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc);

    Task InsertRefundAsync(PayNLRefund refund);

    Task UpdateRefundAsync(PayNLRefund refund);

    Task<PayNLRefund?> GetRefundByIdAsync(int id);

    Task<IList<PayNLRefund>> GetRefundsByOrderIdAsync(int orderId);

    Task<IList<PayNLRefund>> GetRefundsByTransactionIdAsync(int transactionId);

    Task<IList<PayNLRefund>> GetRefundsByPayOrderIdAsync(string payOrderId);

    Task<IList<PayNLRefund>> GetUnknownRefundsAsync(DateTime fromUtc, DateTime toUtc, int maxCount);
}
