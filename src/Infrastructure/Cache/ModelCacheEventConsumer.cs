using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.PayNLPayment.Infrastructure.Cache;

/// <summary>
/// Cache keys of the plugin
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Resolved view path; {0} theme name, {1} file name
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new("MelveVo.PayNLPayment.themes.path-{0}-{1}");
}
