using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayNLPayment.Models;

/// <summary>
/// Represents the page shown while a payment is being processed
/// </summary>
public record PendingModel : BaseNopModel
{
    #region Properties

    public string RefreshUrl
    {
        get;
        set;
    }

    public int RefreshSeconds
    {
        get;
        set;
    }

    public bool Finished
    {
        get;
        set;
    }

    public string BackUrl
    {
        get;
        set;
    }

    public string BackText
    {
        get;
        set;
    }

    #endregion Properties
}
