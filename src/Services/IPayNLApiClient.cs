/*
 * Contract for calls to the PAY. service, where every call is passed its credentials instead of
 * the client keeping them. Orders are created, then read through a status URL, and captured or
 * voided with a base URL plus tguOrderId. Refunds and transaction lookups use the PAY order id
 * instead, and a transaction lookup may return null.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public interface IPayNLApiClient
{
    Task<PayNLServiceConfig> GetServiceConfigAsync(PayNLCredentials credentials);

    Task<PayNLOrder> CreateOrderAsync(PayNLCredentials credentials, PayNLOrderCreateRequest request);

    Task<PayNLOrder> GetOrderStatusAsync(PayNLCredentials credentials, string statusUrl, string? orderId);

    Task<PayNLOrder> CaptureOrderAsync(PayNLCredentials credentials, string baseUrl, string tguOrderId);

    Task<PayNLOrder> VoidOrderAsync(PayNLCredentials credentials, string baseUrl, string tguOrderId);

    Task<PayNLRefundResponse> RefundAsync(PayNLCredentials credentials, string payOrderId, PayNLRefundRequest request);

    Task<PayNLTransactionInfo?> GetTransactionAsync(PayNLCredentials credentials, string payOrderId);
}
