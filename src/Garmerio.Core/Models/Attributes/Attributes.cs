using System;

namespace Garmerio.Core.Models.Attributes
{
    // part of the table's primary key
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKey : Attribute { }

    // no other entity of the same class may hold the same value
    [AttributeUsage(AttributeTargets.Property)]
    public class Unique : Attribute { }

    // no other entity of any class may hold the same value
    [AttributeUsage(AttributeTargets.Property)]
    public class GloballyUnique : Attribute { }

    // stored only as its HMAC hash, never read back
    [AttributeUsage(AttributeTargets.Property)]
    public class Password : Attribute { }

    // the property searched through its items' text (property items and lists)
    [AttributeUsage(AttributeTargets.Property)]
    public class Searchable : Attribute { }

    // left out when entities are read in list mode
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreInLists : Attribute { }

    // a class kept in a system table
    [AttributeUsage(AttributeTargets.Class)]
    public class SystemObject : Attribute { }

    // saving keeps the entity's version instead of adding a new one
    [AttributeUsage(AttributeTargets.Class)]
    public class DoNotVersion : Attribute { }

    // the column's default: the given value, or the column type's own default (newid(), getutcdate(), 0)
    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultValue : Attribute
    {
        public DefaultValue(object value = null) { Value = value; }
        public object Value { get; }
    }

    // the names the property had before: its column is renamed, data kept
    [AttributeUsage(AttributeTargets.Property)]
    public class Formerly : Attribute
    {
        public Formerly(params string[] values) { Values = values; }
        public string[] Values { get; }
    }

    // the property links to RelatedObject by its RelatedField; [SelectField] properties are read from that object
    [AttributeUsage(AttributeTargets.Property)]
    public class SelectLink : Attribute
    {
        public SelectLink(Type relatedObject, string relatedField = "Id") { RelatedObject = relatedObject; RelatedField = relatedField; }
        public Type RelatedObject { get; }
        public string RelatedField { get; }
    }

    // the property is filled from RelatedField of the object its class links to with [SelectLink]; not a column
    [AttributeUsage(AttributeTargets.Property)]
    public class SelectField : Attribute
    {
        public SelectField(Type relatedObject, string relatedField) { RelatedObject = relatedObject; RelatedField = relatedField; }
        public Type RelatedObject { get; }
        public string RelatedField { get; }
    }
}
