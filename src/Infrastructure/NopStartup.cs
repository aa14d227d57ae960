/*
 * Registers the plugin's payment manager, transaction service, API client and processor, among
 * others, with the dependency container at startup. Most registrations are scoped, so each request
 * gets its own instance, while ZENDATRALogger is a singleton that one instance serves for all
 * requests.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PayNLPayment.Infrastructure;

/// <summary>
/// Registers the plugin services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPayNLPaymentManager, PayNLPaymentManager>();
        services.AddScoped<IPayNLTransactionService, PayNLTransactionService>();
        services.AddScoped<IPayNLApiClient, PayNLApiClient>();
        services.AddSingleton<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<PayNLPaymentProcessor>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
