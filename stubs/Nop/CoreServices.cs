// Part of the nopCommerce stand-in: working contexts (one store, customer 1), memory cache, locker and file provider.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace Nop.Core
{
    /// <summary>The current customer (1 unless set), working language and currency, kept in the session when there is one.</summary>
    public class WorkContext : IWorkContext
    {
        private const string CustomerKey = "standin.customerid", LanguageKey = "standin.languageid", CurrencyKey = "standin.currencyid";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private readonly ILanguageService _languageService;
        private readonly ICurrencyService _currencyService;
        private readonly ISettingService _settingService;
        private readonly Dictionary<string, int> _values = new();

        public WorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService, ILanguageService languageService,
            ICurrencyService currencyService, ISettingService settingService)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
            _languageService = languageService;
            _currencyService = currencyService;
            _settingService = settingService;
        }

        private async Task<int> GetValueAsync(string key)
        {
            var session = _httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;
            return session != null ? await session.GetAsync<int>(key) : _values.GetValueOrDefault(key);
        }

        private async Task SetValueAsync(string key, int value)
        {
            var session = _httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;
            if (session != null)
                await session.SetAsync(key, value);
            else
                _values[key] = value;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            var id = await GetValueAsync(CustomerKey);
            // With no stored id the customer is always the one with id 1, whereas nopCommerce
            // finds the customer from the authentication or guest cookie and creates a guest when
            // none is found.
            return await _customerService.GetCustomerByIdAsync(id > 0 ? id : 1);
        }

        public Task SetCurrentCustomerAsync(Customer customer) => SetValueAsync(CustomerKey, customer?.Id ?? 0);

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var id = await GetValueAsync(LanguageKey);
            if (id == 0)
                id = (await GetCurrentCustomerAsync())?.LanguageId ?? 0;
            return (id > 0 ? await _languageService.GetLanguageByIdAsync(id) : null) ?? (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();
        }

        public Task SetWorkingLanguageAsync(Language language) => SetValueAsync(LanguageKey, language?.Id ?? 0);

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var id = await GetValueAsync(CurrencyKey);
            if (id == 0)
                id = (await GetCurrentCustomerAsync())?.CurrencyId ?? 0;
            if (id == 0)
                id = (await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId;
            return await _currencyService.GetCurrencyByIdAsync(id);
        }

        public Task SetWorkingCurrencyAsync(Currency currency) => SetValueAsync(CurrencyKey, currency?.Id ?? 0);
    }

    /// <summary>One store; the store scope of the settings pages is therefore 0 (all stores).</summary>
    public class StoreContext(IRepository<Store> storeRepository) : IStoreContext
    {
        /// <summary>
        /// This is always the store with the lowest id, whereas nopCommerce first picks the store
        /// whose host matches the request.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync() => (await storeRepository.GetAllAsync(q => q.OrderBy(s => s.Id))).FirstOrDefault();

        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(0);
    }
}

namespace Nop.Core.Caching
{
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime Expires)> _items = new();

        public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
            => new(cacheKeyParameters?.Length > 0 ? string.Format(cacheKey.Key, cacheKeyParameters) : cacheKey.Key) { CacheTime = cacheKey.CacheTime > 0 ? cacheKey.CacheTime : 60 };

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) => PrepareKey(cacheKey, cacheKeyParameters);

        public async Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow)
                return (T)item.Value;
            var value = acquire();
            await SetAsync(key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue)
            => Task.FromResult(_items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow ? (T)item.Value : defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            // A key with no cache time is still kept for 60 minutes here, whereas in nopCommerce a
            // cache time of 0 means the value is not cached at all.
            _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime > 0 ? key.CacheTime : 60));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters?.Length > 0 ? string.Format(prefix, prefixParameters) : prefix;
            foreach (var key in _items.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }

    /// <summary>One lock per resource name; an action whose resource is locked is not run.</summary>
    public class Locker : ILocker
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            // The expirationTime argument is ignored, so the lock is held exactly as long as the
            // action runs, whereas nopCommerce's lockers also let the lock lapse after that time.
            var semaphore = _locks.GetOrAdd(resource, _ => new SemaphoreSlim(1, 1));
            if (!await semaphore.WaitAsync(TimeSpan.Zero))
                return false;
            try
            {
                await action();
                return true;
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Maps "~/x" to the host's AppContext.BaseDirectory/x.</summary>
    public class NopFileProvider : INopFileProvider
    {
        public bool FileExists(string filePath) => File.Exists(filePath);

        public string MapPath(string path)
            => Path.Combine(AppContext.BaseDirectory, path.TrimStart('~').TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar));
    }
}
