/*
 * Wraps a reflected property with its SQL settings and uses the injected SQL service to turn a
 * DefaultValue attribute into a SQL default. It also lists the names the property is known by,
 * including those from a Formerly attribute.
 */
using Garmerio.Core.Models.Attributes;
using System.Collections.Generic;
using System.Reflection;

namespace Garmerio.Core.Services
{
	public class SqlProperty
	{
		private readonly ISqlService sql;

		public SqlProperty(ISqlService sql)
		{
			this.sql = sql;
		}

		public PropertyInfo Property { get; set; }

		public bool IsArray { get; set; }

		public string SqlType { get; set; }

		public string SqlDefault { get; set; }

		public bool Required { get; set; }

		public bool HasAttribute(System.Type attribute)
		{
			return this.Property.GetCustomAttributes(attribute, true).Length != 0;
		}

		public string DefaultValue
		{
			get
			{
				// Yields null if the attribute is missing, or if SqlDefault is empty and the
				// attribute has no value; otherwise the attribute's value wins over SqlDefault.
				if (!HasAttribute(typeof(Models.Attributes.DefaultValue)) || (string.IsNullOrEmpty(SqlDefault) && this.Property.GetCustomAttribute<Models.Attributes.DefaultValue>(true).Value == null)) return null;
				if(this.Property.GetCustomAttribute<Models.Attributes.DefaultValue>(true).Value != null)
				{
					// Blocks the caller until the service's async conversion finishes.
					return sql.GetSqlStringValue(this.Property.GetCustomAttribute<Models.Attributes.DefaultValue>(true).Value, true).GetAwaiter().GetResult();
				}
				return SqlDefault;
			}
		}

		public IEnumerable<string> ValidPropertyNames
		{
			get
			{
				var list = new List<string>() { Property.Name };

				// Inherited attributes are not searched here, unlike in HasAttribute and
				// DefaultValue, and the current name always comes first.
				var formerly = this.Property.GetCustomAttribute<Formerly>(false);
				if(formerly != null)
				{
					foreach (var n in formerly.Values) { list.Add(n); }
				}

				return list;
			}
		}
	}
}
