// Part of the nopCommerce stand-in: registration (AddNopStandIn), start-up (UseNopStandInAsync: tables, plug-in install, seed data) and the URL helper.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework
{
    public static class StandInExtensions
    {
        /// <summary>
        /// The installed plug-in names are kept as one comma-joined setting under this key, where
        /// nopCommerce keeps its plug-in list in a JSON file.
        /// </summary>
        private const string InstalledPluginsKey = "standin.installedplugins";

        /// <summary>Registers the stand-in services, the settings, and the plug-ins' startups, payment methods and tasks.</summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration, params Assembly[] pluginAssemblies)
        {
            services.AddHttpContextAccessor();
            services.AddDistributedMemoryCache();
            services.AddSession();

            var connectionString = configuration["ConnectionStrings:NopStandIn"] ?? "Data Source=" + Path.Combine(AppContext.BaseDirectory, "App_Data", "nop.db");
            services.AddSingleton(new NopDataSettings(connectionString));
            services.AddScoped<NopDataConnection>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddSingleton<IMigrationManager, MigrationManager>();
            var registry = new PluginRegistry(pluginAssemblies);
            services.AddSingleton(registry);

            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<ILocker, Locker>();
            services.AddSingleton<ILogger, Logger>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IThemeContext, ThemeContext>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IGiftCardService, GiftCardService>();
            services.AddScoped<IRewardPointService, RewardPointService>();
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<INopUrlHelper, NopUrlHelper>();

            var types = typeof(StandInExtensions).Assembly.GetTypes().Concat(registry.Assemblies.SelectMany(a => a.GetTypes()))
                .Where(t => t.IsClass && !t.IsAbstract).ToList();
            foreach (var type in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
                services.AddScoped(type, provider => ((SettingService)provider.GetRequiredService<ISettingService>())
                    .LoadSettingAsync(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0).GetAwaiter().GetResult());
            foreach (var startup in registry.Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(INopStartup).IsAssignableFrom(t))
                .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
                startup.ConfigureServices(services, configuration);
            foreach (var type in registry.PluginTypes.Where(t => typeof(IPaymentMethod).IsAssignableFrom(t)))
                services.TryAddScoped(type);
            foreach (var type in registry.Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(IScheduleTask).IsAssignableFrom(t)))
                services.TryAddScoped(type);
            return services;
        }

        /// <summary>Sets the engine, makes the tables, configures the plug-ins and their routes, seeds an empty store and installs the plug-ins not yet installed.</summary>
        public static async Task UseNopStandInAsync(this WebApplication app, params Assembly[] pluginAssemblies)
        {
            EngineContext.Current.ServiceProvider = app.Services;
            app.UseSession();

            var dataSettings = app.Services.GetRequiredService<NopDataSettings>();
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(dataSettings.ConnectionString);
            if (Path.GetDirectoryName(Path.GetFullPath(builder.DataSource)) is { } folder)
                Directory.CreateDirectory(folder);
            var migrationManager = app.Services.GetRequiredService<IMigrationManager>();
            migrationManager.ApplyUpMigrations(typeof(HostSchemaMigration).Assembly);

            foreach (var startup in pluginAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(INopStartup).IsAssignableFrom(t))
                .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
                startup.Configure(app);
            foreach (var routeProvider in pluginAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && typeof(IRouteProvider).IsAssignableFrom(t))
                .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
                routeProvider.RegisterRoutes(app);

            using var scope = app.Services.CreateScope();
            var provider = scope.ServiceProvider;
            if (!(await provider.GetRequiredService<IRepository<Store>>().GetAllAsync(q => q.Take(1))).Any())
                await SeedAsync(provider, app.Configuration);

            var settingService = (SettingService)provider.GetRequiredService<ISettingService>();
            var registry = provider.GetRequiredService<PluginRegistry>();
            foreach (var name in ((await settingService.GetSettingAsync(InstalledPluginsKey))?.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                registry.Installed.Add(name);
            // Installs each plug-in from the given assemblies that is not yet listed, with no
            // admin action; in nopCommerce a plug-in stays uninstalled until an administrator
            // installs it and the application restarts.
            foreach (var type in registry.PluginTypes.Where(t => pluginAssemblies.Contains(t.Assembly)))
            {
                var systemName = registry.GetSystemName(type);
                if (systemName == null || registry.Installed.Contains(systemName))
                    continue;
                await provider.SetPluginInstalledAsync((IPlugin)(provider.GetService(type) ?? ActivatorUtilities.CreateInstance(provider, type)), systemName, true);
            }
        }

        /// <summary>Installs a plug-in as the shop does (its migrations up, then InstallAsync) or uninstalls it (UninstallAsync, then its migrations down), and keeps the list of installed plug-ins.</summary>
        public static async Task SetPluginInstalledAsync(this IServiceProvider provider, IPlugin plugin, string systemName, bool install)
        {
            var migrationManager = provider.GetRequiredService<IMigrationManager>();
            var registry = provider.GetRequiredService<PluginRegistry>();
            if (install)
            {
                migrationManager.ApplyUpMigrations(plugin.GetType().Assembly);
                await plugin.InstallAsync();
                registry.Installed.Add(systemName);
            }
            else
            {
                await plugin.UninstallAsync();
                migrationManager.ApplyDownMigrations(plugin.GetType().Assembly);
                registry.Installed.Remove(systemName);
            }
            await ((SettingService)provider.GetRequiredService<ISettingService>()).SetSettingAsync(InstalledPluginsKey, string.Join(",", registry.Installed));
        }

        /// <summary>One store, customer 1 (also the admin) with a Dutch billing address, NL and BE, EUR (primary) and USD, English, two products.</summary>
        private static async Task SeedAsync(IServiceProvider provider, IConfiguration configuration)
        {
            await provider.GetRequiredService<IRepository<Store>>().InsertAsync(new Store { Name = "Stand-in store", Url = configuration["Store:Url"] ?? "http://127.0.0.1:5080/" });
            var language = new Language { Name = "English", LanguageCulture = "en-US", Published = true };
            await provider.GetRequiredService<IRepository<Language>>().InsertAsync(language);
            await provider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
                new Dictionary<string, string> { ["Admin.Plugins.Saved"] = "Settings saved." }, language.Id);
            var countries = provider.GetRequiredService<IRepository<Country>>();
            var netherlands = new Country { Name = "Netherlands", TwoLetterIsoCode = "NL" };
            await countries.InsertAsync(netherlands);
            await countries.InsertAsync(new Country { Name = "Belgium", TwoLetterIsoCode = "BE" });
            var currencies = provider.GetRequiredService<IRepository<Currency>>();
            var euro = new Currency { CurrencyCode = "EUR", Rate = 1m, Published = true };
            await currencies.InsertAsync(euro);
            await currencies.InsertAsync(new Currency { CurrencyCode = "USD", Rate = 1.1m, Published = true });
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = euro.Id });
            var address = new Address
            {
                FirstName = "Jan", LastName = "Jansen", Email = "jan.jansen@example.com", CountryId = netherlands.Id,
                City = "Amsterdam", Address1 = "Damrak 1", ZipPostalCode = "1012 LG", PhoneNumber = "0201234567"
            };
            await provider.GetRequiredService<IRepository<Address>>().InsertAsync(address);
            await provider.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer
            {
                Email = address.Email, LanguageId = language.Id, CurrencyId = euro.Id, BillingAddressId = address.Id
            });
            var products = provider.GetRequiredService<IRepository<Product>>();
            await products.InsertAsync(new Product { Name = "Coffee mug", Sku = "MUG-1", Price = 12.50m });
            await products.InsertAsync(new Product { Name = "T-shirt", Sku = "TSHIRT-1", Price = 24.95m });
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>Topic links go to the host's "TopicPopup" route.</summary>
    public class NopUrlHelper(LinkGenerator linkGenerator, IHttpContextAccessor httpContextAccessor) : INopUrlHelper
    {
        /// <summary>
        /// Builds the link from the system name alone to the "TopicPopup" route and looks up no
        /// topic; nopCommerce's helper finds the topic by system name and links its search-engine
        /// name through the topic route.
        /// </summary>
        public Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null)
        {
            var httpContext = httpContextAccessor.HttpContext;
            var values = new RouteValueDictionary { ["SystemName"] = systemName };
            var fragmentString = fragment == null ? default : new FragmentString("#" + fragment);
            var url = httpContext == null ? linkGenerator.GetPathByRouteValues("TopicPopup", values, fragment: fragmentString)
                : protocol == null ? linkGenerator.GetPathByRouteValues(httpContext, "TopicPopup", values, fragment: fragmentString)
                : linkGenerator.GetUriByRouteValues(httpContext, "TopicPopup", values, protocol, host == null ? null : new HostString(host), fragment: fragmentString);
            return Task.FromResult(url);
        }
    }
}
