namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// System name and folder of the plugin (agree with plugin.json)
/// </summary>
public static class PluginLog
{
    public const string SystemName = "Payments.PayNLPayment";

    public const string Folder = "~/Plugins/Payments.PayNLPayment";
}
