using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayNLPayment.Models;

/// <summary>
/// Represents a payment method the customer can choose
/// </summary>
public record PayNLMethodModel : BaseNopModel
{
    #region Ctor

    public PayNLMethodModel()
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

    public IList<string> ImageUrls
    {
        get;
        set;
    }

    #endregion Properties
}
