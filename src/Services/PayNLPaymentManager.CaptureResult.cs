/*
 * Fills a capture result from PAY. payment data and marks the payment as paid.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        #region Utils

        private static void ApplyCaptureResult(PayNLPaymentData data, CapturePaymentResult result, Order order, PayNLTransaction transaction)
        {
            // Falls back from the PAY. data to the stored transaction and then to the order's
            // authorization code. The order is read only when both of those are null or lack an
            // id.
            result.CaptureTransactionId = data?.PayOrderId ?? transaction?.PayOrderId ?? order.AuthorizationTransactionCode;
            result.CaptureTransactionResult = PayNLTextHelper.Truncate(data?.StatusAction, 200) ?? PayNLDefaults.ReturnCompletedAction;
            result.NewPaymentStatus = PaymentStatus.Paid;
        }

        #endregion
    }
}
