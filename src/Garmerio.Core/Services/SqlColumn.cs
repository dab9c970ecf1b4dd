/*
 * A plain column description: name, SQL type text, and nullable, key, default and deleted flags.
 */
namespace Garmerio.Core.Services
{
	public class SqlColumn
	{
		public string Name { get; set; }
		public string DataType { get; set; }
		public bool Nullable { get; set; }
		public bool PrimaryKey { get; set; }
		public bool Default { get; set; }
		public bool Deleted { get; set; }
	}
}
