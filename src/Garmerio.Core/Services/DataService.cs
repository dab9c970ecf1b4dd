/*
 * Provides the generic data layer that concrete services inherit, with T bounding the entity types
 * a service handles. Nearly every method is a thin async wrapper around ISqlService, and many pass
 * the service itself so the SQL layer can work through it. Save, CloneEntity and the delete and
 * undelete methods add logic of their own. Save fills ids, timestamps and versions before writing,
 * and the content-related writes then rebuild the URL map. CloneEntity deep-copies a stored entity
 * tree under fresh ids, media files included, while the cache service is used only to drop cached
 * settings.
 */
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// Abstract, so it is used through subclasses such as ContentService and EntityService; the
    /// new() constraint requires T to have a parameterless constructor.
    /// </summary>
    public abstract class DataService<T> : IDataService<T>
        where T : DataEntity, new()
    {
        /// <summary>
        /// Private, so subclasses that need the SQL service store their own reference, as
        /// ContentService does.
        /// </summary>
        private readonly ISqlService sql;
        private readonly ICacheService cacheService;

        public DataService(ICacheService cacheService, ISqlService sql)
        {
            this.cacheService = cacheService;
            this.sql = sql;
        }

        public async Task<S> GetSetting<S>() where S : DataEntity, new()
        {
            return await sql.GetSetting<S>();
        }

        public void ClearSettingCache(Type type)
        {
            // The key uses the short type name, so two setting types with the same name in
            // different namespaces map to the same cache entry.
            string key = "_setting-" + type.Name;
            cacheService.Delete(key);
        }

        public async Task<bool> EmailInUse(string email, Type type)
        {
            return await sql.EmailInUse(email, type);
        }

        public async Task<bool> UsernameInUse(string username)
        {
            return await sql.UsernameInUse(username);
        }

        public async Task<ActivityResult> GetActivity(List<int> types, Type entityType = null, DateTime? dateFrom = null, DateTime? dateTo = null, ActivityInterval interval = ActivityInterval.Day, Guid? userId = null)
        {
            return await sql.GetActivity(types, entityType, dateFrom, dateTo, interval, userId);
        }

        public async Task SaveActivity(int type, Guid? entityId = null, Guid? userId = null)
        {
            await sql.SaveActivity(type, entityId, userId);
        }

        /// <summary>
        /// S must derive from T, so a service loads only types within its own bound. CloneEntity
        /// calls the same SQL method with int.MaxValue levels to load a full tree.
        /// </summary>
        public async Task<S> GetById<S>(Guid id, Guid? version = null, int levels = 0, RelationshipType relationshipTypes = RelationshipType.All, Type[] loadTypes = null, Dictionary<string, object> criteria = null, bool showDeleted = false) where S : T, new()
        {
            return await sql.GetEntity<S>(id, this, version, levels, relationshipTypes, loadTypes, criteria, showDeleted);
        }

        public async Task<EntityList<DataEntity>> GetAllVersions(Guid id, int levels = 0)
        {
            return await sql.GetAllVersions(id, this, levels);
        }

        public async Task<long> GetCount<S>() where S : T, new()
        {
            return await sql.GetEntityCount<S>(this);
        }

        /// <summary>
        /// Unlike GetById, S here only needs to be a DataEntity, so any entity type can be listed
        /// through any service.
        /// </summary>
        public async Task<ListResult<S>> GetAll<S>(List<QueryParameter> criteria = null, ListSettings listSettings = null, bool showDeleted = false, Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type parentPropertyType = null, string searchQuery = null, List<SearchField> searchFields = null, bool restrictProperties = true, bool allowDuplicates = false) where S : DataEntity, new()
        {
            return await sql.GetAllEntities<S>(this, criteria, listSettings, showDeleted, parentId, parentVersion, parentProperty, parentPropertyType, searchQuery, searchFields, restrictProperties, allowDuplicates);
        }

        public async Task Save<S>(S entity, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity) where S : T
        {
            // A null Id marks an entity that was never saved; the chained assignment gives both
            // timestamps the same UtcNow value.
            if (entity.Id == null)
            {
                //this is a new entity
                entity.Id = Guid.NewGuid();
                entity.LastUpdated = entity.DateCreated = DateTime.UtcNow;
            }
            else
            {
                // An existing entity with no DateCreated gets both stamps filled; otherwise only
                // LastUpdated moves.
                if (entity.DateCreated == null)
                {
                    //if the entity belongs to a legacy db, we won't have date created or last updated
                    entity.LastUpdated = entity.DateCreated = DateTime.UtcNow;
                }
                else
                {
                    entity.LastUpdated = DateTime.UtcNow;
                }
            }

            // The version is replaced on every save unless the type carries DoNotVersion and
            // already has a version. A versioned type saved twice therefore gets two different
            // versions, while a DoNotVersion type keeps its first one; the true argument also
            // matches inherited attributes.
            if (entity.Version == null || entity.GetType().GetCustomAttributes(typeof(DoNotVersion), true).Length == 0)
            {
                //assign a new version
                entity.Version = Guid.NewGuid();
            }

            // Runs after id, dates and version are set, so the SQL layer always receives a
            // complete identity.
            await sql.SaveEntity(entity, this, levels, userId, parentId, parentProperty, parentRelationship);

            // IsSubclassOf is true only for types derived from Content, not Content itself; the
            // URL map is rebuilt after the write has finished.
            if (entity.GetType().IsSubclassOf(typeof(Content)))
            {
                //make sure to remake the url map
                await sql.RegenerateUrlMap();
            }
        }

        public async Task<S> Create<S>() where S : T
        {
            return await sql.MakeInstance<S>(this);
        }

        public async Task Delete(DataEntity entity, Guid? userId = null)
        {
            // Reads Id.Value, so the entity needs an id; the URL map check then uses the entity's
            // runtime type.
            await sql.Delete(entity.Id.Value, userId);

            if (entity.GetType().IsSubclassOf(typeof(Content)))
            {
                //make sure to remake the url map
                await sql.RegenerateUrlMap();
            }
        }

        public async Task Delete(Guid id, Guid? userId = null)
        {
            await sql.Delete(id, userId);

            // With only an id there is no entity to inspect, so this check uses the service's own
            // type instead.
            if (this is ContentService)
            {
                //make sure to remake the url map
                await sql.RegenerateUrlMap();
            }
        }

        public async Task DeleteAll(Guid[] ids, Guid? userId = null)
        {
            // All ids go to the SQL layer in one call, and the URL map is rebuilt once afterwards
            // rather than per id.
            await sql.DeleteAll(ids, userId);

            if (this is ContentService)
            {
                //make sure to remake the url map
                await sql.RegenerateUrlMap();
            }
        }
        
        public async Task Undelete(DataEntity entity, Guid? userId = null)
        {
            await sql.Undelete(entity.Id.Value, userId);

            if (entity.GetType().IsSubclassOf(typeof(Content)))
            {
                //make sure to remake the url map
                await sql.RegenerateUrlMap();
            }
        }

        public async Task Undelete(Guid id, Guid? userId = null)
        {
            await sql.Undelete(id, userId);

            if (this is ContentService)
            {
                //make sure to remake the url map
                await sql.RegenerateUrlMap();
            }
        }

        public async Task AddRelationship(DataEntity parent, DataEntity child, string parentProperty, RelationshipType relationshipType = RelationshipType.Entity, int sortOrder = 0)
        {
            await sql.AddRelationship(parent, child, parentProperty, relationshipType, sortOrder);
        }

        public async Task RemoveRelationship(DataEntity parent, DataEntity child)
        {
            await sql.RemoveRelationship(parent, child);
        }

        public async Task UpdateReport<S>(List<S> report)
        {
            await sql.UpdateReport<S>(report);
        }

        public async Task SortChildren(DataEntity parent)
        {
            await sql.SortChildren(parent, this);
        }

        /// <summary>
        /// Loads the entity as T and casts it through object to S, so a found entity must be an S
        /// for the cast to succeed. The list is empty when nothing is found and otherwise holds
        /// exactly one item.
        /// </summary>
        public async Task<EntityList<S>> GetListById<S>(Guid id) where S : DataEntity, new()
        {
            EntityList<S> list = new EntityList<S>();

            S item = (S)(object)await GetById<T>(id);
            if (item != null)
            {
                list.Add(item);
            }

            return list;
        }

        public async Task<EntityList<S>> GetChildren<S>(Guid parentId, Guid parentVersion, string parentProperty, int levels = 0, bool showDeleted = false) where S : DataEntity, new()
        {
            return await sql.GetChildren<S>(parentId, parentVersion, this, parentProperty, levels: levels, showDeleted: showDeleted);
        }

        public async Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor)
        {
            return await sql.GetLineage(item, ancestor);
        }

        public async Task<EntityList<Content>> GetContentLineage(Guid id)
        {
            return await sql.GetContentLineage(id);
        }

        public async Task<EntityList<DataEntity>> GetAncestors(Guid entityId)
        {
            return await sql.GetAncestors(entityId, this);
        }

        public async Task<EntityList<SearchResult>> Search<S>(List<SearchField> fields, string query, Guid? parentId = null, string parentProperty = null) where S : T, new()
        {
            return await sql.Search<S>(fields, query, this, parentId, parentProperty);
        }

        public async Task UpdateField(Guid id, string field, object value)
        {
            await sql.UpdateField(id, field, value);
        }
        
        public async Task AddToField(Guid id, string field, int amount)
        {
            await sql.AddToField(id, field, amount);
        }

        public async Task<string> GetRootUrl(Guid id)
        {
            return await sql.GetRootUrl(id);
        }

        public async Task<Guid?> GetIdByUrl(string url)
        {
            return await sql.GetIdByUrl(url);
        }

        public async Task<EntityList<UniqueValue<S>>> GetUniqueValues<S>(Type type, string field, string search = null)
        {
            return await sql.GetUniqueValues<S>(this, type, field, search);
        }

        public async Task ClearData(params Type[] types)
        {
            await sql.ClearData(types);
        }

        public async Task<EntityList<ReportTime>> GetReportGenerationTimes()
        {
            return await sql.GetReportGenerationTimes();
        }

        public async Task UpdateLastReportTime(Type reportType)
        {
            await sql.UpdateLastReportTime(reportType);
        }

        /// <summary>
        /// The SQL fragments go to the SQL layer as given; start and total page the result, with a
        /// null total forwarded unchanged.
        /// </summary>
        public async Task<ListResult<S>> GetData<S>(bool includeDefaultType = true, string selectSql = null, string fromSql = null, string whereSql = null, string groupSql = null, string groupId = null, string orderSql = null, int start = 0, int? total = null)
        {
            return await sql.GetData<S>(this, includeDefaultType, selectSql, fromSql, whereSql, groupSql, groupId, orderSql, start, total);
        }

        /// <summary>
        /// Returns null when the id is not found; otherwise returns the clone, already saved under
        /// new ids beneath the given parent.
        /// </summary>
        public async Task<DataEntity> CloneEntity(Guid id, string name = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity)
        {
            // int.MaxValue levels loads the whole tree of related entities, so SetNewIds can
            // renumber every nested item before the save.
            DataEntity entity = await sql.GetEntity<DataEntity>(id, this, null, int.MaxValue);
            if (entity == null)
            {
                return null;
            }

            // The parent fields are set on the entity and also passed to SaveEntity below.
            entity.ParentId = parentId;
            entity.ParentProperty = parentProperty;
            entity.RelationshipType = parentRelationship;

            // Must run before the save; otherwise the clone would be written under the original
            // ids.
            await SetNewIds(entity);

            Content content = entity as Content;
            if (content != null)
            {
                //figure out what the slug should be
                content.Name = Strings.HasValue(name) ? name : content.Name + " Copy";

                // Only a non-empty slug is rebuilt. Everything up to and including the last slash
                // is kept, and the slugified name is appended. For example, "company/about" keeps
                // "company/" as its prefix, while a slug without a slash is replaced entirely.
                if (Strings.HasValue(content.Slug))
                {
                    string slug = string.Empty;
                    int index = content.Slug.LastIndexOf('/');
                    if (index > -1)
                    {
                        slug = content.Slug.Substring(0, index + 1);
                    }

                    content.Slug = slug + Strings.MakeSlug(content.Name, "/");
                }
            }

            // Saved with int.MaxValue levels so the renumbered nested entities are written
            // together with the root.
            await sql.SaveEntity(entity, this, int.MaxValue, parentId: parentId, parentProperty: parentProperty, parentRelationship: parentRelationship);

            //the clone from GetEntity comes back all published node, including single content nodes we may not want.
            //handle those by publishing them now
            //single content
            IEnumerable<PropertyInfo> props = await sql.GetSingleContentProperties(entity.GetType());
            // Only EntityItem properties are handled here, and GetGenericTypeDefinition needs each
            // returned property type to be generic. Each referenced entity is published together
            // with its descendants.
            foreach (PropertyInfo prop in props.Where(p => p.PropertyType.GetGenericTypeDefinition() == typeof(EntityItem<>)))
            {
                object value = prop.GetValue(entity);
                if (value != null)
                {
                    object item = value.GetType().GetProperty(nameof(EntityItem<DataEntity>.Entity)).GetValue(value);
                    if (item != null)
                    {
                        await sql.PublishEntity(((DataEntity)item).Id.Value, true);
                    }
                }
            }
            props = await sql.GetListContentProperties(entity.GetType());
            // List properties are handled the same way, with every item published together with
            // its descendants.
            foreach (PropertyInfo prop in props.Where(p => p.PropertyType.GetGenericTypeDefinition() == typeof(EntityList<>)))
            {
                object value = prop.GetValue(entity);
                if (value != null)
                {
                    foreach (object item in (System.Collections.IEnumerable)value)
                    {
                        await sql.PublishEntity(((DataEntity)item).Id.Value, true);
                    }
                }
            }
            
            return entity;
        }

        /// <summary>
        /// Recursively gives the entity and everything it contains new ids, a new version and fresh
        /// timestamps, and copies a media item's files. Pointer properties are skipped, so their
        /// targets keep their ids and the clone still refers to the same entities.
        /// </summary>
        private async Task SetNewIds(DataEntity entity)
        {
            // The old id is kept because the media folder and file names are built from it.
            Guid oldId = entity.Id.Value;

            entity.Id = Guid.NewGuid();
            entity.Version = Guid.NewGuid();
            entity.DateCreated = entity.LastUpdated = DateTime.UtcNow;

            Media media = entity as Media;
            if (media != null)
            {
                //copy the files on disk
                string folder = (await MediaService.GetApplicationRoot()) + System.IO.Path.DirectorySeparatorChar.ToString() + "media" + System.IO.Path.DirectorySeparatorChar.ToString() + oldId.ToString().Replace("-", "");
                // The folder is the application root, then media, then the id with its dashes
                // removed; if that folder is missing, no files are copied and no error is raised.
                if (System.IO.Directory.Exists(folder))
                {
                    // Creates the folder for the new id; CreateDirectory does nothing if the
                    // folder already exists.
                    string target = (await MediaService.GetApplicationRoot()) + System.IO.Path.DirectorySeparatorChar.ToString() + "media" + System.IO.Path.DirectorySeparatorChar.ToString() + media.Id.ToString().Replace("-", "");
                    System.IO.Directory.CreateDirectory(target);

                    // Only top-level files are copied, not subfolders. Any occurrence of the old
                    // dashless id in a file name is replaced with the new one, so a file named
                    // after the old id ends up named after the new id.
                    string[] files = System.IO.Directory.GetFiles(folder);
                    foreach (string s in files)
                    {
                        System.IO.File.Copy(s, target + System.IO.Path.DirectorySeparatorChar.ToString() + System.IO.Path.GetFileName(s).Replace(oldId.ToString().Replace("-", ""), media.Id.ToString().Replace("-", "")));
                    }
                }
            }

            IEnumerable<PropertyInfo> props = await sql.GetSingleContentProperties(entity.GetType());
            // Single properties recurse into their entity unless they are PointerItem; the Entity
            // property is read by reflection because the generic argument is unknown here.
            foreach (PropertyInfo prop in props.Where(p => p.PropertyType.GetGenericTypeDefinition() != typeof(PointerItem<>)))
            {
                object value = prop.GetValue(entity);
                if (value != null)
                {
                    object item = value.GetType().GetProperty(nameof(EntityItem<DataEntity>.Entity)).GetValue(value);
                    if (item != null)
                    {
                        await SetNewIds((DataEntity)item);
                    }
                }
            }

            props = await sql.GetListContentProperties(entity.GetType());
            // List properties recurse into every item unless the list is a PointerList.
            foreach (PropertyInfo prop in props.Where(p => p.PropertyType.GetGenericTypeDefinition() != typeof(PointerList<>)))
            {
                object value = prop.GetValue(entity);
                if (value != null)
                {
                    foreach (object item in (System.Collections.IEnumerable)value)
                    {
                        await SetNewIds((DataEntity)item);
                    }
                }
            }
        }
    }
}
