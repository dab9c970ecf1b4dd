/*
 * Pairs a type with its root type and reports whether they are the same.
 */
using System;

namespace Garmerio.Core.Services
{
	public class DataType
	{
		public Type Type { get; set; }
		public Type RootType { get; set; }

		public bool IsRootType { get { return Type == RootType; } }
	}
}
