/*
 * Creates the tables for the PayNLTransaction and PayNLRefund entities; as an auto-reversing
 * migration, rolling it back drops both tables again.
 */
using FluentMigrator;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Data.Extensions;

namespace MelveVo.Plugin.Payments.PayNLPayment.Data
{
    [Migration(2026010100000, "PayNL schema")]
    public class SchemaMigration : AutoReversingMigration
    {
        public override void Up()
        {
            Create.TableFor<PayNLTransaction>();
            Create.TableFor<PayNLRefund>();
        }
    }
}
