/*
 * Gives the data layer fixed table names for the transaction and refund entities; the column map
 * is empty, so no column is renamed.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Payments.PayNLPayment.Data
{
    public class BaseNameCompatibility : INameCompatibility
    {
        public Dictionary<Type, string> TableNames => new()
        {
            { typeof(PayNLTransaction), "NfsPayNLTransaction" },
            { typeof(PayNLRefund),      "NfsPayNLRefund" }
        };

        public Dictionary<(Type, string), string> ColumnName => new();
    }
}
