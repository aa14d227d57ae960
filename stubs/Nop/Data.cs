// Part of the nopCommerce stand-in: repository (linq2db over SQLite), name mapping, entity builder, table creation and migrations.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public interface IRepository<T> where T : BaseEntity
    {
        IQueryable<T> Table { get; }
        Task<T> GetByIdAsync(int? id);
        Task InsertAsync(T entity);
        Task UpdateAsync(T entity);
        Task DeleteAsync(T entity);
        Task<IList<T>> GetAllAsync(Func<IQueryable<T>, IQueryable<T>> func);
    }

    /// <summary>Where the stand-in keeps its data: one SQLite file, mapped by reflection over the entity types.</summary>
    public class NopDataSettings
    {
        private readonly Lazy<MappingSchema> _mappingSchema;

        public NopDataSettings(string connectionString)
        {
            ConnectionString = connectionString;
            _mappingSchema = new Lazy<MappingSchema>(BuildMappingSchema);
        }

        public string ConnectionString { get; }

        public DataOptions Options => new DataOptions().UseSQLite(ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(_mappingSchema.Value);

        private static MappingSchema BuildMappingSchema()
        {
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            foreach (var type in NameCompatibilityManager.LoadedTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t)))
            {
                builder.HasAttribute(type, new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true });
                foreach (var property in NameCompatibilityManager.GetColumns(type))
                {
                    builder.HasAttribute(property, new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name)) { CanBeNull = NameCompatibilityManager.IsNullable(property) });
                    if (property.Name == nameof(BaseEntity.Id))
                    {
                        builder.HasAttribute(property, new PrimaryKeyAttribute());
                        builder.HasAttribute(property, new IdentityAttribute());
                    }
                }
            }
            builder.Build();
            return schema;
        }
    }

    /// <summary>The data connection of one scope (request).</summary>
    public class NopDataConnection : DataConnection
    {
        public NopDataConnection(NopDataSettings settings) : base(settings.Options) { }
    }

    public class EntityRepository<T> : IRepository<T> where T : BaseEntity
    {
        private readonly NopDataConnection _dataConnection;

        public EntityRepository(NopDataConnection dataConnection)
        {
            _dataConnection = dataConnection;
        }

        public IQueryable<T> Table => _dataConnection.GetTable<T>();

        public async Task<T> GetByIdAsync(int? id)
            => id == null ? null : await AsyncExtensions.FirstOrDefaultAsync(Table, entity => entity.Id == id.Value);

        /// <summary>
        /// Insert, update and delete here publish no entity events, whereas nopCommerce's
        /// repository publishes them by default.
        /// </summary>
        public async Task InsertAsync(T entity)
            => entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);

        public Task UpdateAsync(T entity) => _dataConnection.UpdateAsync(entity);

        /// <summary>
        /// This always deletes the row, whereas nopCommerce's repository marks soft-deletable
        /// entities as deleted instead of removing them.
        /// </summary>
        public Task DeleteAsync(T entity) => _dataConnection.DeleteAsync(entity);

        public async Task<IList<T>> GetAllAsync(Func<IQueryable<T>, IQueryable<T>> func)
            => await AsyncExtensions.ToListAsync(func == null ? Table : func(Table));
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>Table and column names and columns of an entity, through the INameCompatibility types of the loaded assemblies.</summary>
    public static class NameCompatibilityManager
    {
        private static readonly Type[] _simpleTypes = [typeof(int), typeof(long), typeof(decimal), typeof(bool), typeof(string), typeof(Guid), typeof(DateTime)];

        private static readonly Lazy<INameCompatibility[]> _compatibilities = new(() => LoadedTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(INameCompatibility).IsAssignableFrom(t))
            .Select(t => (INameCompatibility)Activator.CreateInstance(t)).ToArray());

        public static IEnumerable<Type> LoadedTypes() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        });

        public static string GetTableName(Type type)
            => _compatibilities.Value.Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(n => n != null) ?? type.Name;

        public static string GetColumnName(Type type, string propertyName)
            => _compatibilities.Value.Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(n => n != null) ?? propertyName;

        /// <summary>Public read/write properties of simple types (enum wrappers are not columns).</summary>
        public static IEnumerable<PropertyInfo> GetColumns(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && _simpleTypes.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
            .OrderBy(p => p.Name == nameof(BaseEntity.Id) ? 0 : 1);

        public static bool IsNullable(PropertyInfo property) => property.PropertyType == typeof(string) || Nullable.GetUnderlyingType(property.PropertyType) != null;
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        public static CreateTableExpressionBuilder TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var builderType = type.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
            // When an entity builder exists, only Id and the columns the builder maps are created,
            // whereas nopCommerce also adds columns for the entity's remaining mappable
            // properties.
            if (builderType != null)
            {
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);
                return table;
            }

            foreach (var property in NameCompatibilityManager.GetColumns(type).Where(p => p.Name != nameof(BaseEntity.Id)))
            {
                var column = table.WithColumn(NameCompatibilityManager.GetColumnName(type, property.Name));
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var typed = propertyType == typeof(int) ? column.AsInt32()
                    : propertyType == typeof(long) ? column.AsInt64()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(Guid) ? column.AsGuid()
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : column.AsString(int.MaxValue);
                if (NameCompatibilityManager.IsNullable(property))
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
            return table;
        }
    }
}

namespace Nop.Data.Migrations
{
    public interface IMigrationManager
    {
        /// <summary>Runs the FluentMigrator migrations of the assembly that are not applied yet.</summary>
        void ApplyUpMigrations(Assembly assembly);

        /// <summary>Rolls back the applied FluentMigrator migrations of the assembly.</summary>
        void ApplyDownMigrations(Assembly assembly);
    }

    public class MigrationManager(NopDataSettings dataSettings) : IMigrationManager
    {
        public void ApplyUpMigrations(Assembly assembly) => Migrate(assembly, runner => runner.MigrateUp());

        public void ApplyDownMigrations(Assembly assembly) => Migrate(assembly, runner => runner.MigrateDown(0));

        /// <summary>
        /// This builds a new runner on each call and runs the assembly's FluentMigrator migrations
        /// by version number, whereas nopCommerce also filters them by its NopMigration attribute
        /// and migration process type.
        /// </summary>
        private void Migrate(Assembly assembly, Action<IMigrationRunner> migrate)
        {
            using var provider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(dataSettings.ConnectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
            migrate(provider.GetRequiredService<IMigrationRunner>());
        }
    }

    /// <summary>The stand-in host's own tables.</summary>
    [Migration(1, "Nop stand-in schema")]
    public class HostSchemaMigration : AutoReversingMigration
    {
        public override void Up()
        {
            Create.TableFor<Nop.Core.Domain.Configuration.Setting>();
            Create.TableFor<Nop.Core.Domain.Localization.Language>();
            Create.TableFor<Nop.Core.Domain.Localization.LocaleStringResource>();
            Create.TableFor<Nop.Core.Domain.Localization.LocalizedProperty>();
            Create.TableFor<Nop.Core.Domain.Common.GenericAttribute>();
            Create.TableFor<Nop.Core.Domain.Common.Address>();
            Create.TableFor<Nop.Core.Domain.Stores.Store>();
            Create.TableFor<Nop.Core.Domain.Customers.Customer>();
            Create.TableFor<Nop.Core.Domain.Customers.RewardPointsHistory>();
            Create.TableFor<Nop.Core.Domain.Directory.Country>();
            Create.TableFor<Nop.Core.Domain.Directory.StateProvince>();
            Create.TableFor<Nop.Core.Domain.Directory.Currency>();
            Create.TableFor<Nop.Core.Domain.Catalog.Product>();
            Create.TableFor<Nop.Core.Domain.Orders.ShoppingCartItem>();
            Create.TableFor<Nop.Core.Domain.Orders.Order>();
            Create.TableFor<Nop.Core.Domain.Orders.OrderItem>();
            Create.TableFor<Nop.Core.Domain.Orders.OrderNote>();
            Create.TableFor<Nop.Core.Domain.Orders.GiftCardUsageHistory>();
            Create.TableFor<Nop.Core.Domain.ScheduleTasks.ScheduleTask>();
        }
    }
}
