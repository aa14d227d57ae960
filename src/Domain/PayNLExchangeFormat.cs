/*
 * Numbers the four formats an exchange request may use, from 0 to 3.
 */
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

public enum PayNLExchangeFormat
{
    Get = 0,
    Form = 1,
    LegacyJson = 2,
    TguJson = 3
}
