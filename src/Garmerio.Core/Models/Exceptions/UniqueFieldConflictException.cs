using System;

namespace Garmerio.Core.Models.Exceptions
{
    // a [Unique] or [GloballyUnique] value is already held by another entity
    public class UniqueFieldConflictException : Exception
    {
        public UniqueFieldConflictException() : base("A unique field's value is already in use.")
        {
        }
    }
}
