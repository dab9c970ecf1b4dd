/*
 * Defines the entity classes the library stores. DataEntity holds the key, the timestamps and the
 * status and relationship values every entity carries, and Content, Media, User, Role and Setting
 * add their own fields on top of it.
 */
using System;
using System.Collections.Generic;
using Garmerio.Core.Models.Attributes;

namespace Garmerio.Core.Models
{
    public class DataEntity
    {
        /// <summary>
        /// Id and Version together form the key, so one Id can have several rows, one for each
        /// Version.
        /// </summary>
        [PrimaryKey]
        public Guid? Id { get; set; }
        [PrimaryKey]
        public Guid? Version { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? LastUpdated { get; set; }

        // status and relationship members: read from the status and relationship tables, not columns of the data table
        public bool Deleted { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? ParentVersion { get; set; }
        public string ParentProperty { get; set; }
        public RelationshipType RelationshipType { get; set; }
        public int SortOrder { get; set; }
        public Guid? PublishedVersion { get; set; }
        public Guid? LatestVersion { get; set; }
        public bool VersionEverPublished { get; set; }
        public User VersionSavedByUser { get; set; }
        /// <summary>
        /// Initialised empty, so callers can add to it without a null check.
        /// </summary>
        public Dictionary<string, object> AdditionalFields { get; set; } = new Dictionary<string, object>();
    }

    public class Content : DataEntity
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public string ParentUrl { get; set; }
    }

    public class Media : DataEntity
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public byte[] FileData { get; set; }
        public int[] ImageCrop { get; set; }
        public string MimeType { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double AspectRatio { get; set; }
        public long FileSize { get; set; }
        public string Url { get; set; }
    }

    public class User : DataEntity
    {
        public string Email { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// The [Password] attribute keeps this as its HMAC hash only, so the plain text is not read
        /// back.
        /// </summary>
        [Password]
        public string Password { get; set; }
        public PointerList<Role> Roles { get; set; }
    }

    public class Role : DataEntity
    {
        public string Name { get; set; }
    }

    // base of the settings entities: one instance of each settings class (see ISqlService.GetSetting)
    public class Setting : DataEntity
    {
    }
}
