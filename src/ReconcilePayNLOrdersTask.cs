using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Scheduled task that checks open PAY. transactions and unknown refunds
/// </summary>
public class ReconcilePayNLOrdersTask : IScheduleTask
{
    private readonly IPayNLPaymentManager _paymentManager;

    public ReconcilePayNLOrdersTask(IPayNLPaymentManager paymentManager)
    {
        _paymentManager = paymentManager;
    }

    public async Task ExecuteAsync()
    {
        await _paymentManager.ReconcileAsync();
    }
}
