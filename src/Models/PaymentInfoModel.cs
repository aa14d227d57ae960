/*
 * Carries the settings and texts that the checkout's PAY. payment step renders: which
 * order-creation mode applies, the methods the customer can choose with any warnings, the
 * terms-of-service requirements, and the URL that starts a payment.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayNLPayment.Models;

/// <summary>
/// Represents the payment info model of the checkout
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Both lists start empty rather than null, so the view can enumerate them even when no methods
    /// load or no warnings arise.
    /// </summary>
    public PaymentInfoModel()
    {
        Warnings = new List<string>();
        Methods = new List<PayNLMethodModel>();
    }

    #endregion Ctor

    #region Properties

    public CreateOrderMode CreateOrderMode
    {
        get;
        set;
    }

    public bool ShowPaymentMethods
    {
        get;
        set;
    }

    public bool TestMode
    {
        get;
        set;
    }

    public string RedirectionTip
    {
        get;
        set;
    }

    public IList<string> Warnings
    {
        get;
        set;
    }

    public IList<PayNLMethodModel> Methods
    {
        get;
        set;
    }

    public string StartPaymentUrl
    {
        get;
        set;
    }

    public bool TermsOfServiceRequired
    {
        get;
        set;
    }

    public bool TermsOfServicePopup
    {
        get;
        set;
    }

    public string TermsOfServiceUrl
    {
        get;
        set;
    }

    public string TermsOfServicePopupUrl
    {
        get;
        set;
    }

    public bool ExternalCheckoutPlugin
    {
        get;
        set;
    }

    #endregion Properties
}
