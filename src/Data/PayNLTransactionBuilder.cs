using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Data
{
    public class PayNLTransactionBuilder : NopEntityBuilder<PayNLTransaction>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            table
                .WithColumn(nameof(PayNLTransaction.OrderId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.Token)).AsGuid()
                .WithColumn(nameof(PayNLTransaction.CustomerId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.ServiceId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.TransactionId)).AsString(50).NotNullable()
                .WithColumn(nameof(PayNLTransaction.TransactionReference)).AsString(128).Nullable()
                .WithColumn(nameof(PayNLTransaction.PaymentUrl)).AsString(64).Nullable()
                .WithColumn(nameof(PayNLTransaction.StatsUrl)).AsString(64).Nullable()
                .WithColumn(nameof(PayNLTransaction.ExchangeUrl)).AsString(500).Nullable()
                .WithColumn(nameof(PayNLTransaction.ReturnUrl)).AsString(1000).Nullable()
                .WithColumn(nameof(PayNLTransaction.AmountMinor)).AsInt64()
                .WithColumn(nameof(PayNLTransaction.Currency)).AsString(3).NotNullable()
                .WithColumn(nameof(PayNLTransaction.ConversionRate)).AsDecimal(18, 8)
                .WithColumn(nameof(PayNLTransaction.ConvertedTotal)).AsDecimal(18, 4)
                .WithColumn(nameof(PayNLTransaction.ConvertedCurrency)).AsString(20).Nullable()
                .WithColumn(nameof(PayNLTransaction.StatusCode)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.Action)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.Phase)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.IntegrationType)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.ExchangeProcess)).AsString(40).Nullable()
                .WithColumn(nameof(PayNLTransaction.ExchangeCount)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.FirstExchangeTime)).AsString(32).Nullable()
                .WithColumn(nameof(PayNLTransaction.LastExchangeTime)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.ExchangeVerified)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.ExchangeProcessed)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.IsTestMode)).AsBoolean()
                .WithColumn(nameof(PayNLTransaction.TransactionData)).AsString(1000).Nullable();
        }
    }
}
