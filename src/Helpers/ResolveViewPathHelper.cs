/*
 * Resolves a plugin view file for the working theme by probing plugin folders in a fixed order.
 * The chosen path is cached in the static cache, keyed by theme name and file.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;
using MelveVo.Plugin.Payments.PayNLPayment.Infrastructure.Cache;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The extension is added only when missing, case-insensitively, so "Info" and
        // "Info.cshtml" resolve the same.
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }

        return await GetThemesPathAsync(viewname);
    }

    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        var cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        // The factory runs only on a cache miss. Its result is cached even when no file exists,
        // because the last candidate is returned unchecked.
        return await cacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();
            var viewpath = PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/" + file;

            // Order is theme Views, Default Views, theme root, Default root. For example, with no
            // files at all the result is the Default root path.
            if (!fileProvider.FileExists(fileProvider.MapPath(viewpath)))
            {
                viewpath = PluginLog.Folder + "/Themes/Default/Views/" + file;

                if (!fileProvider.FileExists(fileProvider.MapPath(viewpath)))
                {
                    viewpath = PluginLog.Folder + "/Themes/" + currentThemeName + "/" + file;

                    if (!fileProvider.FileExists(fileProvider.MapPath(viewpath)))
                    {
                        viewpath = PluginLog.Folder + "/Themes/Default/" + file;
                    }
                }
            }

            return viewpath;
        });
    }
}
