/*
 * Describes the columns of the PayNLTransaction table through FluentMigrator's fluent API, and
 * nopCommerce calls MapEntity when it builds the schema for that entity. The table name is not set
 * here, because BaseNameCompatibility maps PayNLTransaction to a fixed table name. Each WithColumn
 * call is chained on the previous one, so the columns are added in the order they are written.
 */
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
                .WithColumn(nameof(PayNLTransaction.OrderGuid)).AsGuid()
                .WithColumn(nameof(PayNLTransaction.CustomerId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.ModeId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.Stamp)).AsString(50).Nullable()
                .WithColumn(nameof(PayNLTransaction.Reference)).AsString(128).Nullable()
                .WithColumn(nameof(PayNLTransaction.TguOrderId)).AsString(64).Nullable()
                .WithColumn(nameof(PayNLTransaction.PayOrderId)).AsString(64).Nullable()
                .WithColumn(nameof(PayNLTransaction.StatusUrl)).AsString(500).Nullable()
                .WithColumn(nameof(PayNLTransaction.RedirectUrl)).AsString(1000).Nullable()
                .WithColumn(nameof(PayNLTransaction.Amount)).AsInt64()
                .WithColumn(nameof(PayNLTransaction.CurrencyCode)).AsString(3).NotNullable()
                .WithColumn(nameof(PayNLTransaction.CurrencyRate)).AsDecimal(18, 8)
                .WithColumn(nameof(PayNLTransaction.OrderTotal)).AsDecimal(18, 4)
                .WithColumn(nameof(PayNLTransaction.MethodTag)).AsString(50).Nullable()
                .WithColumn(nameof(PayNLTransaction.PayStatusCode)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.StatusId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.MethodId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.PaidMethodId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.PayStatusAction)).AsString(40).Nullable()
                .WithColumn(nameof(PayNLTransaction.ProductsModeId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.CartFingerprint)).AsString(32).Nullable()
                .WithColumn(nameof(PayNLTransaction.LanguageId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.CurrencyId)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.OrderAttempts)).AsInt32()
                .WithColumn(nameof(PayNLTransaction.IsTest)).AsBoolean()
                .WithColumn(nameof(PayNLTransaction.Note)).AsString(int.MaxValue).Nullable()
                .WithColumn(nameof(PayNLTransaction.ExpiresOnUtc)).AsDateTime2().Nullable()
                .WithColumn(nameof(PayNLTransaction.CreatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(PayNLTransaction.UpdatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(PayNLTransaction.PaidOnUtc)).AsDateTime2().Nullable();
        }
    }
}
