/*
 * Collections that hold an entity's related entities and load them lazily. A list or item built
 * with a getChildren delegate and a parent id and version fetches its contents through that
 * delegate the first time it is read, blocking on the task, and then marks itself Populated so the
 * fetch happens once. Lists skip duplicate items unless they are built with allowDuplicates. The
 * Property and Pointer subclasses add no members; their generic type alone marks the kind of
 * relationship.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.Core.Models
{
    // A list of entities; built with a parent's GetChildren it loads the parent's children the first time it is read
    public class EntityList<T> : IEnumerable<T>
    {
        /// <summary>
        /// The backing list. The first load replaces it with a new list rather than adding to it.
        /// </summary>
        private List<T> items = new List<T>();
        private readonly Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren;
        /// <summary>
        /// Only the bool constructor sets this, so the other constructors always reject duplicates.
        /// </summary>
        private readonly bool allowDuplicates;

        public EntityList()
        {
        }

        public EntityList(bool allowDuplicates)
        {
            this.allowDuplicates = allowDuplicates;
        }

        public EntityList(Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren, Guid? parentId, Guid? parentVersion, string parentProperty)
        {
            this.getChildren = getChildren;
            ParentId = parentId;
            ParentVersion = parentVersion;
            ParentProperty = parentProperty;
        }

        public Guid? ParentId { get; set; }
        public Guid? ParentVersion { get; set; }
        public string ParentProperty { get; set; }
        public bool Populated { get; set; }

        // the items as they stand, without loading
        public IEnumerable<T> DataItems => items;

        /// <summary>
        /// Goes through Items, so reading Count can trigger the load.
        /// </summary>
        public int Count => Items.Count;

        private List<T> Items
        {
            get
            {
                // A load needs the delegate and both the parent id and the parent version. Lists
                // made with the parameterless or bool constructors never load.
                if (!Populated && getChildren != null && ParentId.HasValue && ParentVersion.HasValue)
                {
                    // Anything already in the backing list is discarded here, including items
                    // added with populated false, and the loaded children take their place.
                    items = getChildren(ParentId.Value, ParentVersion.Value, ParentProperty, 0, false).GetAwaiter().GetResult().DataItems.ToList();
                    Populated = true;
                }
                return items;
            }
        }

        public void Add(T item)
        {
            Add(item, true);
        }

        // populated: the item is whole, and joins the parent's children, loaded first; items added as references only leave the list to be loaded when read
        public void Add(T item, bool populated)
        {
            // A whole item goes through Items, so the parent's existing children are loaded first
            // and the item joins them. A reference-only item goes straight into the backing list
            // without loading.
            var list = populated ? Items : items;
            // Duplicates are judged against the same list the item would join. For example, adding
            // a second instance with the same Id and Version as an entity already present does
            // nothing.
            if (!allowDuplicates && list.Any(i => IsSame(i, item)))
            {
                return;
            }
            list.Add(item);
            // The flag only ever turns on, so an Add with populated false never makes a loaded
            // list load again.
            Populated |= populated;
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range)
            {
                Add(item);
            }
        }

        public void Clear()
        {
            // Only empties the backing list and leaves Populated unchanged. A list that was never
            // populated therefore loads its children on the next read.
            items.Clear();
        }

        private static bool IsSame(T a, T b)
        {
            // Entities with an Id match on both Id and Version, so the same Id at two versions
            // counts as two items. Anything else, including an entity with no Id, matches only the
            // same instance.
            if (a is DataEntity x && b is DataEntity y && x.Id.HasValue)
            {
                return x.Id == y.Id && x.Version == y.Version;
            }
            return ReferenceEquals(a, b);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // items stored with their parent's versions (block properties)
    public class PropertyList<T> : EntityList<T> where T : DataEntity
    {
        public PropertyList(Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren, Guid? parentId, Guid? parentVersion, string parentProperty) : base(getChildren, parentId, parentVersion, parentProperty)
        {
        }
    }

    // links to entities that live on their own
    public class PointerList<T> : EntityList<T> where T : DataEntity
    {
        public PointerList(Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren, Guid? parentId, Guid? parentVersion, string parentProperty) : base(getChildren, parentId, parentVersion, parentProperty)
        {
        }
    }

    // A single child entity; loaded from the parent the first time it is read when none is set
    public class EntityItem<T> where T : DataEntity
    {
        private T entity;
        private readonly Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren;

        public EntityItem(Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren, Guid? parentId, Guid? parentVersion, string parentProperty)
        {
            this.getChildren = getChildren;
            ParentId = parentId;
            ParentVersion = parentVersion;
            ParentProperty = parentProperty;
        }

        public Guid? ParentId { get; set; }
        public Guid? ParentVersion { get; set; }
        public string ParentProperty { get; set; }
        public bool Populated { get; set; }
        public Guid? EntityId { get; set; }
        public Guid? EntityVersion { get; set; }

        public T Entity
        {
            get
            {
                // Loads only while no entity is set. Once an entity is assigned, the parent is
                // never queried.
                if (entity == null && !Populated && getChildren != null && ParentId.HasValue && ParentVersion.HasValue)
                {
                    // The flag is set before the fetch, so the fetch is attempted at most once,
                    // even when it returns no children or throws.
                    Populated = true;
                    // The first loaded child is taken, and it is assigned through the setter so
                    // that EntityId and EntityVersion follow it.
                    Entity = getChildren(ParentId.Value, ParentVersion.Value, ParentProperty, 0, false).GetAwaiter().GetResult().DataItems.FirstOrDefault();
                }
                return entity;
            }
            set
            {
                // EntityId and EntityVersion stay in step with the entity; assigning null clears
                // both.
                entity = value;
                EntityId = value?.Id;
                EntityVersion = value?.Version;
            }
        }
    }

    public class PropertyItem<T> : EntityItem<T> where T : DataEntity
    {
        public PropertyItem(Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren, Guid? parentId, Guid? parentVersion, string parentProperty) : base(getChildren, parentId, parentVersion, parentProperty)
        {
        }
    }

    public class PointerItem<T> : EntityItem<T> where T : DataEntity
    {
        public PointerItem(Func<Guid, Guid, string, int, bool, Task<EntityList<T>>> getChildren, Guid? parentId, Guid? parentVersion, string parentProperty) : base(getChildren, parentId, parentVersion, parentProperty)
        {
        }
    }
}
