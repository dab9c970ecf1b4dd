using System;

namespace Garmerio.Core.Models
{
    [Flags]
    public enum RelationshipType
    {
        None = 0,

        Pointer = 1,
        Pointers = Pointer,
        ParentToPointer = Pointer,
        Link = Pointer,
        Reference = Pointer,

        Entity = 2,
        Child = Entity,
        Parent = Entity,
        ParentChild = Entity,
        ParentToChild = Entity,
        Nested = Entity,
        HasPage = Entity,
        Content = Entity,
        Dependent = Entity,
        ManyToOne = Entity,

        Property = 4,
        Properties = Property,
        ParentToPropertyItem = Property,
        BlockProperty = Property,
        ValuePair = Property,

        All = Pointer | Entity | Property
    }

    public enum ActivityType
    {
        Created = 1,
        Updated = 2,
        Published = 3,
        Publish = Published,
        SavedPublished = Published,
        Unpublished = 4,
        Unpublish = Unpublished,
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
        AND = ContainsAll,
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
