/*
 * Turns a checkout method tag into the PayNL method input and its tag, or returns (null, "") when
 * the tag, settings or customer data don't allow it. The tag must pass the format and enabled
 * checks. It must then match one of the checkout options filtered for the order, and some methods
 * need extra input.
 */
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        public async Task<(PayNLPaymentMethodInput, string)> ResolveInputAsync(
    string tag, PayNLPaymentSettings settings,
    long amountMinor, string currencyCode,
    string billingCountry, bool afterPayment, string email)
        {
            // Null becomes empty and whitespace is dropped, so the exact Tag match below can
            // succeed.
            tag = (tag ?? "").Trim();
            if (!PayNLTextHelper.IsMethodTag(tag) || !IsMethodEnabled(settings, tag))
                return (null, "");

            var config = await GetServiceConfigAsync(settings);
            // Options are first filtered by amount, currency, country and after-payment, so an
            // enabled tag can still find no option.
            var option = GetCheckoutOptions(config, settings, amountMinor, currencyCode, billingCountry, afterPayment)
                .FirstOrDefault(o => o.Tag == tag);
            var methodId = GetMethodId(option);
            // A non-positive id means no usable method.
            if (methodId <= 0) return (null, "");

            var input = new PayNLPaymentMethodInput { Id = methodId };
            if (PayNLDefaults.KlarnaMethodIds.Contains(methodId))
            {
                // Klarna ids need a billing country from the allowed set.
                if (string.IsNullOrEmpty(billingCountry) || !PayNLDefaults.KlarnaCountries.Contains(billingCountry))
                    return (null, "");
                input.Input = new JObject { ["account_country"] = billingCountry };
            }
            else if (methodId == PayNLDefaults.Przelewy24MethodId)
            {
                // Przelewy24 cannot proceed without the customer email.
                if (string.IsNullOrEmpty(email)) return (null, "");
                input.Input = new JObject { ["email"] = email };
            }
            // Other methods send only the id, with no Input.
            return (input, option.Tag);
        }
    }
}
