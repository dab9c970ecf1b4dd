/*
 * Gathers database-level operations. These register model types and map them to SQL tables and
 * values, create and remove database objects, and save, load, list, publish and delete entities
 * and their relationships. They also cover authentication, URL mapping, activity logging, settings
 * and reports. Many entity methods take the calling ICRUDService as an argument instead of being
 * bound to one service.
 */
using Garmerio.Core.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface ISqlService
    {
        IEnumerable<DataType> SystemTypes { get; set; }
        IEnumerable<DataType> Types { get; set; }
        /// <summary>
        /// Ordinary, system and report types are each set from an array of CLR types, but only
        /// ordinary and system types are exposed back through the Types and SystemTypes properties.
        /// </summary>
        void SetTypes(Type[] types);
        void SetSystemTypes(Type[] types);
        void SetReportTypes(Type[] types);
        Task<string> GetSqlDefault(Type type);
        Task<object> GetTypeValue(object value, Type propertyType);
        Task<object> GetSqlValue(object value);
        Task<string> GetSqlStringValue(object value, bool quotes = true);
        Task<IEnumerable<SqlProperty>> GetSqlProperties(Type type);
        Task CreateObjects();
        Task DeleteRemovedObjects();
        Task GenerateDefaultSettings(IEntityService entity);
        /// <summary>
        /// Every parent argument is optional, so an entity can be saved without naming a parent;
        /// parentRelationship defaults to Entity alone.
        /// </summary>
        Task SaveEntity(DataEntity entity, ICRUDService service, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity);
        /// <summary>
        /// T must be a DataEntity with a parameterless constructor; version is nullable,
        /// relationshipTypes defaults to the combined Pointer | Entity flags and showDeleted to
        /// false.
        /// </summary>
        Task<T> GetEntity<T>(Guid id, ICRUDService service, Guid? version = null, int levels = 0, RelationshipType relationshipTypes = RelationshipType.Pointer | RelationshipType.Entity, Type[] loadTypes = null, Dictionary<string, object> criteria = null, bool showDeleted = false) where T : DataEntity, new();
        Task<EntityList<DataEntity>> GetAllVersions(Guid id, ICRUDService service, int levels = 0);
        Task<EntityList<T>> GetChildren<T>(Guid parentId, Guid? parentVersion, ICRUDService service, string parentProperty, bool fillEntities = true, Type[] loadTypes = null, int levels = 0, bool showDeleted = false) where T : DataEntity, new();
        Task<long> GetEntityCount<T>(ICRUDService service) where T : DataEntity, new();
        /// <summary>
        /// Every filtering, paging, parent and search argument is optional, so
        /// GetAllEntities&lt;T&gt;(service) alone is a valid call; restrictProperties defaults to
        /// true and allowDuplicates to false.
        /// </summary>
        Task<ListResult<T>> GetAllEntities<T>(ICRUDService service, List<QueryParameter> criteria = null, ListSettings listSettings = null, bool showDeleted = false, Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type parentPropertyType = null, string searchQuery = null, List<SearchField> searchFields = null, bool restrictProperties = true, bool allowDuplicates = false) where T : DataEntity, new();
        /// <summary>
        /// SqlTypeMode is nested in the SqlService class; both this method and SqlTypes default it
        /// to Data.
        /// </summary>
        Task<string> GetSqlTableFromType(Type type, SqlService.SqlTypeMode mode = SqlService.SqlTypeMode.Data);
        /// <summary>
        /// Publishing, deleting and their reverses identify entities by id only, each taking an
        /// optional user id; DeleteAll takes an array of ids.
        /// </summary>
        Task PublishEntity(Guid id, bool includeDescendants = false, Guid? userId = null);
        Task UnpublishEntity(Guid id, bool includeDescendants = false, Guid? userId = null);
        Task Delete(Guid id, Guid? userId = null);
        Task DeleteAll(Guid[] ids, Guid? userId = null);
        Task Undelete(Guid id, Guid? userId = null);
        Task AddRelationship(DataEntity parent, DataEntity child, string parentProperty, RelationshipType relationshipType = RelationshipType.Entity, int sortOrder = 0);
        Task RemoveRelationship(DataEntity parent, DataEntity child);
        Task SortChildren(DataEntity parent, ICRUDService service);
        Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor);
        Task<EntityList<Content>> GetContentLineage(Guid id);
        /// <summary>
        /// Unlike GetEntity, MakeInstance requires no new() constraint on T.
        /// </summary>
        Task<T> MakeInstance<T> (ICRUDService service) where T : DataEntity;
        IEnumerable<SqlType> SqlTypes(SqlService.SqlTypeMode mode = SqlService.SqlTypeMode.Data);
        Task<List<PropertyInfo>> GetListContentProperties(Type type);
        Task<List<PropertyInfo>> GetSingleContentProperties(Type type);
        /// <summary>
        /// Username, password and token are all optional here, whereas IUserService splits
        /// credential and token authentication into separate methods.
        /// </summary>
        Task<AuthResult<T>> Authenticate<T>(ICRUDService service, string username = null, string password = null, Guid? token = null, bool external = false) where T : User, new();
        Task<EntityList<T>> GetRolesForToken<T>(Guid token, ICRUDService service) where T : Role, new();
        Task<T> VerifyToken<T>(Guid token, ICRUDService service, bool loadUser = true) where T : User, new();
        Task<EntityList<DataEntity>> GetAncestors(Guid entityId, ICRUDService service);
        Task<EntityList<SearchResult>> Search<T>(List<SearchField> fields, string query, ICRUDService service, Guid? parentId = null, string parentProperty = null) where T : DataEntity, new();
        Task UpdateField(Guid id, string field, object value);
        Task AddToField(Guid id, string field, int amount);
        Task<string> GetRootUrl(Guid id);
        Task<Guid?> GetIdByUrl(string url);
        Task RegenerateUrlMap();
        Task ClearData(params Type[] types);
        Task<ActivityResult> GetActivity(List<int> types, Type entityType = null, DateTime? dateFrom = null, DateTime? dateTo = null, ActivityInterval interval = ActivityInterval.Hour, Guid? userId = null);
        Task SaveActivity(int type, Guid? entityId = null, Guid? userId = null);
        Task<T> GetSetting<T>() where T: DataEntity, new();
        Task<EntityList<UniqueValue<T>>> GetUniqueValues<T>(ICRUDService service, Type type, string field, string search = null);
        Task<bool> EmailInUse(string email, Type type);
        Task<bool> UsernameInUse(string username);
        Task UpdateReport<T>(List<T> report);
        Task<EntityList<ReportTime>> GetReportGenerationTimes();
        Task UpdateLastReportTime(Type reportType);
        /// <summary>
        /// Unlike GetAllEntities, GetData&lt;T&gt; puts no constraint on T and takes raw SQL
        /// fragments for the select, from, where, group and order clauses, with start defaulting to
        /// 0 and total to null.
        /// </summary>
        Task<ListResult<T>> GetData<T>(ICRUDService service, bool includeDefaultType = true, string selectSql = null, string fromSql = null, string whereSql = null, string groupSql = null, string groupId = null, string orderSql = null, int start = 0, int? total = null);
    }
}
