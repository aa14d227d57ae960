using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayNLPayment.Models;

/// <summary>
/// Represents the message page model (warnings and a return link)
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    #region Ctor

    public ErrorMessageModel()
    {
        Warnings = new List<string>();
    }

    #endregion Ctor

    #region Properties

    public string ReturnUrl
    {
        get;
        set;
    }

    public string ReturnText
    {
        get;
        set;
    }

    public IList<string> Warnings
    {
        get;
        set;
    }

    #endregion Properties
}
