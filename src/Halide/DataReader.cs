/*
 * Opens a connection through a provider factory, runs one parameterised command and keeps its
 * reader open, so callers can step through rows with Read and fetch columns as text or as
 * converted values. ExecuteAsync must run first: before it, Read returns false and the column
 * getters have no reader to use. Dispose closes both the reader and the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;

namespace Halide
{
    // runs a T-SQL batch on the ADO.NET provider registered as System.Data.SqlClient (SqlClient itself when none is) and reads its first result set
    public class DataReader : IDisposable
    {
        private readonly string sql;
        private readonly string connectionString;
        private readonly Dictionary<string, object> parameters;
        private DbConnection connection;
        private DbDataReader reader;

        public DataReader(string sql, string connectionString, Dictionary<string, object> parameters = null)
        {
            this.sql = sql;
            this.connectionString = connectionString;
            this.parameters = parameters;
        }

        public string LastError { get; private set; }

        public async Task ExecuteAsync()
        {
            try
            {
                // A factory registered under this invariant name is used when there is one;
                // otherwise SqlClient's own factory is.
                DbProviderFactory factory = DbProviderFactories.TryGetFactory("System.Data.SqlClient", out DbProviderFactory registered) ? registered : SqlClientFactory.Instance;
                connection = factory.CreateConnection();
                connection.ConnectionString = connectionString;
                await connection.OpenAsync();
                DbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                // A null dictionary means no parameters. Null values become DBNull so that the
                // provider sends SQL NULL.
                foreach (var parameter in parameters ?? new Dictionary<string, object>())
                {
                    DbParameter dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.Key;
                    dbParameter.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }
                reader = await command.ExecuteReaderAsync();
            }
            catch (Exception e)
            {
                // Only the latest failure's message is kept, and a later successful run does not
                // clear it.
                LastError = e.Message;
                throw;
            }
        }

        public bool Read()
        {
            return reader != null && reader.Read();
        }

        public string this[string name] => GetString(name);

        public string GetString(string name)
        {
            object value = reader[name];
            // The invariant culture keeps the machine's locale out of the text, so 1.5 stays "1.5"
            // rather than becoming "1,5".
            return value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public T GetValue<T>(string name)
        {
            object value = reader[name];
            if (value == null || value == DBNull.Value)
            {
                return default;
            }
            if (value is T typed)
            {
                return typed;
            }
            // A Nullable target converts to its underlying type, so GetValue<int?> on a long
            // column converts to int, which then unboxes as int?. Guid has its own branch because
            // Convert.ChangeType cannot produce a Guid.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(Guid))
            {
                return (T)(object)Guid.Parse(value.ToString());
            }
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public T Value<T>(string name)
        {
            return GetValue<T>(name);
        }

        public bool IsNullOrEmpty(string name)
        {
            return string.IsNullOrEmpty(GetString(name));
        }

        // the current row's values by column name (the first of a repeated name)
        public Dictionary<string, object> GetColumns()
        {
            var columns = new Dictionary<string, object>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Values are the provider's raw objects, so SQL NULL stays DBNull.Value here
                // rather than null.
                columns.TryAdd(reader.GetName(i), reader.GetValue(i));
            }
            return columns;
        }

        public void Dispose()
        {
            reader?.Dispose();
            connection?.Dispose();
        }
    }
}
