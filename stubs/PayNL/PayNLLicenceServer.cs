// Licence-server stand-in: always refuses.
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayNL.Replacement;

public static class PayNLLicenceServer
{
    /// <summary>Answers /check and /trial (and anything else) with 403 {"message": "Licence refused: …"}.</summary>
    public static async Task<IResult> RefuseAsync(HttpContext context)
    {
        JObject? body = null;
        try { body = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()); }
        catch (JsonException) { }

        var serial = body?["serialNumber"]?.ToString().Trim() ?? "";
        var store = body?["storeUrl"]?.ToString().Trim() is { Length: > 0 } url ? url : "an unnamed store";
        var plugin = body?["systemName"]?.ToString() ?? "the plug-in";
        var reason = context.Request.Path.Value!.TrimEnd('/').EndsWith("/trial", StringComparison.OrdinalIgnoreCase)
            ? $"no trial period of {plugin} is granted to {store}"
            : serial.Length == 0
                ? $"no serial number of {plugin} was sent for {store}"
                : $"serial number {serial} of {plugin} is not valid for {store}";
        return Results.Content(new JObject { ["message"] = "Licence refused: " + reason }.ToString(Formatting.None),
            "application/json", Encoding.UTF8, 403);
    }
}
