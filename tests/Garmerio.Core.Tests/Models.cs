/*
 * Test model types whose base classes decide storage: Page, Article and Block share the content
 * table, Image the media table, Author and Counter their own, and PageViews, with no base class,
 * becomes a report table.
 */
using System;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;

namespace Garmerio.Core.Tests
{
    public class Page : Content
    {
        public string Body { get; set; }
        public string[] Tags { get; set; }
        public int Views { get; set; }
        [Unique]
        public string Code { get; set; }
        [GloballyUnique]
        public string Key { get; set; }
        [SelectLink(typeof(Author))]
        public Guid? AuthorId { get; set; }
        /// <summary>
        /// The schema tests expect no AuthorName column in the content table, unlike plain strings
        /// such as Body.
        /// </summary>
        [SelectField(typeof(Author), "Name")]
        public string AuthorName { get; set; }
        /// <summary>
        /// Children gets no column either; the publish tests build their page trees through this
        /// list.
        /// </summary>
        public EntityList<Page> Children { get; set; }
        public EntityItem<Page> Feature { get; set; }
        [Searchable]
        public PropertyList<Block> Blocks { get; set; }
        [IgnoreInLists]
        public PropertyItem<Block> Hero { get; set; }
        public PointerList<Author> Authors { get; set; }
        public PointerItem<Image> Cover { get; set; }
        public PointerList<Page> Related { get; set; }
    }

    /// <summary>
    /// Article adds nothing, and the schema tests expect it to map to the same table as Page.
    /// </summary>
    public class Article : Page
    {
    }

    public class Block : Content
    {
        public string Text { get; set; }
    }

    public class Author : DataEntity
    {
        public string Name { get; set; }
    }

    public class Image : Media
    {
    }

    public class Member : User
    {
    }

    public class Editor : Role
    {
    }

    [DoNotVersion]
    public class Counter : DataEntity
    {
        public int Count { get; set; }
    }

    public class SiteSettings : Setting
    {
        /// <summary>
        /// Starts as "Site" unless a value is set.
        /// </summary>
        public string Title { get; set; } = "Site";
    }

    public class PageViews
    {
        public string Page { get; set; }
        public int Views { get; set; }
    }
}
