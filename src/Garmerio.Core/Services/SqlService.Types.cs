/*
 * Maps registered classes to SQL Server tables and converts values in both directions. SetTypes,
 * SetSystemTypes and SetReportTypes fill the three type lists. SqlTypes groups each list by root
 * type, so a class hierarchy shares one table whose columns are the union of its classes'
 * properties, which GetSqlProperties finds and caches per class. GetSqlType decides which property
 * types become columns. GetSqlValue and GetSqlStringValue turn values into parameters and
 * literals, and GetTypeValue turns values read back into property types. GetSetting and
 * GenerateDefaultSettings read and seed the single stored instance of each settings class.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        private readonly ISettingsService settings;
        private readonly ICacheService cacheService;
        /// <summary>
        /// Cache of each class's column properties, filled on first request by GetSqlProperties;
        /// the concurrent dictionary lets several threads ask for them at once.
        /// </summary>
        private readonly ConcurrentDictionary<Type, List<SqlProperty>> sqlProperties = new ConcurrentDictionary<Type, List<SqlProperty>>();

        // published entity id => its URL, for the /route/<type>/<id> links in published text
        public Dictionary<Guid, string> UrlMap { get; set; } = new Dictionary<Guid, string>();

        // a save is running
        private readonly SemaphoreSlim saving = new SemaphoreSlim(1, 1);

        public SqlService(ISettingsService settings, ICacheService cacheService)
        {
            this.settings = settings;
            this.cacheService = cacheService;
            // The built-in system types are registered at construction, so SystemTypes holds them
            // even if the host never calls SetSystemTypes.
            SetSystemTypes(Type.EmptyTypes);
        }

        public IEnumerable<DataType> Types { get; set; } = new List<DataType>();
        public IEnumerable<DataType> SystemTypes { get; set; } = new List<DataType>();
        public IEnumerable<DataType> ReportTypes { get; set; } = new List<DataType>();

        // the entity classes: each is stored in the table of its root, its top-most ancestor below DataEntity
        public void SetTypes(Type[] types)
        {
            // Each call replaces the list. For example, C deriving from B deriving from DataEntity
            // has root B, and B is its own root, so both live in B's table.
            Types = types.Select(t => new DataType { Type = t, RootType = GetRootType(t) }).ToList();
        }

        // the library's system tables and the host's own [SystemObject] classes
        public void SetSystemTypes(Type[] types)
        {
            Type[] systemTypes = new[] { typeof(ContentStatus), typeof(EntityType), typeof(Relationship), typeof(ActivityLog), typeof(AccessToken), typeof(ReportTime) };
            // Each call replaces the host's list but always keeps the built-ins, and Distinct
            // stops a built-in passed again from appearing twice. Each system class is its own
            // root and gets its own table.
            SystemTypes = systemTypes.Concat(types).Distinct().Select(t => new DataType { Type = t, RootType = t }).ToList();
        }

        public void SetReportTypes(Type[] types)
        {
            ReportTypes = types.Select(t => new DataType { Type = t, RootType = t }).ToList();
        }

        private static Type GetRootType(Type type)
        {
            // The climb stops at the class directly below DataEntity; a class outside DataEntity
            // climbs to the class directly below object.
            while (type.BaseType != null && type.BaseType != typeof(DataEntity) && type.BaseType != typeof(object))
            {
                type = type.BaseType;
            }
            return type;
        }

        // one table a root type, its columns the union of its registered classes' properties
        public IEnumerable<SqlType> SqlTypes(SqlTypeMode mode = SqlTypeMode.Data)
        {
            var types = mode == SqlTypeMode.Data ? Types : mode == SqlTypeMode.System ? SystemTypes : ReportTypes;
            // The root need not be registered itself; the table is named after it anyway. Ordering
            // puts the root class first, and properties are deduplicated by name keeping the
            // first, so a property inherited by several classes becomes one column. Columns start
            // with no existing column paired; SetExistingColumns fills those in.
            return types.GroupBy(t => t.RootType).Select(g => new SqlType
            {
                Type = g.Key,
                RootTableName = g.Key.Name,
                TableName = GetTableName(g.Key, mode),
                CreateTableName = GetTableName(g.Key, mode),
                Columns = g.OrderBy(t => t.Type != g.Key).SelectMany(t => GetSqlProperties(t.Type).Result).GroupBy(p => p.Property.Name).Select(p => new Tuple<SqlColumn, SqlProperty>(null, p.First())).ToList()
            }).ToList();
        }

        /// <summary>
        /// Built-in system classes use their fixed table names from settings. Other system classes
        /// take the system prefix, data classes the data prefix and report classes the report
        /// prefix.
        /// </summary>
        private string GetTableName(Type type, SqlTypeMode mode)
        {
            if (mode == SqlTypeMode.Data)
                return settings.TablePrefix + type.Name;
            if (mode == SqlTypeMode.Report)
                return settings.ReportTablePrefix + type.Name;
            return type == typeof(ContentStatus) ? settings.StatusTable
                : type == typeof(EntityType) ? settings.EntityLookupTable
                : type == typeof(Relationship) ? settings.RelationshipTable
                : type == typeof(ActivityLog) ? settings.ActivityLogTable
                : type == typeof(AccessToken) ? settings.TokenTable
                : type == typeof(ReportTime) ? settings.ReportTable
                : settings.SystemTablePrefix + type.Name;
        }

        /// <summary>
        /// Rebuilds the SqlTypes list on each call and matches a class or any subclass of a table's
        /// root, so every class of a hierarchy maps to the root's table. Returns null for an
        /// unregistered class.
        /// </summary>
        public async Task<string> GetSqlTableFromType(Type type, SqlTypeMode mode = SqlTypeMode.Data)
        {
            return await Task.FromResult(SqlTypes(mode).FirstOrDefault(t => type == t.Type || type.IsSubclassOf(t.Type))?.TableName);
        }

        // the column type of a property type; null when the property is not a column
        private static string GetSqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // An array becomes delimited text when its element type maps to a column; int[] gives
            // nvarchar(max), while byte[] gives null because byte has no mapping.
            if (type.IsArray)
                return GetSqlType(type.GetElementType()) != null ? "nvarchar(max)" : null;
            // Enums share int storage and are written as their numeric values.
            if (type.IsEnum || type == typeof(int))
                return "int";
            if (type == typeof(Guid))
                return "uniqueidentifier";
            if (type == typeof(string))
                return "nvarchar(max)";
            if (type == typeof(long))
                return "bigint";
            if (type == typeof(bool))
                return "bit";
            if (type == typeof(DateTime))
                return "datetime2";
            if (type == typeof(double))
                return "float";
            if (type == typeof(decimal))
                return "decimal(28, 8)";
            // Unlisted types such as float (Single), short, byte and any class are not columns.
            return null;
        }

        public async Task<string> GetSqlDefault(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // The string check comes before the numeric fallback, so strings default to N''. Other
            // mapped scalars such as int, enum, bool, long, double and decimal default to 0, and
            // arrays or unmapped types have none.
            string sqlDefault = type == typeof(Guid) ? "newid()"
                : type == typeof(DateTime) ? "getutcdate()"
                : type == typeof(string) ? "N''"
                : GetSqlType(type) != null && !type.IsArray ? "0"
                : null;
            return await Task.FromResult(sqlDefault);
        }

        private static bool IsSearchableItems(PropertyInfo property)
        {
            // Both conditions are needed: a [Searchable] EntityList is not stored, and an unmarked
            // PropertyList is not stored either.
            return property.PropertyType.IsGenericType && property.GetCustomAttribute<Searchable>() != null &&
                (property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyItem<>) || property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>));
        }

        // the properties stored as columns, the base class's first: not the status and relationship members of DataEntity, the entity lists and items, file data, parent URL and [SelectField]s
        public async Task<IEnumerable<SqlProperty>> GetSqlProperties(Type type)
        {
            // Results are cached per class. Only public read-write instance properties without
            // indexers qualify, and [SelectField] is looked up with inheritance. Ordering by Depth
            // puts DataEntity's Id, Version and dates before the subclasses' own properties.
            // Required comes only from [PrimaryKey].
            var properties = sqlProperties.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Where(p => p.DeclaringType != typeof(DataEntity) || new[] { nameof(DataEntity.Id), nameof(DataEntity.Version), nameof(DataEntity.DateCreated), nameof(DataEntity.LastUpdated) }.Contains(p.Name))
                .Where(p => !(p.DeclaringType == typeof(Media) && p.Name == nameof(Media.FileData)) && !(p.DeclaringType == typeof(Content) && p.Name == nameof(Content.ParentUrl)))
                .Where(p => p.GetCustomAttribute<SelectField>(true) == null && (IsSearchableItems(p) || GetSqlType(p.PropertyType) != null))
                .OrderBy(p => Depth(p.DeclaringType))
                .Select(p => new SqlProperty(this)
                {
                    Property = p,
                    IsArray = p.PropertyType.IsArray,
                    SqlType = IsSearchableItems(p) ? "nvarchar(max)" : GetSqlType(p.PropertyType),
                    SqlDefault = GetSqlDefault(p.PropertyType).Result,
                    Required = p.GetCustomAttribute<PrimaryKey>(true) != null
                }).ToList());
            return await Task.FromResult(properties);
        }

        /// <summary>
        /// Counts base classes: object is 0, DataEntity 1 and a direct subclass of DataEntity 2.
        /// </summary>
        private static int Depth(Type type)
        {
            return type.BaseType == null ? 0 : Depth(type.BaseType) + 1;
        }

        /// <summary>
        /// Generic type definitions are compared exactly, so each of the three list types has to be
        /// named even though two derive from EntityList.
        /// </summary>
        public async Task<List<PropertyInfo>> GetListContentProperties(Type type)
        {
            return await Task.FromResult(type.GetProperties().Where(p => p.PropertyType.IsGenericType && new[] { typeof(EntityList<>), typeof(PropertyList<>), typeof(PointerList<>) }.Contains(p.PropertyType.GetGenericTypeDefinition())).ToList());
        }

        public async Task<List<PropertyInfo>> GetSingleContentProperties(Type type)
        {
            return await Task.FromResult(type.GetProperties().Where(p => p.PropertyType.IsGenericType && new[] { typeof(EntityItem<>), typeof(PropertyItem<>), typeof(PointerItem<>) }.Contains(p.PropertyType.GetGenericTypeDefinition())).ToList());
        }

        // the text of a [Searchable] property item or list: its items' text columns
        private string GetPropertyStringData(object entity, string propertyName)
        {
            object value = entity.GetType().GetProperty(propertyName).GetValue(entity);
            if (value == null)
                return null;
            // A list is read through DataItems, which never triggers a load. An item is read
            // through Entity, which can load the child from its parent if none is set yet.
            var items = value.GetType().GetGenericTypeDefinition() == typeof(PropertyList<>)
                ? (IEnumerable<DataEntity>)value.GetType().GetProperty("DataItems").GetValue(value)
                : new[] { (DataEntity)value.GetType().GetProperty("Entity").GetValue(value) };
            // Only the string columns of each item are joined, with strings that HasValue rejects
            // left out. For example, an item with Intro "Hello" and Body "World" gives "Hello
            // World".
            return string.Join(" ", items.Where(i => i != null).SelectMany(i => GetSqlProperties(i.GetType()).Result.Where(p => p.Property.PropertyType == typeof(string)).Select(p => (string)p.Property.GetValue(i))).Where(s => s.HasValue()));
        }

        // a value read from the database as the property's type
        public async Task<object> GetTypeValue(object value, Type propertyType)
        {
            Type type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (value == null || value == DBNull.Value)
                return null;
            // A value already of the target type is returned unchanged.
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsArray)
            {
                // Empty parts are removed, so with a delimiter of | the text "1||3" read as int[]
                // gives {1, 3}, each part converted by a recursive call.
                string[] parts = value.ToString().Split(settings.DataArrayDelimiter, StringSplitOptions.RemoveEmptyEntries);
                Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++)
                    array.SetValue(await GetTypeValue(parts[i], type.GetElementType()), i);
                return array;
            }
            // Text is parsed as an enum name; a number read from an int column maps to the member
            // with that value.
            if (type.IsEnum)
                return value is string name ? Enum.Parse(type, name) : Enum.ToObject(type, Convert.ToInt64(value));
            if (type == typeof(Guid))
                return Guid.Parse(value.ToString());
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Types with no column mapping come back as null instead of being converted.
            if (GetSqlType(type) == null)
                return null;
            // Culture-invariant conversion, e.g. a long 5 into an int property, or "1.5" into a
            // double.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        // a value as a parameter: enums as numbers, arrays joined by the array delimiter
        public async Task<object> GetSqlValue(object value)
        {
            // Null becomes DBNull, so the parameter sends SQL NULL.
            if (value == null)
                return DBNull.Value;
            if (value is Enum)
                return Convert.ToInt32(value);
            // byte[] passes through as binary. Other arrays are joined with enum elements as
            // numbers, so {Red, Blue} with values 0 and 2 and a delimiter of | gives "0|2".
            if (value is Array array && !(value is byte[]))
                return string.Join(settings.DataArrayDelimiter, array.Cast<object>().Select(v => Convert.ToString(v is Enum ? Convert.ToInt32(v) : v, CultureInfo.InvariantCulture)));
            return await Task.FromResult(value);
        }

        // a value as a T-SQL literal
        public async Task<string> GetSqlStringValue(object value, bool quotes = true)
        {
            // Values go through GetSqlValue first, so enums arrive here as numbers and are written
            // unquoted.
            value = await GetSqlValue(value);
            string text;
            switch (value)
            {
                case DBNull _:
                    return "null";
                case bool b:
                    return b ? "1" : "0";
                // Numbers are written bare, in invariant culture, so 1.5 never becomes 1,5.
                case int or long or short or byte or double or float or decimal:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case DateTime date:
                    // Seven fractional digits match the precision of datetime2, so no precision is
                    // lost in the literal.
                    text = date.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    break;
                default:
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    break;
            }
            // Strings get the N prefix and other values, such as a Guid, plain quotes. Single
            // quotes are doubled, so it's becomes N'it''s'. With quotes off, the text is still
            // escaped but not wrapped.
            return quotes ? (value is string ? "N'" : "'") + text.Replace("'", "''") + "'" : text.Replace("'", "''");
        }

        public async Task<T> MakeInstance<T>(ICRUDService service) where T : DataEntity
        {
            // Requires a public parameterless constructor; the new instance is then passed to
            // InitializeEntityObjects with the given service.
            T entity = (T)Activator.CreateInstance(typeof(T));
            await InitializeEntityObjects(entity, service, false);
            return entity;
        }

        // the one instance of a settings class, cached until ClearSettingCache
        public async Task<T> GetSetting<T>() where T : DataEntity, new()
        {
            // The key uses the class's short name only.
            string key = "_setting-" + typeof(T).Name;
            T setting = cacheService.Get<T>(key);
            if (setting == null)
            {
                // The first entity found becomes the setting. When none exists, nothing is cached,
                // so each call queries again until one is saved.
                setting = (await GetAllEntities<T>(new EntityService(cacheService, this))).Content.FirstOrDefault();
                if (setting != null)
                    cacheService.Set(key, setting);
            }
            return setting;
        }

        // saves a default instance of each registered settings class that has none
        public async Task GenerateDefaultSettings(IEntityService entity)
        {
            // Only registered data classes deriving from Setting; Setting itself is excluded by
            // IsSubclassOf.
            foreach (Type type in Types.Select(t => t.Type).Where(t => t.IsSubclassOf(typeof(Setting))))
            {
                int count = 0;
                // Counts non-deleted entities of the class through its EntityType row, so it
                // relies on the rows CreateObjects writes. Without such a row the count is 0.
                using (var reader = new DataReader($@"
                    SELECT COUNT(*) [Count]
                    FROM [dbo].[{settings.StatusTable}] s
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    WHERE s.[Deleted] = 0 AND et.[EntityClass] = {await GetSqlStringValue(type.Name)}
                    ", settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                    if (reader.Read())
                        count = reader.GetValue<int>("Count");
                }
                // A class whose only setting is deleted counts as having none and gets a fresh
                // default.
                if (count == 0)
                {
                    var setting = (DataEntity)Activator.CreateInstance(type);
                    await InitializeEntityObjects(setting, entity, false);
                    await entity.Save(setting);
                }
            }
        }
    }
}
