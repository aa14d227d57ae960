/*
 * Carries the settings of a payment plugin between its admin configuration view and the code that
 * loads and saves them, as a nopCommerce model record. Most settings come paired with a boolean
 * _OverrideForStore flag, which works with ActiveStoreScopeConfiguration to mark the values that a
 * single store overrides. A few, such as ExchangeUrl, StoreUrl and SerialNumber, have no such
 * flag. The nested MethodListModel describes one payment method offered for selection.
 * ConfigurationLocalizedModel holds the per-language RedirectionTip entries that fill Locales.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.PayNLPayment.Models;

/// <summary>
/// Represents plugin configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
    #region Ctor

    /// <summary>
    /// Starts the three lists empty rather than null, so views and binders can enumerate them at
    /// once. CreateOrderModeValues is not set here and stays null until the caller assigns it.
    /// </summary>
    public ConfigurationModel()
    {
        Locales = new List<ConfigurationLocalizedModel>();
        AvailableMethods = new List<MethodListModel>();
        SelectedMethodTags = new List<string>();
    }

    #endregion Ctor

    #region Properties

    /// <summary>
    /// Store scope in effect while the form is shown. By nopCommerce convention 0 means all stores,
    /// and the _OverrideForStore flags below only matter when it is non-zero.
    /// </summary>
    public int ActiveStoreScopeConfiguration
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.TestMode")]
    public bool TestMode
    {
        get;
        set;
    }

    public bool TestMode_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.TokenCode")]
    public string TokenCode
    {
        get;
        set;
    }

    public bool TokenCode_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.ApiToken")]
    public string ApiToken
    {
        get;
        set;
    }

    public bool ApiToken_OverrideForStore
    {
        get;
        set;
    }

    /// <summary>
    /// Unlike ApiToken, this has no display attribute and no override flag; its value is whatever
    /// the code that builds the model puts in it.
    /// </summary>
    public string ApiTokenMasked
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.ServiceId")]
    public string ServiceId
    {
        get;
        set;
    }

    public bool ServiceId_OverrideForStore
    {
        get;
        set;
    }

    /// <summary>
    /// ApiMode, ApiModeIsTest, ServiceInfo and ServiceInfoIsTest are not paired with override
    /// flags, so they fall outside the per-store pattern the other settings follow.
    /// </summary>
    public string ApiMode
    {
        get;
        set;
    }

    public bool ApiModeIsTest
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.ServiceInfo")]
    public string ServiceInfo
    {
        get;
        set;
    }

    public bool ServiceInfoIsTest
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.ExchangeUrl")]
    public string ExchangeUrl
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.CreateOrderMode")]
    public int CreateOrderModeId
    {
        get;
        set;
    }

    public bool CreateOrderModeId_OverrideForStore
    {
        get;
        set;
    }

    /// <summary>
    /// Option list for the CreateOrderModeId drop-down. The constructor does not create it, so it
    /// is null until it is filled.
    /// </summary>
    public SelectList CreateOrderModeValues
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.SkipPaymentInfo")]
    public bool SkipPaymentInfo
    {
        get;
        set;
    }

    public bool SkipPaymentInfo_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.ShowPaymentMethods")]
    public bool ShowPaymentMethods
    {
        get;
        set;
    }

    public bool ShowPaymentMethods_OverrideForStore
    {
        get;
        set;
    }

    /// <summary>
    /// Holds the tags chosen in the form. Its override flag is named
    /// EnabledMethods_OverrideForStore rather than after this property, so this pair does not
    /// follow the naming of the other pairs.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.EnabledMethods")]
    public IList<string> SelectedMethodTags
    {
        get;
        set;
    }

    public bool EnabledMethods_OverrideForStore
    {
        get;
        set;
    }

    /// <summary>
    /// Methods offered for selection, each carrying its own Selected flag. This list and
    /// SelectedMethodTags are separate, and nothing in this model keeps them in step.
    /// </summary>
    public IList<MethodListModel> AvailableMethods
    {
        get;
        set;
    }

    /// <summary>
    /// MethodListLoaded and MethodListError report the outcome of filling AvailableMethods, and
    /// neither is tied to a store override.
    /// </summary>
    public bool MethodListLoaded
    {
        get;
        set;
    }

    public string MethodListError
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.RedirectionTip")]
    public string RedirectionTip
    {
        get;
        set;
    }

    public bool RedirectionTip_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.Description")]
    public string Description
    {
        get;
        set;
    }

    public bool Description_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.SendOrderLines")]
    public bool SendOrderLines
    {
        get;
        set;
    }

    public bool SendOrderLines_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.SupportMultiCurrency")]
    public bool SupportMultiCurrency
    {
        get;
        set;
    }

    public bool SupportMultiCurrency_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.AutoRefundUnusedPayments")]
    public bool AutoRefundUnusedPayments
    {
        get;
        set;
    }

    public bool AutoRefundUnusedPayments_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.AdditionalFee")]
    public decimal AdditionalFee
    {
        get;
        set;
    }

    public bool AdditionalFee_OverrideForStore
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage
    {
        get;
        set;
    }

    public bool AdditionalFeePercentage_OverrideForStore
    {
        get;
        set;
    }

    /// <summary>
    /// The lower-case name breaks the casing of the other properties, and the resource key repeats
    /// that casing, so both must change together.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.showDebugInfo")]
    public bool showDebugInfo
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.StoreUrl")]
    public string StoreUrl
    {
        get;
        set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.SerialNumber")]
    public string SerialNumber
    {
        get;
        set;
    }

    /// <summary>
    /// LicenseStatus and TrialPeriodEnd carry no display attribute. TrialPeriodEnd is a string, so
    /// any date formatting happens before it is assigned.
    /// </summary>
    public LicenseStatus LicenseStatus
    {
        get;
        set;
    }

    public string TrialPeriodEnd
    {
        get;
        set;
    }

    /// <summary>
    /// Required by ILocalizedModel. Its entries are told apart by LanguageId, and each carries that
    /// language's RedirectionTip.
    /// </summary>
    public IList<ConfigurationLocalizedModel> Locales
    {
        get;
        set;
    }

    #endregion Properties

    #region Nested class

    /// <summary>
    /// One payment method shown in the method list. Selected marks whether it is ticked when the
    /// form renders.
    /// </summary>
    public class MethodListModel
    {
        #region Ctor

        public MethodListModel()
        {
            ImageUrls = new List<string>();
        }

        #endregion Ctor

        #region Properties

        public string Tag
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Created empty, so a method with no images still renders without a null check.
        /// </summary>
        public IList<string> ImageUrls
        {
            get;
            set;
        }

        public string Limits
        {
            get;
            set;
        }

        public string Countries
        {
            get;
            set;
        }

        public bool Selected
        {
            get;
            set;
        }

        #endregion Properties
    }

    /// <summary>
    /// Per-language values for the form. Implementing ILocalizedLocaleModel lets nopCommerce's
    /// localization helpers bind each entry by its LanguageId.
    /// </summary>
    public class ConfigurationLocalizedModel : ILocalizedLocaleModel
    {
        #region Properties

        public int LanguageId
        {
            get;
            set;
        }

        /// <summary>
        /// Uses the same resource key as the top-level RedirectionTip, so both fields show the same
        /// label.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayNLPayment.RedirectionTip")]
        public string RedirectionTip
        {
            get;
            set;
        }

        #endregion Properties
    }

    #endregion Nested class
}
