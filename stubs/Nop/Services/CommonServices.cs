// Part of the nopCommerce stand-in: working catalog, common, configuration, customer, directory, helper, localization, logging, message, store, tax, theme and task services.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services
{
    /// <summary>Values kept as text: simple types through their converter, others as JSON.</summary>
    public static class ValueText
    {
        public static string To(object value, Type type)
        {
            if (value == null)
                return null;
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string)) && type != typeof(object)
                ? converter.ConvertToInvariantString(value)
                : JsonSerializer.Serialize(value, type);
        }

        public static object From(string text, Type type)
        {
            if (text == null)
                return null;
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) && type != typeof(object)
                ? converter.ConvertFromInvariantString(text)
                : JsonSerializer.Deserialize(text, type);
        }
    }
}

namespace Nop.Services.Catalog
{
    public class ProductService(IRepository<Product> productRepository) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

        public Task<IList<Product>> GetAllProductsAsync() => productRepository.GetAllAsync(q => q.OrderBy(p => p.Id));
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency is ignored and every value gets two places with Math.Round's to-even
        /// midpoint, so 2.345 gives 2.34; nopCommerce rounds by the currency's rounding type.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency) => Task.FromResult(Math.Round(value, 2));
    }

    /// <summary>Formats an amount in the working currency, e.g. "12.50 EUR".</summary>
    public class PriceFormatter(IWorkContext workContext) : IPriceFormatter
    {
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            // showTax is ignored and no culture or currency format applies, unlike nopCommerce.
            // 12.5 with currency code EUR gives "12.50 EUR", and with no working currency it gives
            // "12.50 " ending in a space.
            var text = price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return showCurrency ? $"{text} {(await workContext.GetWorkingCurrencyAsync())?.CurrencyCode}" : text;
        }

        public Task<decimal> RoundPriceAsync(decimal amount, Currency currency) => Task.FromResult(Math.Round(amount, 2));
    }
}

namespace Nop.Services.Common
{
    public class AddressService(IRepository<Address> addressRepository) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);
    }

    public class GenericAttributeService(IRepository<GenericAttribute> attributeRepository) : IGenericAttributeService
    {
        private async Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var group = entity.GetType().Name;
            // Keys must match exactly, case included, while nopCommerce compares attribute keys
            // ignoring case; the group is the entity's runtime type name.
            return (await attributeRepository.GetAllAsync(q => q.Where(a => a.EntityId == entity.Id && a.KeyGroup == group && a.Key == key && a.StoreId == storeId))).FirstOrDefault();
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0)
        {
            var attribute = await FindAsync(entity, key, storeId);
            return string.IsNullOrEmpty(attribute?.Value) ? default : (TPropType)ValueText.From(attribute.Value, typeof(TPropType));
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var attribute = await FindAsync(entity, key, storeId);
            var text = ValueText.To(value, typeof(TPropType));
            if (attribute == null)
            {
                if (!string.IsNullOrEmpty(text))
                    await attributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            }
            else if (string.IsNullOrEmpty(text))
                await attributeRepository.DeleteAsync(attribute);
            else
            {
                attribute.Value = text;
                await attributeRepository.UpdateAsync(attribute);
            }
        }
    }
}

namespace Nop.Services.Configuration
{
    /// <summary>Settings as rows "type.property" per store; store 0 holds the values for all stores.</summary>
    public class SettingService(IRepository<Setting> settingRepository) : ISettingService
    {
        public static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
            => GetKey(typeof(T), ((PropertyInfo)((MemberExpression)keySelector.Body).Member).Name);

        private static IEnumerable<PropertyInfo> GetProperties(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);

        public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            key = key.ToLowerInvariant();
            var settings = await settingRepository.GetAllAsync(q => q.Where(s => s.Name == key && (s.StoreId == storeId || (loadSharedValueIfNotFound && s.StoreId == 0))));
            return settings.OrderByDescending(s => s.StoreId).FirstOrDefault();
        }

        public async Task SetSettingAsync(string key, string value, int storeId = 0)
        {
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
                await settingRepository.InsertAsync(new Setting { Name = key.ToLowerInvariant(), Value = value, StoreId = storeId });
            else
            {
                setting.Value = value;
                await settingRepository.UpdateAsync(setting);
            }
        }

        public async Task<object> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in GetProperties(type))
            {
                var setting = await GetSettingAsync(GetKey(type, property.Name), storeId, true);
                if (setting != null)
                    property.SetValue(settings, ValueText.From(setting.Value, property.PropertyType));
            }
            return settings;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
            => await GetSettingAsync(GetKey(keySelector), storeId) != null;

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property.Name), ValueText.To(property.GetValue(settings), property.PropertyType), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
            => SetSettingAsync(GetKey(keySelector), ValueText.To(keySelector.Compile()(settings), typeof(TPropType)), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (await GetSettingAsync(GetKey(keySelector), storeId) is { } setting)
                await settingRepository.DeleteAsync(setting);
        }

        /// <summary>
        /// Deletes every row starting with the lowered type name and a dot, even names that match
        /// no current property, whereas nopCommerce deletes only the keys of the type's properties.
        /// </summary>
        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            foreach (var setting in await settingRepository.GetAllAsync(q => q.Where(s => s.Name.StartsWith(prefix))))
                await settingRepository.DeleteAsync(setting);
        }

        /// <summary>
        /// Settings are not cached here, so this method and every clearCache flag do nothing;
        /// nopCommerce clears its settings cache.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Customers
{
    public class CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);

        /// <summary>
        /// A null customer becomes a null id rather than raising ArgumentNullException as in
        /// nopCommerce.
        /// </summary>
        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => addressRepository.GetByIdAsync(customer?.BillingAddressId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => addressRepository.GetByIdAsync(customer?.ShippingAddressId);

        public async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
        {
            var customer = await GetCustomerByIdAsync(customerId);
            // Only the billing and shipping addresses count, so ids 5 and 5 give one address;
            // nopCommerce returns every address mapped to the customer.
            var ids = new[] { customer?.BillingAddressId, customer?.ShippingAddressId }.Where(id => id != null).Select(id => id.Value).Distinct().ToList();
            return await addressRepository.GetAllAsync(q => q.Where(a => ids.Contains(a.Id)));
        }
    }
}

namespace Nop.Services.Directory
{
    public class CountryService(IRepository<Country> countryRepository) : ICountryService
    {
        public Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);

        public Task<Country> GetCountryByAddressAsync(Address address) => countryRepository.GetByIdAsync(address?.CountryId);
    }

    public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => stateProvinceRepository.GetByIdAsync(stateProvinceId);

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
    }

    public class CurrencyService(IRepository<Currency> currencyRepository, ISettingService settingService) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencyRepository.GetByIdAsync(currencyId);

        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
            => (await currencyRepository.GetAllAsync(q => q.Where(c => c.CurrencyCode == currencyCode))).FirstOrDefault();

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var primary = await GetCurrencyByIdAsync((await settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);
            // A missing primary currency, or a rate of zero or less, divides by 1 where
            // nopCommerce throws; e.g. 10 at target rate 0.9 gives 9 with a primary rate of 1 or
            // of 0.
            return amount * targetCurrency.Rate / (primary?.Rate > 0 ? primary.Rate : 1m);
        }
    }
}

namespace Nop.Services.Helpers
{
    public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
    {
        public string GetCurrentRequestProtocol() => httpContextAccessor.HttpContext?.Request.IsHttps == true ? "https" : "http";

        public string GetCurrentIpAddress() => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
                return storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url;
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }
}

namespace Nop.Services.Localization
{
    public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<LocalizedProperty> localizedPropertyRepository, ILanguageService languageService, IWorkContext workContext) : ILocalizationService
    {
        /// <summary>The resource in the working language; the key itself when there is none.</summary>
        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var name = resourceKey.Trim().ToLowerInvariant();
            var languageId = (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var resource = (await resourceRepository.GetAllAsync(q => q.Where(r => r.ResourceName == name && r.LanguageId == languageId))).FirstOrDefault();
            return resource?.ResourceValue ?? resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum).FullName}.{enumValue}";
            var text = await GetResourceAsync(key);
            // A missing resource gives the raw name, e.g. "PartiallyRefunded", where nopCommerce
            // splits it into "Partially Refunded".
            return text == key ? enumValue.ToString() : text;
        }

        private async Task<string> GetLocalizedValueAsync(int entityId, string keyGroup, string key, int languageId)
            => (await localizedPropertyRepository.GetAllAsync(q => q.Where(p => p.EntityId == entityId && p.LocaleKeyGroup == keyGroup && p.LocaleKey == key && p.LanguageId == languageId)))
                .FirstOrDefault()?.LocaleValue;

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
            bool returnDefaultValue = true, bool defaultWhenSingleLanguage = true) where TSettings : ISettings, new()
        {
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            // Rows are keyed by EntityId = store id, the settings type name and the property name.
            // Store 0 is the fallback, then the object's own value. nopCommerce localizes the
            // stored Setting row instead and gives null without one, and defaultWhenSingleLanguage
            // is ignored here.
            var value = await GetLocalizedValueAsync(storeId, typeof(TSettings).Name, key, languageId);
            if (string.IsNullOrEmpty(value) && storeId != 0)
                value = await GetLocalizedValueAsync(0, typeof(TSettings).Name, key, languageId);
            return string.IsNullOrEmpty(value) && returnDefaultValue ? keySelector.Compile()(settings) : value;
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value) where TSettings : ISettings, new()
        {
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            var group = typeof(TSettings).Name;
            var property = (await localizedPropertyRepository.GetAllAsync(q => q.Where(p => p.EntityId == 0 && p.LocaleKeyGroup == group && p.LocaleKey == key && p.LanguageId == languageId))).FirstOrDefault();
            if (property == null)
                await localizedPropertyRepository.InsertAsync(new LocalizedProperty { EntityId = 0, LocaleKeyGroup = group, LocaleKey = key, LanguageId = languageId, LocaleValue = value });
            else
            {
                property.LocaleValue = value;
                await localizedPropertyRepository.UpdateAsync(property);
            }
        }

        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId,
            bool returnDefaultValue = true, bool defaultWhenSingleLanguage = true) where TEntity : BaseEntity
        {
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            // defaultWhenSingleLanguage is ignored, so a stored value applies even with one
            // published language, a case nopCommerce skips by default.
            var value = languageId > 0 ? await GetLocalizedValueAsync(entity.Id, typeof(TEntity).Name, key, languageId.Value) : null;
            if (!string.IsNullOrEmpty(value))
                return (TPropType)ValueText.From(value, typeof(TPropType));
            return returnDefaultValue ? keySelector.Compile()(entity) : default;
        }

        private async Task<IList<int>> GetLanguageIdsAsync(int? languageId)
            => languageId.HasValue ? [languageId.Value] : (await languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToList();

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var id in await GetLanguageIdsAsync(languageId))
            {
                var existing = (await resourceRepository.GetAllAsync(q => q.Where(r => r.LanguageId == id))).ToDictionary(r => r.ResourceName);
                foreach (var (key, value) in resources)
                {
                    if (existing.TryGetValue(key.ToLowerInvariant(), out var resource))
                    {
                        resource.ResourceValue = value;
                        await resourceRepository.UpdateAsync(resource);
                    }
                    else
                        await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = key.ToLowerInvariant(), ResourceValue = value });
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            foreach (var resource in await resourceRepository.GetAllAsync(q => q.Where(r => r.ResourceName.StartsWith(prefix) && (languageId == null || r.LanguageId == languageId))))
                await resourceRepository.DeleteAsync(resource);
        }
    }

    public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
    {
        public Task<Language> GetLanguageByIdAsync(int languageId) => languageRepository.GetByIdAsync(languageId);

        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false)
            => languageRepository.GetAllAsync(q => q.Where(l => showHidden || l.Published).OrderBy(l => l.Id));
    }
}

namespace Nop.Services.Logging
{
    /// <summary>Keeps the log in memory for the life of the host.</summary>
    public class Logger : ILogger
    {
        private readonly List<Log> _logs = new();

        private Task AddAsync(string level, string message, Exception exception, Customer customer)
        {
            lock (_logs)
                _logs.Add(new Log { Id = _logs.Count + 1, LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CustomerId = customer?.Id, CreatedOnUtc = DateTime.UtcNow });
            return Task.CompletedTask;
        }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => AddAsync("Error", message, exception, customer);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => AddAsync("Warning", message, exception, customer);

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => AddAsync("Information", message, exception, customer);

        public Task<IList<Log>> GetAllLogsAsync()
        {
            lock (_logs)
                return Task.FromResult<IList<Log>>(_logs.OrderByDescending(l => l.Id).ToList());
        }
    }
}

namespace Nop.Services.Messages
{
    /// <summary>Keeps notifications in the session until the next page takes them.</summary>
    public class NotificationService : INotificationService
    {
        private const string Key = "standin.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly List<string> _notifications = new();

        public NotificationService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        private ISession Session => _httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;

        /// <summary>
        /// Messages go to a JSON list in the session, or to this instance's list when there is no
        /// session, rather than to TempData as in nopCommerce.
        /// </summary>
        private void Add(string type, string message)
        {
            if (Session is not { } session)
            {
                _notifications.Add($"{type}: {message}");
                return;
            }
            var list = JsonSerializer.Deserialize<List<string>>(session.GetString(Key) ?? "[]");
            list.Add($"{type}: {message}");
            session.SetString(Key, JsonSerializer.Serialize(list));
        }

        public void ErrorNotification(string message, bool persistForTheNextRequest = true) => Add("Error", message);

        public void WarningNotification(string message, bool persistForTheNextRequest = true) => Add("Warning", message);

        public void SuccessNotification(string message, bool persistForTheNextRequest = true) => Add("Success", message);

        public IList<string> TakeAll()
        {
            var list = new List<string>(_notifications);
            _notifications.Clear();
            if (Session is { } session)
            {
                list.AddRange(JsonSerializer.Deserialize<List<string>>(session.GetString(Key) ?? "[]"));
                session.Remove(Key);
            }
            return list;
        }
    }
}

namespace Nop.Services.Stores
{
    public class StoreService(IRepository<Store> storeRepository) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);
    }
}

namespace Nop.Services.Tax
{
    /// <summary>No tax: prices are the same with and without it.</summary>
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
            => Task.FromResult((price, 0m));

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
            => Task.FromResult((price, 0m));
    }
}

namespace Nop.Services.Themes
{
    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// Always "Default"; nopCommerce reads the working theme from store and customer settings.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("Default");
    }
}

namespace Nop.Services.ScheduleTasks
{
    public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
    {
        public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
            => (await taskRepository.GetAllAsync(q => q.Where(t => t.Type == type))).FirstOrDefault();

        public Task InsertTaskAsync(ScheduleTask task) => taskRepository.InsertAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task);
    }

    /// <summary>Finds the task's type by name among the loaded types and runs it in the current scope.</summary>
    public class ScheduleTaskRunner(IServiceProvider serviceProvider) : IScheduleTaskRunner
    {
        public async Task ExecuteAsync(ScheduleTask task)
        {
            // Type.GetType picks the type, then a full-name search over loaded types ("A.B.Job,
            // Lib" gives "A.B.Job"). Nothing on the task row is checked or updated, and errors
            // reach the caller, whereas nopCommerce's runner records run times and honours
            // StopOnError.
            var typeName = task.Type.Split(',')[0].Trim();
            var type = Type.GetType(task.Type) ?? Nop.Data.Mapping.NameCompatibilityManager.LoadedTypes().FirstOrDefault(t => t.FullName == typeName)
                ?? throw new NopException($"Scheduled task type {task.Type} not found");
            var instance = (IScheduleTask)(serviceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(serviceProvider, type));
            await instance.ExecuteAsync();
        }
    }
}
