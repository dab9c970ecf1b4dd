/*
 * Describes how a model type maps to a database table: the target and existing table names, an
 * optional lookup id, and paired column and property metadata. SqlColumns and SqlProperties read
 * the pairs and drop the null side of each. NoChanges reports whether the existing table already
 * matches every property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmerio.Core.Models;
using Halide;
using System.Data.SqlClient;
using System.Data;
using Garmerio.Core.Models.Attributes;
using System.Data.Common;

namespace Garmerio.Core.Services
{
    [Serializable]
    public class SqlType
    {
        public Type Type { get; set; }
        public string RootTableName { get; set; }
        public string TableName { get; set; }
        public string ExistingTableName { get; set; }
        public string CreateTableName { get; set; }
        public Guid? ExistingLookupValueId { get; set; }
        public List<Tuple<SqlColumn, SqlProperty>> Columns { get; set; }
        public bool TableExists { get { return ExistingTableName != null; } }
        public bool LookupValueExists { get { return ExistingLookupValueId != null; } }
        public IEnumerable<SqlColumn> SqlColumns
        {
            get
            {
                return Columns.Select(c => c.Item1).Where(c => c != null);
            }
        }
        public IEnumerable<SqlProperty> SqlProperties
        {
            get
            {
                return Columns.Select(c => c.Item2).Where(c => c != null);
            }
        }
        public bool NoChanges
        {
            get
            {
                // True only if the table exists under the same name, ignoring case, and each
                // property has a non-deleted column with the same name, data type, nullability
                // (nullable exactly when not Required), primary-key flag and presence of a
                // default. Extra columns do not make it false, and with no properties it is true
                // whenever the names match.
                return TableExists && TableName.ToLower() == ExistingTableName.ToLower() && SqlProperties.All(p => SqlColumns.Any(c => !c.Deleted && c.Name.ToLower() == p.Property.Name.ToLower() && c.DataType == p.SqlType && c.Nullable == !p.Required && c.PrimaryKey == p.HasAttribute(typeof(PrimaryKey)) && c.Default == (p.DefaultValue != null)));
            }
        }
    }
}
