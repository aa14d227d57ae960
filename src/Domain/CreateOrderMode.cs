/*
 * Two-value setting for whether the shop order is created before payment (0) or after payment (2).
 */
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

public enum CreateOrderMode
{
    BeforePayment = 0,
    AfterPayment = 2
}
