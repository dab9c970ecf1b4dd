/*
 * Declares the [SystemObject] classes behind the system tables named on ISettingsService: publish
 * state, registered classes, parent-child links, the activity log, access tokens and report
 * refresh times. Each class maps to one table whose columns are its properties.
 */
using System;
using Garmerio.Core.Models.Attributes;

namespace Garmerio.Core.Models
{
    // ISettingsService.StatusTable: an entity's publish state, one row an entity
    [SystemObject]
    public class ContentStatus
    {
        /// <summary>
        /// EntityId is the only key, so the status table holds one row for each entity, however
        /// many versions it has.
        /// </summary>
        [PrimaryKey]
        public Guid? EntityId { get; set; }
        public Guid? EntityTypeId { get; set; }
        public Guid? PublishedVersion { get; set; }
        public Guid? LatestVersion { get; set; }
        /// <summary>
        /// Slug and name are kept both for the latest version and for the published one, since the
        /// two may differ.
        /// </summary>
        public string LatestSlug { get; set; }
        public string LatestName { get; set; }
        public string PublishedSlug { get; set; }
        public string PublishedName { get; set; }
        public string Url { get; set; }
        public bool Deleted { get; set; }
    }

    // ISettingsService.EntityLookupTable: one row a registered class
    [SystemObject]
    public class EntityType
    {
        [PrimaryKey]
        public Guid? EntityTypeId { get; set; }
        // the data table's name
        public string EntityTypeName { get; set; }
        // the class name
        public string EntityClass { get; set; }
    }

    // ISettingsService.RelationshipTable
    [SystemObject]
    public class Relationship
    {
        public Guid? ChildId { get; set; }
        public Guid? ChildVersion { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? ParentVersion { get; set; }
        public string ParentProperty { get; set; }
        public RelationshipType RelationshipType { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// [DefaultValue] without a value gives the column type's own default, which is
        /// getutcdate() for a date.
        /// </summary>
        [DefaultValue]
        public DateTime? DateCreated { get; set; }
    }

    // ISettingsService.ActivityLogTable
    [SystemObject]
    public class ActivityLog
    {
        /// <summary>
        /// This is both a key and a defaulted column: when no value is given, the column takes
        /// newid().
        /// </summary>
        [PrimaryKey, DefaultValue]
        public Guid? ActivityId { get; set; }
        public int? ActivityType { get; set; }
        [DefaultValue]
        public DateTime? ActivityDate { get; set; }
        public Guid? UserId { get; set; }
        public Guid? EntityId { get; set; }
        public Guid? EntityTypeId { get; set; }
        public Guid? EntityVersion { get; set; }
        public int? CustomActivityType { get; set; }
    }

    // ISettingsService.TokenTable
    [SystemObject]
    public class AccessToken
    {
        [PrimaryKey]
        public Guid Token { get; set; }
        public DateTime Expiration { get; set; }
        public Guid? UserId { get; set; }
        public Guid? UserTypeId { get; set; }
    }

    // ISettingsService.ReportTable: when each report was last refreshed
    [SystemObject]
    public class ReportTime
    {
        public string ReportType { get; set; }
        public DateTime? LastRefresh { get; set; }
    }
}
