// Part of the nopCommerce stand-in: core contexts, exceptions, caching, engine, HTTP defaults and session extensions.
using System.Net.Mail;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer);
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public static class CommonHelper
    {
        /// <summary>
        /// Parses with MailAddress and requires the parsed address to equal the trimmed input,
        /// whereas nopCommerce matches a regular expression, so some addresses may be judged
        /// differently.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            return MailAddress.TryCreate(email.Trim(), out var address) && address.Address == email.Trim();
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) { Key = key; }

        public string Key { get; set; }
        public int CacheTime { get; set; }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    public interface ILocker
    {
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopFileProvider
    {
        bool FileExists(string filePath);
        string MapPath(string path);
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>Service locator for code that runs outside dependency injection.</summary>
    public class NopEngine
    {
        private IServiceScope _scope;

        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Resolves from the current request's scope, else from a scope of its own.</summary>
        public T Resolve<T>() where T : class
        {
            // Outside a request this creates one scope on first use and reuses it for every later
            // call, whereas nopCommerce resolves from the root provider there.
            var provider = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
                ?? (_scope ??= ServiceProvider.CreateScope()).ServiceProvider;
            return provider.GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public const string DefaultHttpClient = "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonSerializer.Serialize(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonSerializer.Deserialize<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}
