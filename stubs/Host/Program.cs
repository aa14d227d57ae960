// Example host for the plug-in (stand-in for the shop): loads, installs and serves the plug-in with the shop pages it links to.
using MelveVo.Plugin.Payments.PayNLPayment;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Nop.Web.Framework;
using PayNL.Replacement;

var builder = WebApplication.CreateBuilder(args);
var pluginAssembly = typeof(PayNLDefaults).Assembly;

builder.Services.AddControllersWithViews(options =>
    {
        options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        options.Filters.Add(new AutoValidateAntiforgeryTokenAttribute());
    })
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
builder.Services.AddNopStandIn(builder.Configuration, pluginAssembly);
builder.Services.AddPayNLReplacement();
builder.Services.AddTransient<PayNLReplacementHandler>();
builder.Services.AddHttpClient("default").AddHttpMessageHandler<PayNLReplacementHandler>();

var app = builder.Build();
await app.UseNopStandInAsync(pluginAssembly);
app.MapPayNLReplacement();
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Shop}/{action=Home}/{id?}");
app.Run();

public partial class Program { }
