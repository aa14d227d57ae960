/*
 * Normalises a PayNL status callback into one PayNLExchange, whatever form it arrived in. Query
 * parameters fill a case-insensitive field map, form values overwrite them, and the body is then
 * read as JSON. An envelope with an "object" member fills the exchange directly, while any other
 * JSON object is merged into the map. Values that are still unset come from the map, the refund
 * and chargeback flags are derived from the action, and the signature headers are read last,
 * outside the guarded block, so they are set even if parsing stopped partway.
 */
using System.Globalization;
using System.Text;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// Parses the PayNL status/exchange request for any delivery form - GET query string, POST form, and the TGU JSON body
/// <c>{"event":"…","type":"exchange","object":{…}}</c>. Case-insensitive field access and signature headers.
/// </summary>
public static class PayNLExchangeParser
{
    /// <summary>
    /// Returns text only for scalar tokens; objects, arrays, JSON null and values that are blank
    /// after trimming give null, and numbers are formatted invariantly, so 2406 becomes "2406".
    /// </summary>
    private static string? Str(JToken? token)
    {
        try
        {
            if (token is null || token.Type is JTokenType.Null or JTokenType.Undefined)
                return null;

            if (token is not JValue value)
                return null;

            var text = Convert.ToString(value.Value, CultureInfo.InvariantCulture)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    private static JToken? Prop(JToken? token, string name)
        => token is JObject o
            ? o[name]
            : null;

    /// <summary>
    /// Gives null for anything that is not a plain integer, so "12.5" or a nested object yields
    /// null.
    /// </summary>
    private static long? LongVal(JToken? token)
        => long.TryParse(Str(token), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;

    public static PayNLExchange Parse(
        IEnumerable<KeyValuePair<string, string>> query,
        IEnumerable<KeyValuePair<string, string>>? form,
        byte[] rawBody,
        Func<string, string?> header)
    {
        // Format starts as Get and is upgraded when form data or a recognised JSON shape is found.
        var exchange = new PayNLExchange
        {
            RawBody = rawBody ?? [],
            Format = PayNLExchangeFormat.Get
        };

        // Case-insensitive keys let "OrderId" and "orderid" hit the same entry, and later sources
        // overwrite earlier ones.
        var fields = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Blank header values and exceptions from the caller's lookup both become null.
        string? Header(string name)
        {
            try
            {
                var value = header?.Invoke(name);
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch
            {
                return null;
            }
        }

        string? Field(string name)
        {
            // Blank values count as absent, so the ??= fallbacks below keep looking.
            return fields.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
        }

        try
        {
            foreach (var kv in query ?? Enumerable.Empty<KeyValuePair<string, string>>())
                if (!string.IsNullOrEmpty(kv.Key))
                    fields[kv.Key] = kv.Value;

            if (form != null)
            {
                // A non-null form switches the format even when it has no entries.
                exchange.Format = PayNLExchangeFormat.Form;
                foreach (var kv in form)
                    if (!string.IsNullOrEmpty(kv.Key))
                        fields[kv.Key] = kv.Value;
            }

            string body;
            // A leading byte order mark is stripped so the brace check below sees the JSON's first
            // character.
            try { body = Encoding.UTF8.GetString(exchange.RawBody).Trim().TrimStart('\uFEFF'); }
            catch { body = ""; }

            // JSON: TGU form {"event":"…","type":"exchange","object":{…}}:
            // event/type = envelope, fields = the object.
            if (body.StartsWith("{", StringComparison.Ordinal))
            {
                JObject? root = null;
                // Malformed JSON leaves root null, so neither branch runs and only query and form
                // fields are used.
                try { root = JObject.Parse(body); }
                catch
                {
                }

                if (Prop(root, "object") is JObject payload)
                {
                    exchange.Format = PayNLExchangeFormat.TguJson;
                    exchange.Event = Str(root!["event"]);
                    exchange.Type = Str(root["type"]);
                    // The order id comes from the payload first, then from the envelope.
                    exchange.TguOrderId = Str(payload["orderId"]) ?? Str(root["orderId"]);
                    exchange.PayOrderId = Str(payload["id"]);
                    exchange.Reference = Str(payload["reference"]);
                    exchange.Extra1 = Str(Prop(payload["custom"], "extra1"));
                    exchange.StatusCode = (int?)LongVal(Prop(payload["status"], "code"));
                    exchange.Action = Str(Prop(payload["status"], "action"));
                    exchange.AmountMinor = LongVal(Prop(payload["amount"], "value"));
                }
                else if (root != null)
                {
                    // Flattened legacy JSON {"orderId":"…","amount":2406,"signature":"…"}.
                    exchange.Format = PayNLExchangeFormat.LegacyJson;
                    foreach (var prop in root.Properties())
                    {
                        // Nested objects and arrays are stored as their JSON text rather than
                        // dropped.
                        fields[prop.Name] = prop.Value.Type is JTokenType.Null
                            ? null
                            : prop.Value is JValue
                                ? Str(prop.Value)
                                : prop.Value.ToString();
                    }
                }
            }

            // Fall back to the raw fields for whatever was not set from JSON.
            exchange.Action ??= Field("action");
            exchange.PayOrderId ??= Field("id");
            exchange.Extra1 ??= Field("extra1");
            exchange.EvCode = Field("ev_code");
            // A field orderId is accepted only when it parses as a GUID.
            if (exchange.TguOrderId is null && Guid.TryParse(Field("orderId"), out _))
                exchange.TguOrderId = Field("orderId");
            // Only used when the JSON supplied no amount; the field is parsed as a decimal amount
            // and handed to PayNLMoney.ToMinor.
            if (exchange.AmountMinor is null && decimal.TryParse(Field("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                exchange.AmountMinor = PayNLMoney.ToMinor(amount);
        }
        catch
        {
            // Better to keep what was parsed so far than to throw into the exchange caller.
        }

        var actionLower = (exchange.Action ?? "").Trim().ToLowerInvariant();
        // Any action beginning with "refund" or "chargeback", in any case, sets the matching flag,
        // and an absent action leaves both false.
        exchange.IsRefund = actionLower.StartsWith("refund", StringComparison.Ordinal);
        exchange.IsChargeback = actionLower.StartsWith("chargeback", StringComparison.Ordinal);

        // Signed is true only when the presence header is exactly "1" after trimming.
        exchange.Signed = string.Equals(Header("X-PayNL-Signature-Present"), "1", StringComparison.OrdinalIgnoreCase);
        // A missing or blank algorithm header falls back to the SHA-256 default.
        exchange.SignatureAlgorithm = Header("X-PayNL-Signature-Alg") ?? PayNLDefaults.SignatureAlgorithmSha256;
        exchange.SignatureKeyId = Header("X-PayNL-Signature-KeyId");
        exchange.Signature = Header("X-PayNL-Signature");

        return exchange;
    }
}
