/*
 * Builds and runs the SQL behind entity listings. GetAllEntities picks the table mapped to T, or
 * to the given parent property type, then fills one statement template twice. The first pass
 * counts matching rows and adjusts the total for Skip and Take. The second pass fetches the page,
 * turns each row into its concrete entity class and loads its children. Criteria, a search query
 * and a parent relationship each add joins and filters to the statement. Search hits go to
 * SearchResults with a score instead of Content.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Reflection.Emit;
using Halide;
using Garmerio.Core.Models;
using System.ComponentModel.DataAnnotations;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        #region Support Methods
        /// <summary>
        /// Selects which set of mapped types SqlTypes returns; GetAllEntities only asks for Data.
        /// </summary>
        public enum SqlTypeMode
        {
            Data,
            System,
            Report
        }
            
        /// <summary>
        /// Returns an empty ListResult without querying when no mapped type fits. On the second
        /// pass the criteria list passed in is extended in place, so a caller reusing that list
        /// sees the select criteria appended.
        /// </summary>
        public async Task<ListResult<T>> GetAllEntities<T>(ICRUDService service, List<QueryParameter> criteria = null, ListSettings listSettings = null, bool showDeleted = false, Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type parentPropertyType = null, string searchQuery = null, List<SearchField> searchFields = null, bool restrictProperties = true, bool allowDuplicates = false) where T : DataEntity, new() 
        {
            var listResult = new ListResult<T>()
            {
                Content = new EntityList<T>(allowDuplicates),
                SearchResults = new EntityList<SearchResult>()
            };

            // With parentPropertyType given, the table must be mapped to exactly that type.
            // Otherwise the first mapped type that equals T or is a base of T is used, so a
            // subclass reads its base type's table and is narrowed later by the EntityClass
            // filter.
            var sqlType = parentPropertyType != null ? SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => t.Type == parentPropertyType) : SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => typeof(T) == t.Type || typeof(T).IsSubclassOf(t.Type));
            
            if (sqlType == null)
                return listResult;
            
            // Both stay empty when no search is requested, which blanks placeholders 14 and 15 and
            // leaves ORDER BY to listSettings.
            var searchFilter = string.Empty;
            var sort = string.Empty;
            
            // Search needs both a query and fields. BuildSearchQuery returns a WHERE fragment and
            // a sort expression, which feed placeholders 14 and 15 and the ORDER BY.
            if (Halide.Strings.HasValue(searchQuery) && searchFields != null) {
                var searchParams = BuildSearchQuery(typeof(T), searchQuery, searchFields);
                searchFilter = searchParams.Item1;
                sort = searchParams.Item2;
            } 
            
            //We need to query twice: First to get the total results
            for (int mode = 0; mode < 2; mode++) {
                //Create the select settings
                var joinCriteria = string.Empty;
                var filterCriteria = string.Empty;
                var selectQuery = string.Empty;
                
                // Select criteria for T are added only on the row pass, so the count pass filters
                // on the caller's criteria alone.
                if (mode == 1) {
                    if (criteria != null)
                        criteria.AddRange(SqlService.GetSelectCriteria(typeof(T)));
                    else
                        criteria = SqlService.GetSelectCriteria(typeof(T));
                }
                
                if (criteria != null && criteria.Count > 0) {
                    // The eighth argument is true on the count pass. The returned join, filter and
                    // extra select fragments fill placeholders 17, 6 and 19.
                    var query = await BuildQuery("c", "s", "c", criteria, service, 0, false, mode == 0, showDeleted);
                    joinCriteria = query.Item1;
                    filterCriteria = query.Item2;
                    selectQuery = query.Item3;
                }

                // Paging applies only when listSettings is given; otherwise the row pass returns
                // every match with no ORDER BY. The row query is skipped for a page size of zero,
                // a Take of zero, or a Start at or past the adjusted total: TotalResults 10 and
                // Start 10 leave Content empty. The page is OFFSET Skip + Start and FETCH
                // PageSize, or fewer if Take runs out first: Take 25, Start 20, PageSize 10
                // fetches 5.
                if (mode == 1 && listSettings != null) {
                    if (listSettings.PageSize == 0)
                        break;
                    if (listSettings.Take != null && listSettings.Take == 0)
                        break;
                    if (listSettings.Start >= listResult.TotalResults)
                        break;
                }

                // VersionEverPublished is 1 when the activity log holds a Published entry for this
                // exact id and version. With a parentId, join 13 matches the parent id, matches
                // the parent version only for non-published services, and compares the property
                // name in lower case. Filter 18 drops a link when a later-created link exists from
                // the same parent to the same child that is undeleted at its current version, so
                // each child appears once through its newest link.
                var sqlFormat = @"SELECT " +
                (mode == 0 ? 
                    "COUNT(*) [Count] " : 
                    @"
                        DISTINCT
                        c.*, et.[EntityClass], s.*, {16}
                        (
                            SELECT 
                            (
                                CASE
                                    WHEN COUNT(*) > 0
                                    THEN CAST(1 as bit)
                                    ELSE CAST(0 as bit)
                                END
                            )
                            FROM [dbo].[{4}] a
                            WHERE a.[EntityId]=c.[Id] AND a.[EntityVersion]=c.[Version] AND a.[ActivityType]={5}
                        ) [VersionEverPublished]
                        {15}{19}
                        ") + 
                        @"
                    FROM [dbo].[{0}] c 
                    INNER JOIN [dbo].[{1}] s ON c.Id = s.EntityId AND c.[Version]={3} 
                    INNER JOIN [dbo].[{2}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    {13}
                    {17}
                    WHERE 1=1 {7} {6} {8} {9} {14} {18}
                    {10}
                    {11}
                    {12}
                    ";

                // Placeholder 3 joins on PublishedVersion for an IPublishedService and on
                // LatestVersion otherwise. Placeholder 9 restricts EntityClass to T's name only
                // when T is a subclass of the mapped type. ORDER BY uses the search sort
                // descending when searching, else listSettings.Sort if T has that property, else
                // LastUpdated, and adds [LastUpdated] DESC after a non-default column. For
                // example, Sort "Name" with SortAsc gives ORDER BY [Name] ASC, [LastUpdated] DESC.
                var sql = string.Format(
                    sqlFormat, 
                    sqlType.TableName, //0
                    settings.StatusTable, //1
                    settings.EntityLookupTable, //2
                    (service is IPublishedService ? "s.[PublishedVersion]" : "s.[LatestVersion]"),//3
                    settings.ActivityLogTable, //4
                    await GetSqlStringValue(ActivityType.Published, true), //5
                    filterCriteria, //6
                    (showDeleted ? "" : " AND s.[Deleted] = 0"), //7
                    string.Empty, //8
                    (typeof(T) == sqlType.Type || parentPropertyType != null ? string.Empty : $" AND et.[EntityClass]='{typeof(T).Name}'"), //9
                    mode == 1 && listSettings != null ? $"ORDER BY {(Halide.Strings.HasValue(sort) ? sort : $"[{((Halide.Strings.HasValue(listSettings.Sort) && listSettings.Sort != "LastUpdated" && typeof(T).GetProperty(listSettings.Sort) != null) ? listSettings.Sort : "LastUpdated")}]")} {(!Halide.Strings.HasValue(sort) && listSettings.SortAsc ? "ASC" : "DESC")}{((Halide.Strings.HasValue(sort) || (Halide.Strings.HasValue(listSettings.Sort) && listSettings.Sort != "LastUpdated" && typeof(T).GetProperty(listSettings.Sort) != null)) ? ", [LastUpdated] DESC" : string.Empty)}" : string.Empty, //10
                    mode == 1 && listSettings != null ? $"OFFSET {(listSettings.Skip + listSettings.Start)} ROWS" : string.Empty, //11
                    mode == 1 && listSettings != null ? $"FETCH NEXT {(listSettings.Take != null && listSettings.Take.Value - listSettings.Start < listSettings.PageSize ? listSettings.Take.Value - listSettings.Start : listSettings.PageSize)} ROWS ONLY" : string.Empty, //12
                    (parentId != null ? $"INNER JOIN [dbo].[{ settings.RelationshipTable }] r ON c.[Id]=r.[ChildId] AND c.[Version] = r.[ChildVersion] AND r.[ParentId]={await GetSqlStringValue(parentId.Value, true)}{((!(service is IPublishedService) && parentVersion != null) ? $" AND r.[ParentVersion]={await GetSqlStringValue(parentVersion.Value, true)}" : string.Empty)}{(Halide.Strings.HasValue(parentProperty) ? $" AND LOWER(r.[ParentProperty])={await GetSqlStringValue(parentProperty.ToLower(), true)}" : string.Empty)}" : string.Empty), //13
                    (Halide.Strings.HasValue(searchFilter) ? $" AND {searchFilter}" : string.Empty), //14
                    (Halide.Strings.HasValue(sort) ? $",{sort} [Score]" : string.Empty), //15
                    (parentId != null ? "r.[ParentId], r.[ParentVersion], r.[ParentProperty], r.[SortOrder]," : string.Empty), //16
                    joinCriteria, //17
                    (parentId != null ? $" AND (SELECT COUNT(*) FROM [dbo].[{ settings.RelationshipTable }] r2 INNER JOIN [dbo].[{ settings.StatusTable }] s2 ON s2.[EntityId]=r2.[ChildId] AND s2.[Deleted]=0 AND r2.[ChildVersion]=s2.[{ (service is IPublishedService ? "PublishedVersion" : "LatestVersion") }] WHERE r2.[ChildId]=r.[ChildId] AND r2.[ParentId]=r.[ParentId]{((!(service is IPublishedService) && parentVersion != null) ? $" AND r2.[ParentVersion]={await GetSqlStringValue(parentVersion.Value, true)}" : string.Empty)}{(Halide.Strings.HasValue(parentProperty) ? $" AND LOWER(r2.[ParentProperty])={await GetSqlStringValue(parentProperty.ToLower(), true)}" : string.Empty)} AND r2.[DateCreated]>r.[DateCreated]) = 0" : string.Empty), //18
                    selectQuery //19
                ); 

                // Each pass opens its own reader, and the count pass reads only the single Count
                // row.
                using (var reader = new DataReader(sql, settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                    if (mode == 0) {
                        if (reader.Read()) {
                            listResult.TotalResults = reader.GetValue<int>("Count");
                            // The count is reduced by Skip and capped at Take: 100 matches with
                            // Skip 10 and Take 50 give TotalResults 50, and Skip 120 gives 0.
                            if (listSettings != null) {
                                listResult.TotalResults = listSettings.Skip < listResult.TotalResults ? listResult.TotalResults - listSettings.Skip : 0;
                                listResult.TotalResults = (listSettings.Take == null || listSettings.Take.Value > listResult.TotalResults) ? listResult.TotalResults : listSettings.Take.Value;
                            }
                        }
                    } else {                    
                        while (reader.Read())
                        {
                            // The concrete class comes from the row's EntityClass name matched
                            // against Types. Rows whose class is not found there are skipped
                            // without error.
                            Type type = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == reader.GetString("EntityClass"));
                            if (type != null)
                            {
                                var entity = await PopulateEntityFromReader<T>(type, reader, service: service);
                                
                                // Children are loaded with zero levels. List mode is on unless
                                // listSettings is given with UseListMode off.
                                await PopulateChildren(entity, 0, 0, service: service, showDeleted: showDeleted, restrictProperties: restrictProperties, listMode: (listSettings == null || listSettings.UseListMode));
                                
                                // While searching, hits go only to SearchResults with their Score
                                // and Content stays empty. Otherwise rows go to Content, which was
                                // created with the allowDuplicates flag.
                                if (Halide.Strings.HasValue(searchFilter)) {
                                    ((EntityList<SearchResult>)listResult.SearchResults).Add(new SearchResult() {
                                        Entity = entity,
                                        Score = reader.GetValue<int>("Score")
                                    });
                                } else {
                                    ((EntityList<T>)listResult.Content).Add(entity);
                                }
                            }
                        }
                    }
                }
            }

            return listResult;
        }
        #endregion
    }
}
