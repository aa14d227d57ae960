// Part of the nopCommerce stand-in: web framework base controllers, view component, models, attributes and routing contracts.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Services.Localization;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller
    {
        protected virtual IActionResult ErrorJson(string error) => Json(new { error });
    }

    /// <summary>Selects a POST action only when the form holds one of the named submit buttons.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            return _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Controller
    {
        protected virtual async Task AddLocalesAsync<TLocale>(ILanguageService languageService, IList<TLocale> locales, Func<TLocale, int, Task> configure)
            where TLocale : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocale { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, locale.LanguageId);
                locales.Add(locale);
            }
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected virtual Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
            => Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// Has no members here, unlike nopCommerce's base model, which carries a CustomProperties
    /// dictionary.
    /// </summary>
    public record BaseNopModel;

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Only stores the permission name and enforces nothing in this stub; nopCommerce's attribute
    /// is a filter that checks the permission and denies access when the customer lacks it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permissionSystemName)
        {
            PermissionSystemName = permissionSystemName;
        }

        public string PermissionSystemName { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        /// <summary>The label in the working language, read through the localization service.</summary>
        public override string DisplayName
            => Nop.Core.Infrastructure.EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface INopUrlHelper
    {
        Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null);
    }

    public static class NopTopicDefaults
    {
        public const string Conditions = "Conditions";
    }

    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}
