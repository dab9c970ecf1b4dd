/*
 * Enumerations shared by the data layer: the kinds of relationship between entities, as combinable
 * flags; the kinds of logged activity and the intervals used to group it; and the operators for
 * query criteria on a field or on related objects.
 */
using System;

namespace Garmerio.Core.Models
{
    /// <summary>
    /// Each kind is its own bit, so one mask can hold several kinds: Pointer | Property is 5, and
    /// All is 7.
    /// </summary>
    [Flags]
    public enum RelationshipType
    {
        None = 0,
        // PointerList, PointerItem: links to entities that live on their own
        Pointer = 1,
        // EntityList, EntityItem: child entities
        Entity = 2,
        // PropertyList, PropertyItem: items stored with their parent's versions
        Property = 4,
        All = Pointer | Entity | Property
    }

    public enum ActivityType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is none of the named kinds.
        /// </summary>
        Created = 1,
        Updated = 2,
        Published = 3,
        Unpublished = 4,
        Delete = 5,
        Undelete = 6
    }

    public enum ActivityInterval
    {
        None,
        Hour,
        Day,
        Week,
        Month,
        Year
    }

    public enum QueryOperator
    {
        EqualTo,
        NotEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        LessThan,
        LessThanOrEqualTo,
        Like,
        NotLike,
        IsNull,
        IsNotNull,
        ContainsAny,
        ContainsAll,
        ProperySubqueryEqualTo
    }

    public enum RelatedOperator
    {
        ContainsAll,
        ContainsAny,
        ContainsCount,
        ContainsAllChildren,
        ContainsAnyChildren,
        ContainsChildrenCount,
        ContainsAnyParents,
        ContainsParentsCount,
        ContainsAllLineage,
        ContainsAnyLineage,
        ContainsLineageCount,
        NotContainsAny,
        NotContainsAll
    }
}
