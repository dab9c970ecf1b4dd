/*
 * Defines the data service contract for one entity type T. It covers versioned reads and writes,
 * delete and undelete, parent and child relationships, lineage and search. It also covers meta
 * operations for fields, URLs, activity logs, settings with a cache, reports and queries built
 * from SQL fragments. Several entity methods take a type parameter S constrained to T, so a
 * service built for a base type also serves its subclasses.
 */
using Garmerio.Core.Models;
using Halide;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface IDataService<T> : ICRUDService where T : DataEntity, new()
    {
        #region Entity Read/Write Methods
        /// <summary>
        /// S must be T or a subclass with a parameterless constructor. Version, levels,
        /// relationship types, load types and criteria are optional, and showDeleted defaults to
        /// false.
        /// </summary>
        Task<S> GetById<S>(Guid id, Guid? version = null, int levels = 0, RelationshipType relationshipTypes = RelationshipType.All, Type[] loadTypes = null, Dictionary<string, object> criteria = null, bool showDeleted = false) where S : T, new();
        Task<EntityList<DataEntity>> GetAllVersions(Guid id, int levels = 0);

        Task<long> GetCount<S>() where S : T, new();
        /// <summary>
        /// Unlike GetById, S here is only constrained to DataEntity, so this service can list
        /// entity types outside T. The parent arguments narrow the list to entities linked under
        /// one parent.
        /// </summary>
        Task<ListResult<S>> GetAll<S>(List<QueryParameter> criteria = null, ListSettings listSettings = null, bool showDeleted = false, Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type parentPropertyType = null, string searchQuery = null, List<SearchField> searchFields = null, bool restrictProperties = true, bool allowDuplicates = false) where S : DataEntity, new();

        /// <summary>
        /// Save needs S to derive from T but, unlike the read methods, does not require a
        /// parameterless constructor.
        /// </summary>
        Task Save<S>(S entity, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity) where S : T;
        Task Delete(DataEntity entity, Guid? userId = null);
        Task Delete(Guid id, Guid? userId = null);
        Task DeleteAll(Guid[] ids, Guid? userId = null);
        Task Undelete(DataEntity entity, Guid? userId = null);
        Task Undelete(Guid id, Guid? userId = null);

        Task AddRelationship(DataEntity parent, DataEntity child, string parentProperty, RelationshipType relationshipType = RelationshipType.Entity, int sortOrder = 0);
        Task RemoveRelationship(DataEntity parent, DataEntity child);
        Task SortChildren(DataEntity parent);

        /// <summary>
        /// These have the same signatures as the ICRUDService members. Redeclaring them hides the
        /// inherited pair for callers typed as IDataService&lt;T&gt;.
        /// </summary>
        Task<EntityList<S>> GetListById<S>(Guid id) where S : DataEntity, new();
        Task<EntityList<S>> GetChildren<S>(Guid parentId, Guid parentVersion, string parentProperty, int levels = 0, bool showDeleted = false) where S : DataEntity, new();
        Task<S> Create<S>() where S : T;

        Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor);
        Task<EntityList<Content>> GetContentLineage(Guid id);
        Task<EntityList<DataEntity>> GetAncestors(Guid entityId);

        Task<EntityList<SearchResult>> Search<S>(List<SearchField> fields, string query, Guid? parentId = null, string parentProperty = null) where S : T, new();
        #endregion

        #region Meta Methods
        Task UpdateField(Guid id, string field, object value);
        Task AddToField(Guid id, string field, int amount);

        Task<string> GetRootUrl(Guid id);
        Task<Guid?> GetIdByUrl(string url);

        Task<ActivityResult> GetActivity(List<int> types, Type entityType = null, DateTime? dateFrom = null, DateTime? dateTo = null, ActivityInterval interval = ActivityInterval.Day, Guid? userId = null);
        Task SaveActivity(int type, Guid? entityId = null, Guid? userId = null);

        /// <summary>
        /// Settings are read per type, and ClearSettingCache takes a Type, so cache clearing
        /// targets one setting type at a time.
        /// </summary>
        Task<S> GetSetting<S>() where S : DataEntity, new();
        void ClearSettingCache(Type type);

        Task<EntityList<UniqueValue<S>>> GetUniqueValues<S>(Type type, string field, string search = null);
        Task<bool> EmailInUse(string email, Type type);
        Task<bool> UsernameInUse(string username);

        Task UpdateReport<S>(List<S> report);
        Task ClearData(params Type[] types);

        Task<EntityList<ReportTime>> GetReportGenerationTimes();
        Task UpdateLastReportTime(Type reportType);

        /// <summary>
        /// Takes SQL clause fragments as strings, plus a start row and an optional total.
        /// </summary>
        Task<ListResult<S>> GetData<S>(bool includeDefaultType = true, string selectSql = null, string fromSql = null, string whereSql = null, string groupSql = null, string groupId = null, string orderSql = null, int start = 0, int? total = null);

        Task<DataEntity> CloneEntity(Guid id, string name = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.Entity);
        #endregion
    }
}
