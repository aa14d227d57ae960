/*
 * Stores PAY. transactions and refunds in the shop database. Insert sets the created and updated
 * times, update sets the updated time. "Open" transactions are Created, Pending, Authorized, and
 * OrderFailed with attempts left; bank transfers are reconciled over the longer window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// Every write stamps UpdatedOnUtc. Single-key lookups return the first match or null. The
/// reconcile, stale and expire queries all start from the Open filter.
/// </summary>
public class PayNLTransactionService : IPayNLTransactionService
{
    private readonly IRepository<PayNLTransaction> _transactionRepository;
    private readonly IRepository<PayNLRefund> _refundRepository;

    public PayNLTransactionService(IRepository<PayNLTransaction> transactionRepository,
        IRepository<PayNLRefund> refundRepository)
    {
        _transactionRepository = transactionRepository;
        _refundRepository = refundRepository;
    }

    /// <summary>
    /// If MaxOrderAttempts were 3, an OrderFailed transaction with 2 attempts would still be open
    /// and one with 3 would not.
    /// </summary>
    private static IQueryable<PayNLTransaction> Open(IQueryable<PayNLTransaction> query)
    {
        var maxAttempts = PayNLDefaults.MaxOrderAttempts;
        return query.Where(t => t.StatusId == (int)PayNLTransactionStatus.Created ||
                                t.StatusId == (int)PayNLTransactionStatus.Pending ||
                                t.StatusId == (int)PayNLTransactionStatus.Authorized ||
                                (t.StatusId == (int)PayNLTransactionStatus.OrderFailed && t.OrderAttempts < maxAttempts));
    }

    public async Task InsertTransactionAsync(PayNLTransaction transaction)
    {
        // A CreatedOnUtc set by the caller is kept; only the default value is replaced with now.
        if (transaction.CreatedOnUtc == default)
            transaction.CreatedOnUtc = DateTime.UtcNow;
        transaction.UpdatedOnUtc = DateTime.UtcNow;
        await _transactionRepository.InsertAsync(transaction);
    }

    public async Task UpdateTransactionAsync(PayNLTransaction transaction)
    {
        transaction.UpdatedOnUtc = DateTime.UtcNow;
        await _transactionRepository.UpdateAsync(transaction);
    }

    public async Task<PayNLTransaction?> GetTransactionByIdAsync(int id)
    {
        return await _transactionRepository.GetByIdAsync(id);
    }

    public async Task<PayNLTransaction?> GetTransactionByStampAsync(string stamp)
    {
        return (await _transactionRepository.GetAllAsync(q => q.Where(t => t.Stamp == stamp).Take(1))).FirstOrDefault();
    }

    public async Task<PayNLTransaction?> GetTransactionByTguOrderIdAsync(string tguOrderId)
    {
        // Both sides are lowered so the TGU id matches regardless of case; a null argument is
        // treated as an empty string, and rows with a null TguOrderId are excluded.
        var id = (tguOrderId ?? "").ToLower();
        return (await _transactionRepository.GetAllAsync(q => q.Where(t => t.TguOrderId != null && t.TguOrderId.ToLower() == id).Take(1))).FirstOrDefault();
    }

    public async Task<PayNLTransaction?> GetTransactionByPayOrderIdAsync(string payOrderId)
    {
        return (await _transactionRepository.GetAllAsync(q => q.Where(t => t.PayOrderId == payOrderId).Take(1))).FirstOrDefault();
    }

    /// <summary>
    /// Newest first, with the higher Id first when creation times are equal.
    /// </summary>
    public async Task<IList<PayNLTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
    {
        return await _transactionRepository.GetAllAsync(q => q.Where(t => t.OrderGuid == orderGuid)
            .OrderByDescending(t => t.CreatedOnUtc).ThenByDescending(t => t.Id));
    }

    public async Task<IList<PayNLTransaction>> GetTransactionsByOrderIdAsync(int orderId)
    {
        return await _transactionRepository.GetAllAsync(q => q.Where(t => t.OrderId == orderId)
            .OrderByDescending(t => t.CreatedOnUtc).ThenByDescending(t => t.Id));
    }

    /// <summary>
    /// Finds the newest AfterPayment transaction for the same customer, store and cart fingerprint,
    /// created at or after sinceUtc and not yet tied to an order (OrderId 0), or null when there is
    /// none.
    /// </summary>
    public async Task<PayNLTransaction?> GetReusableAfterPaymentTransactionAsync(int customerId, int storeId, string fingerprint, DateTime sinceUtc)
    {
        return (await _transactionRepository.GetAllAsync(q => q.Where(t => t.ModeId == (int)CreateOrderMode.AfterPayment &&
                t.CustomerId == customerId && t.StoreId == storeId && t.CartFingerprint == fingerprint &&
                t.CreatedOnUtc >= sinceUtc && t.OrderId == 0)
            .OrderByDescending(t => t.CreatedOnUtc).ThenByDescending(t => t.Id).Take(1))).FirstOrDefault();
    }

    /// <summary>
    /// Returns open transactions created up to toUtc and either since createdFromUtc or, for bank
    /// transfer as chosen or paid method, since longFromUtc. The least recently updated come first,
    /// at most maxCount. Example: with createdFromUtc one day ago and longFromUtc ten days ago, a
    /// five-day-old bank transfer is included but a five-day-old transaction by another method is
    /// not.
    /// </summary>
    public async Task<IList<PayNLTransaction>> GetTransactionsToReconcileAsync(DateTime createdFromUtc, DateTime longFromUtc, DateTime toUtc, int maxCount)
    {
        var bankTransfer = PayNLDefaults.BankTransferMethodId;
        return await _transactionRepository.GetAllAsync(q => Open(q)
            .Where(t => t.CreatedOnUtc <= toUtc &&
                        (t.CreatedOnUtc >= createdFromUtc ||
                         ((t.MethodId == bankTransfer || t.PaidMethodId == bankTransfer) && t.CreatedOnUtc >= longFromUtc)))
            .OrderBy(t => t.UpdatedOnUtc)
            .Take(maxCount));
    }

    /// <summary>
    /// Open transactions created strictly before the cutoff, oldest first, at most maxCount; unlike
    /// ExpireTransactionsAsync, bank transfers are included.
    /// </summary>
    public async Task<IList<PayNLTransaction>> GetStaleTransactionsAsync(DateTime createdBeforeUtc, int maxCount)
    {
        return await _transactionRepository.GetAllAsync(q => Open(q)
            .Where(t => t.CreatedOnUtc < createdBeforeUtc)
            .OrderBy(t => t.CreatedOnUtc)
            .Take(maxCount));
    }

    /// <summary>
    /// Loads every matching open transaction with no count limit, marks each one Expired and saves
    /// it one by one through UpdateTransactionAsync, so each also gets a new UpdatedOnUtc. Bank
    /// transfers, by chosen or paid method, are never expired here. The return value is the number
    /// of transactions changed.
    /// </summary>
    public async Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc)
    {
        var bankTransfer = PayNLDefaults.BankTransferMethodId;
        var transactions = await _transactionRepository.GetAllAsync(q => Open(q)
            .Where(t => t.CreatedOnUtc < createdBeforeUtc && t.MethodId != bankTransfer && t.PaidMethodId != bankTransfer));

        foreach (var transaction in transactions)
        {
            transaction.Status = PayNLTransactionStatus.Expired;
            await UpdateTransactionAsync(transaction);
        }

        return transactions.Count;
    }

    public async Task InsertRefundAsync(PayNLRefund refund)
    {
        if (refund.CreatedOnUtc == default)
            refund.CreatedOnUtc = DateTime.UtcNow;
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _refundRepository.InsertAsync(refund);
    }

    public async Task UpdateRefundAsync(PayNLRefund refund)
    {
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _refundRepository.UpdateAsync(refund);
    }

    public async Task<PayNLRefund?> GetRefundByIdAsync(int id)
    {
        return await _refundRepository.GetByIdAsync(id);
    }

    public async Task<IList<PayNLRefund>> GetRefundsByOrderIdAsync(int orderId)
    {
        // Refunds are listed newest first by order, oldest first by transaction, and in no set
        // order by pay order id.
        return await _refundRepository.GetAllAsync(q => q.Where(r => r.OrderId == orderId).OrderByDescending(r => r.CreatedOnUtc));
    }

    public async Task<IList<PayNLRefund>> GetRefundsByTransactionIdAsync(int transactionId)
    {
        return await _refundRepository.GetAllAsync(q => q.Where(r => r.TransactionId == transactionId).OrderBy(r => r.CreatedOnUtc));
    }

    public async Task<IList<PayNLRefund>> GetRefundsByPayOrderIdAsync(string payOrderId)
    {
        return await _refundRepository.GetAllAsync(q => q.Where(r => r.PayOrderId == payOrderId));
    }

    /// <summary>
    /// Unknown refunds created within the window, with both ends included, oldest first, at most
    /// maxCount.
    /// </summary>
    public async Task<IList<PayNLRefund>> GetUnknownRefundsAsync(DateTime fromUtc, DateTime toUtc, int maxCount)
    {
        return await _refundRepository.GetAllAsync(q => q.Where(r => r.StatusId == (int)PayNLRefundStatus.Unknown &&
                r.CreatedOnUtc >= fromUtc && r.CreatedOnUtc <= toUtc)
            .OrderBy(r => r.CreatedOnUtc)
            .Take(maxCount));
    }
}
