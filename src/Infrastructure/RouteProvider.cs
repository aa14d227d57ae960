/*
 * Maps the four public plugin paths onto actions of the PayNLPayment controller: the exchange
 * endpoint, the redirect handler, start-payment and the return handler. Route names and paths come
 * from PayNLDefaults. The route names let other code build these URLs by name, as the processor
 * does when it redirects after checkout.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayNLPayment.Infrastructure;

/// <summary>
/// Routes of the PAY. pages and the exchange endpoint
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(PayNLDefaults.ExchangeRoute, PayNLDefaults.ExchangeUrl.TrimStart('/'),
            new { controller = "PayNLPayment", action = "Exchange" });

        endpointRouteBuilder.MapControllerRoute(PayNLDefaults.RedirectHandlerRoute, PayNLDefaults.RedirectHandlerUrl.TrimStart('/'),
            new { controller = "PayNLPayment", action = "RedirectHandler" });

        endpointRouteBuilder.MapControllerRoute(PayNLDefaults.StartPaymentRoute, PayNLDefaults.StartPaymentUrl.TrimStart('/'),
            new { controller = "PayNLPayment", action = "StartPayment" });

        endpointRouteBuilder.MapControllerRoute(PayNLDefaults.ReturnHandlerRoute, PayNLDefaults.ReturnHandlerUrl.TrimStart('/'),
            new { controller = "PayNLPayment", action = "ReturnHandler" });
    }

    public int Priority => 0;
}
