/*
 * Loads entities and related lookups from SQL Server. GetEntity reads the entity's class name from
 * the status and lookup tables and resolves it to a registered type. It then queries that type's
 * data table, with optional joins built from GetSelectCriteria, and passes the first row to
 * PopulateEntityFromReader. PopulateEntityFromReader copies columns onto properties by reflection,
 * then calls InitializeEntityObjects to set up child containers and, when filling is requested,
 * attach child stubs read from the relationship table. Services implementing IPublishedService
 * read each entity's PublishedVersion; any other service reads LatestVersion.
 */
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static Halide.DataReader;

namespace Garmerio.Core.Services
{
	public partial class SqlService : ISqlService
	{
		/// <summary>
		/// Creates an instance of the runtime type, which may be a subclass of T, and matches each
		/// column to a public or non-public property of the same name. Properties marked Password
		/// are never set, and their columns are also kept out of AdditionalFields because that
		/// branch runs only when no property matched.
		/// </summary>
		private async Task<T> PopulateEntityFromReader<T>(Type type, DataReader reader, ICRUDService service, bool fillEntities = true)
        {
			var entity = (T)Activator.CreateInstance(type);
			foreach (var col in reader.GetColumns())
            {
				var prop = type.GetProperty(col.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
				if (prop != null && !(prop.GetCustomAttributes(typeof(Password), false)?.Any() ?? false))
				{
					// PropertyItem and PropertyList properties do not take a column value here, so
					// a same-named column is dropped.
					if (prop.PropertyType.IsGenericType && (prop.PropertyType.GetGenericTypeDefinition() == typeof(PropertyItem<>) || prop.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>)))
					{

					}
					else
					{
						var val = await GetTypeValue(col.Value, prop.PropertyType);

						// For published reads, route links inside string values are replaced with
						// public URLs. In "see /route/x/{guid}", the whole "/route/x/{guid}" match
						// becomes UrlMap[guid]. Matches whose last segment is not a GUID, or whose
						// GUID is not in UrlMap, are left as they are.
						if (val != null && prop.PropertyType == typeof(string) && service is IPublishedService)
						{
							foreach (Match match in Regex.Matches((string)val, @"\/route\/[a-z0-9]+\/([a-z0-9\-]+)", RegexOptions.IgnoreCase))
							{
								if (Guid.TryParse(match.Groups[1].Value, out Guid id))
								{
									if (UrlMap.ContainsKey(id))
									{
										val = ((string)val).Replace(match.Value, UrlMap[id]);
									}
								}
							}
						}
						else
						{
							// A null read into a value-type property becomes that type's default,
							// for example 0 for an int column that held NULL.
							if (val == null && prop.PropertyType.IsValueType)
							{
								val = Activator.CreateInstance(prop.PropertyType);
							}
						}
						prop.SetValue(entity, val);
					}
				}
				else
                {
					// Columns with no matching property go into AdditionalFields on DataEntity
					// types, with DBNull stored as null. If a column name repeats, only the first
					// value is kept.
					if (prop == null && (type == typeof(DataEntity) || type.IsSubclassOf(typeof(DataEntity))))
					{
						var e = (DataEntity)(object)entity;
						if (!e.AdditionalFields.ContainsKey(col.Key))
                        {
							e.AdditionalFields.Add(col.Key, (col.Value == DBNull.Value) ? null : col.Value);
                        }
                    }
				}
			}
			// Media URLs are derived from the id with its hyphens removed. With no template, id X
			// and Filename "a.jpg" give "/{MediaDirectory}/X/X.jpg", because the folder and the
			// file name are the same string. With a template, only "{id}" is substituted. Either
			// way, Id must have been filled from a column first.
			if (type.IsSubclassOf(typeof(Media)))
            {
				var media = (Media)(object)entity;
				if (string.IsNullOrEmpty(settings.MediaUrlTemplate))
				{
					var folder = media.Id.Value.ToString().Replace("-", string.Empty);
					var file = media.Id.Value.ToString().Replace("-", string.Empty);
					var fileType = Path.GetExtension(media.Filename);
					media.Url = $"/{settings.MediaDirectory}/{folder}/{file}{fileType}";
				}
				else
				{
					media.Url = settings.MediaUrlTemplate.Replace("{id}", media.Id.Value.ToString().Replace("-", ""));
				}
			}
			// Child containers are prepared last, after Id and Version have been read, because the
			// relationship queries and the container constructors both use them.
			if (type == typeof(DataEntity) || type.IsSubclassOf(typeof(DataEntity)))
			{
				await InitializeEntityObjects((DataEntity)(object)entity, service, fillEntities);
			}
			return entity;
		}
		/// <summary>
		/// Runs two passes over the entity's properties: first the list-type content properties,
		/// then the single-item content properties. Each pass either creates the container or
		/// reparents an existing one, then optionally loads child stubs into it.
		/// </summary>
		private async Task InitializeEntityObjects(DataEntity entity, ICRUDService service, bool fillEntities = true)
		{
			var properties = await GetListContentProperties(entity.GetType());
			foreach (var property in properties)
			{
				var childType = property.PropertyType.GetGenericArguments()[0];

				var value = property.GetValue(entity);
				if (value == null)
				{
					// Binds the service's GetChildren<childType> as a Func<Guid, Guid, string,
					// int, bool, Task<EntityList<childType>>>. The container receives this
					// delegate together with the parent id, version and property name, so it can
					// fetch its children through the service later.
					Delegate action = Delegate.CreateDelegate(typeof(Func<,,,,,>).MakeGenericType(typeof(Guid), typeof(Guid), typeof(string), typeof(Int32), typeof(bool), typeof(Task<>).MakeGenericType(typeof(EntityList<>).MakeGenericType(childType))), service, service.GetType().GetMethod("GetChildren").MakeGenericMethod(childType));

					value = Activator.CreateInstance(property.PropertyType, new object[] { action, entity.Id, entity.Version, property.Name });
					property.SetValue(entity, value);
				}
				else
				{
					// An existing container is pointed at this entity so that its parent id,
					// version and property name match the entity just read.
					property.PropertyType.GetProperty("ParentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, entity.Id);
					property.PropertyType.GetProperty("ParentVersion", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, entity.Version);
					property.PropertyType.GetProperty("ParentProperty", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, property.Name);
				}
				// Child stubs are loaded only when requested and when the parent has both Id and
				// Version; GetEntity passes true only for levels == 0.
				if (fillEntities && entity.Id.HasValue && entity.Version.HasValue)
				{
					// Joining status on PublishedVersion or LatestVersion keeps only the child
					// version that is current for this service, and deleted children are excluded.
					var sql = $@"
                            SELECT et.EntityClass, r.[ChildId], r.[ChildVersion], r.[SortOrder]
                            FROM [dbo].[{settings.RelationshipTable}] r
                            INNER JOIN [dbo].[{settings.StatusTable}] s ON r.[ChildId] = s.[EntityId] AND r.[ChildVersion]=s.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")}
                            INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                            WHERE s.[Deleted] = 0 AND r.[ParentId]={await GetSqlStringValue(entity.Id.Value, true)} AND r.[ParentVersion]={await GetSqlStringValue(entity.Version.Value, true)} AND r.[ParentProperty]={await GetSqlStringValue(property.Name, true)}
                            ";
					using var reader = new DataReader(sql, settings.ConnectionString, null);
					await reader.ExecuteAsync();
					while (reader.Read())
					{
						var type = reader["EntityClass"];
						// EntityClass is matched against registered types by simple Name. Unknown
						// names, and types that are neither childType nor derived from it, are
						// skipped.
						var entityType = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == type);
						if (entityType != null)
						{
							if (entityType == childType || entityType.IsSubclassOf(childType))
							{
								// Each child is a stub carrying only id, version, parent property,
								// sort order and relationship type. Add is called with false as
								// its second argument.
								var data = (DataEntity)Activator.CreateInstance(entityType);
								data.Id = Guid.Parse(reader["ChildId"]);
								data.Version = Guid.Parse(reader["ChildVersion"]);
								data.ParentProperty = property.Name;
								data.SortOrder = reader.GetValue<int>("SortOrder");
								// The relationship type comes from the container's generic
								// definition: PropertyList<> gives Property, PointerList<> gives
								// Pointer, and EntityList<> or anything else gives Entity.
								data.RelationshipType = property.PropertyType.GetGenericTypeDefinition() == typeof(EntityList<>) ? RelationshipType.Entity : property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>) ? RelationshipType.Property : property.PropertyType.GetGenericTypeDefinition() == typeof(PointerList<>) ? RelationshipType.Pointer : RelationshipType.Entity;
								property.PropertyType.GetMethod("Add", new Type[] { childType, typeof(bool) }).Invoke(value, new object[] { data, false });
							}
						}
					}
				}
			}
			properties = await GetSingleContentProperties(entity.GetType());
			foreach (var property in properties)
			{
				var childType = property.PropertyType.GetGenericArguments()[0];

				var value = property.GetValue(entity);
				if (value == null)
				{
					Delegate action = Delegate.CreateDelegate(typeof(Func<,,,,,>).MakeGenericType(typeof(Guid), typeof(Guid), typeof(string), typeof(Int32), typeof(bool), typeof(Task<>).MakeGenericType(typeof(EntityList<>).MakeGenericType(childType))), service, service.GetType().GetMethod("GetChildren").MakeGenericMethod(childType));

					value = Activator.CreateInstance(property.PropertyType, new object[] { action, entity.Id, entity.Version, property.Name });
					property.SetValue(entity, value);
				}
				else
				{
					property.PropertyType.GetProperty("ParentId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, entity.Id);
					property.PropertyType.GetProperty("ParentVersion", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, entity.Version);
					property.PropertyType.GetProperty("ParentProperty", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, property.Name);
				}
				if (fillEntities && entity.Id.HasValue && entity.Version.HasValue)
				{
					// Single children are loaded only if childType maps to a data table. The extra
					// join on that table means a child counts only if it has a row at its current
					// version.
					var type = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => childType == t.Type || childType.IsSubclassOf(t.Type));
					if (type != null)
					{
						var sql = $@"
                                SELECT et.[EntityClass], r.[ChildId], r.[ChildVersion], r.[SortOrder]
                                FROM [dbo].[{settings.RelationshipTable}] r
                                INNER JOIN [dbo].[{settings.StatusTable}] s ON r.[ChildId] = s.[EntityId] AND r.[ChildVersion]=s.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")}
                                INNER JOIN [dbo].[{type.TableName}] c ON s.[EntityId] = c.[Id] AND c.[Version]=s.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")}
                                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                                WHERE s.[Deleted] = 0 AND r.[ParentId]={await GetSqlStringValue(entity.Id.Value, true)} AND r.[ParentVersion]={await GetSqlStringValue(entity.Version.Value, true)} AND r.[ParentProperty]={await GetSqlStringValue(property.Name, true)}
                                ";
						using var reader = new DataReader(sql, settings.ConnectionString, null);
						await reader.ExecuteAsync();
						while (reader.Read())
						{
							var typeName = reader["EntityClass"];
							var entityType = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == typeName);
							if (entityType != null)
							{
								if (entityType == childType || entityType.IsSubclassOf(childType))
								{
									var data = (DataEntity)Activator.CreateInstance(entityType);
									data.Id = Guid.Parse(reader["ChildId"]);
									data.Version = Guid.Parse(reader["ChildVersion"]);
									data.ParentProperty = property.Name;
									data.SortOrder = reader.GetValue<int>("SortOrder");
									data.RelationshipType = property.PropertyType.GetGenericTypeDefinition() == typeof(EntityList<>) ? RelationshipType.Entity : property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>) ? RelationshipType.Property : property.PropertyType.GetGenericTypeDefinition() == typeof(PointerList<>) ? RelationshipType.Pointer : RelationshipType.Entity;
									// The first matching row becomes the container's Entity and
									// the loop stops; the query has no ORDER BY, so with several
									// rows the database decides which one wins.
									property.PropertyType.GetProperty("Entity", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(value, data);
									break;
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Looks up an entity id by URL, lowercasing the input before comparing it to the status
		/// table. Returns null when no row matches; when several match, TOP 1 without ordering
		/// picks one.
		/// </summary>
		public async Task<Guid?> GetIdByUrl(string url)
		{
			Guid? id = null;
			var sql = $@"
                SELECT TOP 1 s.[EntityId]
                FROM [dbo].[{settings.StatusTable}] s
                WHERE s.[Url] = {await GetSqlStringValue(url.ToLower(), true)};
                ";
			using var reader = new DataReader(sql, settings.ConnectionString, null);
			await reader.ExecuteAsync();
			if (reader.Read())
			{
				id = reader.GetValue<Guid>("EntityId");
			}
			return id;
		}
		/// <summary>
		/// Checks every data table whose type is the given type or one of its bases, stopping at
		/// the first table with a hit. The comparison ignores case because both sides are
		/// lowercased. Deleted entities are ignored, and because status is joined on Id only, any
		/// stored version row counts.
		/// </summary>
		public async Task<bool> EmailInUse(string email, Type type)
		{
			bool inUse = false;
			foreach (var t in SqlTypes(SqlTypeMode.Data).Where(t => type == t.Type || type.IsSubclassOf(t.Type)))
			{
				// In a base type's table, rows are narrowed to the requested class name; in the
				// exact type's own table, no narrowing is needed.
				var typeCriteria = (type == t.Type) ? string.Empty : $"AND et.[EntityClass] = {await GetSqlStringValue(type.Name, true)}";
				var sql = $@"
                    SELECT COUNT(*) [Count]
                    FROM [dbo].[{t.TableName}] c
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON s.[EntityId] = c.[Id]
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    WHERE s.[Deleted] = 0 AND LOWER(c.[Email]) = {await GetSqlStringValue(email.ToLower(), true)} {typeCriteria}
                    ";
				using var reader = new DataReader(sql, settings.ConnectionString, null);
				await reader.ExecuteAsync();
				if (reader.Read())
				{
					if (reader.Value<int>("Count") > 0)
					{
						// Already in use.
						inUse = true;
						break;
					}
				}
			}
			return inUse;
		}
		/// <summary>
		/// Searches every data table whose type is User or assignable to it, ignoring case and
		/// deleted entities, and stops at the first hit.
		/// </summary>
		public async Task<bool> UsernameInUse(string username)
		{
			bool inUse = false;
			foreach (var t in SqlTypes(SqlTypeMode.Data).Where(t => typeof(User).IsAssignableFrom(t.Type)))
			{
				var sql = $@"
                    SELECT COUNT(*) [Count]
                    FROM [dbo].[{t.TableName}] c
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON s.[EntityId] = c.[Id]
                    WHERE s.[Deleted] = 0 AND LOWER(c.[Username]) = {await GetSqlStringValue(username.ToLower(), true)}
                    ";
				using var reader = new DataReader(sql, settings.ConnectionString, null);
				await reader.ExecuteAsync();
				if (reader.Read())
				{
					if (reader.Value<int>("Count") > 0)
					{
						// Already in use.
						inUse = true;
						break;
					}
				}
			}
			return inUse;
		}
		/// <summary>
		/// Runs two queries. The first resolves the entity's stored class name, and the second
		/// reads the row from that class's data table. With showDeleted false, a deleted entity
		/// gives null. relationshipTypes, loadTypes and levels are passed on to PopulateChildren.
		/// </summary>
		public async Task<T> GetEntity<T>(Guid id, ICRUDService service, Guid? version = null, int levels = 0, RelationshipType relationshipTypes = (RelationshipType.Entity | RelationshipType.Property | RelationshipType.Pointer), Type[] loadTypes = null, Dictionary<string, object> criteria = null, bool showDeleted = false) where T : DataEntity, new()
		{
			T entity = null;
			string type = null;
			var sql = $@"
                SELECT TOP 1 et.[EntityClass]
                FROM [dbo].[{settings.StatusTable}] s
                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.EntityTypeId = et.EntityTypeId
                WHERE s.[EntityId]={await GetSqlStringValue(id, true)} {(showDeleted ? "" : " AND s.[Deleted]=0")}
                ";
			using (var reader = new DataReader(sql, settings.ConnectionString, null))
			{
				await reader.ExecuteAsync();
				if (reader.Read())
				{
					type = reader.GetString("EntityClass");
				}
			}
			if (!string.IsNullOrEmpty(type))
			{
				var entityType = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == type);
				if (entityType != null)
				{
					// The stored type may be T itself, a subclass of T, or a base of T.
					if (entityType == typeof(T) || entityType.IsSubclassOf(typeof(T)) || typeof(T).IsSubclassOf(entityType))
					{
						string joinCriteria = string.Empty;
						string filterCriteria = string.Empty;
						string selectQuery = string.Empty;
						// Attribute-driven select links become extra joins, filters and selected
						// columns; when the type has none, all three stay empty.
						var selectCriteria = GetSelectCriteria(entityType);
						if (selectCriteria != null && selectCriteria.Count > 0)
						{
							var query = await BuildQuery("c", "s", "c", selectCriteria, service, 0, false, false, false);
							joinCriteria = query.Item1;
							filterCriteria = query.Item2;
							selectQuery = query.Item3;
						}
						var sqlType = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => entityType == t.Type || entityType.IsSubclassOf(t.Type));
						if (sqlType != null)
						{
							// Picks the requested version, or otherwise the published or latest
							// version depending on the service. VersionEverPublished is true when
							// the activity log has a Published entry for this exact id and
							// version. SortOrder comes from the newest Entity relationship row
							// where this version is the child. Each criteria pair adds "AND [key]
							// = value"; the async lambdas are awaited through Result.
							sql = $@"
                            SELECT TOP 1 c.*, s.*, r.[SortOrder],
                            (
                                SELECT 
                                (
                                    CASE
                                        WHEN COUNT(*) > 0
                                        THEN CAST(1 as bit)
                                        ELSE CAST(0 as bit)
                                    END
                                )
                                FROM [dbo].[{settings.ActivityLogTable}] a
                                WHERE a.[EntityId]=c.[Id] AND a.[EntityVersion]=c.[Version] AND a.[ActivityType]={await GetSqlStringValue(ActivityType.Published, true)}
                            ) [VersionEverPublished]  
                            {selectQuery}
                            FROM [dbo].[{sqlType.TableName}] c 
                            INNER JOIN [dbo].[{settings.StatusTable}] s ON c.Id = s.EntityId AND c.[Version]={(version == null ? (service is IPublishedService ? "s.[PublishedVersion]" : "s.[LatestVersion]") : await GetSqlStringValue(version, true))} 
                            LEFT JOIN [dbo].[{settings.RelationshipTable}] r ON r.[ChildId]=c.[Id] AND r.[ChildVersion]=c.[Version] AND r.[RelationshipType]={await GetSqlStringValue(RelationshipType.Entity, true)}
                            {joinCriteria}
                            WHERE c.[Id]={await GetSqlStringValue(id, true)} {((showDeleted) ? "" : " AND s.[Deleted]=0")} {filterCriteria} {((criteria != null) ? string.Join("", (criteria.Select(async c => $" AND [{c.Key}] = {await GetSqlStringValue(c.Value, true)}")).Select(t => t.Result))
													: string.Empty
													)}
                            ORDER BY r.[DateCreated] DESC;
                            ";
							using (var reader = new DataReader(sql, settings.ConnectionString, null))
							{
								await reader.ExecuteAsync();
								if (reader.Read())
								{
									// Child stubs are attached here only at levels == 0; for
									// deeper loads, PopulateChildren does the work.
									entity = await PopulateEntityFromReader<T>(entityType, reader, service, (levels == 0));

									if (entity is Content content)
                                    {
										// Content entities also get ParentUrl from GetRootUrl
										// using their id.
										content.ParentUrl = await GetRootUrl(entity.Id.Value);
                                    }
								}
							}
							// levels is passed twice, once as the starting depth and once as the
							// remaining depth, so child loading starts from the requested depth.
							await PopulateChildren(entity, levels, levels, service, relationshipTypes, loadTypes, showDeleted, false, false);
						}
					}
				}
			}
			return entity;
		}
		/// <summary>
		/// Builds one QueryParameter for each SelectLink property that has at least one SelectField
		/// with the same RelatedObject; links without fields are skipped. For example, link Owner
		/// with RelatedField Id, plus field OwnerName with RelatedField Name, gives Field "Owner",
		/// RelatedField "Id" and SelectFields { Name: OwnerName }.
		/// </summary>
		private static List<QueryParameter> GetSelectCriteria(Type type)
		{
			var list = new List<QueryParameter>();
			foreach (var selectLink in (type.GetProperties()).Where(p => p.GetCustomAttribute<SelectLink>(true) != null))
			{
				var selectFields = type.GetProperties().Where(p => p.GetCustomAttribute<SelectField>(true) != null && p.GetCustomAttribute<SelectField>(true).RelatedObject == selectLink.GetCustomAttribute<SelectLink>(true).RelatedObject);
				if (selectFields.Any())
				{
					var link = selectLink.GetCustomAttribute<SelectLink>(true);
					var query = new QueryParameter()
					{
						RelatedObject = link.RelatedObject,
						RelatedOperator = RelatedOperator.ContainsAll,
						Field = selectLink.Name,
						RelatedField = link.RelatedField,
						SelectFields = new Dictionary<string, string>()
					};
					foreach (var select in selectFields)
					{
						// SelectFields is keyed by the related field, so two SelectField
						// properties naming the same related field make Dictionary.Add throw.
						query.SelectFields.Add(select.GetCustomAttribute<SelectField>(true).RelatedField, select.Name);
					}
					list.Add(query);
				}
			}
			return list;
		}
	}
}
