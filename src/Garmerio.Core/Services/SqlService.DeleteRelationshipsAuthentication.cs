/*
 * Builds T-SQL batches as strings or StringBuilders and runs them through DataReader against
 * settings.ConnectionString, covering publish-state propagation down the relationship tree, soft
 * delete and undelete with activity logging, relationship upserts and removal, and token-based
 * user authentication. SetDescendantPublishStatus and DeleteDescendantProperties run their own
 * lookup queries immediately but only append their write statements to the caller's builder, so
 * nothing they produce takes effect until the caller executes that builder. Values are formatted
 * through GetSqlStringValue, and table names come from settings or the resolved SQL type.
 */
using Garmerio.Core.Models;
using Halide;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        #region Private Region

        private async Task SetDescendantPublishStatus(Guid id, bool published, StringBuilder sql, List<Guid> processedEntities, string urlVar = "Url", bool includeChildren = false, bool process = true, Guid? userId = null, int level = 1, int maxLevels = 99, bool onlyAlreadyPublished = false)
        {
            // made it this far?
            if (level > maxLevels) return;

            // find children
            var sqlString = $@"
                SELECT r.[ChildId], r.[RelationshipType], r.[ParentVersion]
                FROM [dbo].[{settings.RelationshipTable}] r
                INNER JOIN [dbo].[{settings.StatusTable}] s ON r.[ParentId] = s.[EntityId] AND r.[ParentVersion] = s.[LatestVersion]
                WHERE s.[EntityId] = {await GetSqlStringValue(id)} AND r.[RelationshipType] != {await GetSqlStringValue(RelationshipType.Pointer)} {(onlyAlreadyPublished ? "AND s.[PublishedVersion] IS NOT NULL" : string.Empty)}
                ";

            // The query skips Pointer relationships. With onlyAlreadyPublished, the filter applies
            // to the parent's status row, so a never-published parent yields no rows at all.
            using (var reader = new DataReader(sqlString, settings.ConnectionString))
            {
                await reader.ExecuteAsync();

                // The join pins the parent to its LatestVersion, so every row carries the same
                // ParentVersion, and reading it once is enough for the cleanup after the loop.
                Guid? parentVersion = null;
                // Entity children replace urlVar with their own variable, so the parent's variable
                // is kept here to reset urlVar for each sibling.
                string parentUrlVar = urlVar;

                while (reader.Read())
                {
                    // each child's URL starts from its parent's
                    urlVar = parentUrlVar;
                    var childId = Guid.Parse(reader["ChildId"]);

                    // This is captured before the duplicate check, so parentVersion is set even if
                    // the first child was already processed elsewhere.
                    if (!parentVersion.HasValue)
                    {
                        parentVersion = Guid.Parse(reader["ParentVersion"]);
                    }

                    // add to processed entities
                    if (processedEntities.Contains(childId)) continue;
                    // A child already reached through another path or a cycle is skipped entirely,
                    // so each entity is updated once per batch and its URL variable is declared
                    // once.
                    processedEntities.Add(childId);

                    var relationshipType = (RelationshipType)reader.GetValue<int>("RelationshipType");

                    // calculate page URL if was page relationship
                    if (relationshipType == RelationshipType.Entity)
                    {
                        // Builds a batch-unique variable name from the child id with dashes
                        // removed. For example, 0f8fad5b-d9cb-469f-a165-70867728950e becomes
                        // Url0f8fad5bd9cb469fa16570867728950e.
                        var newUrlVar = "Url" + childId.ToString().Replace("-", "").ToLower();
                        // The child URL is the parent variable plus '/' and the slug, or the
                        // parent URL unchanged when the slug is null or empty. For example,
                        // @Url='/blog' with slug 'post' gives '/blog/post'. LatestSlug is used
                        // only when includeChildren, process and published are all true, because
                        // that slug is about to become the published one; otherwise PublishedSlug
                        // is used.
                        sql.Append($"DECLARE @{newUrlVar} nvarchar(max) = (SELECT TOP 1 @{urlVar} + (CASE WHEN {(includeChildren & process & published ? "[LatestSlug]" : "[PublishedSlug]")} IS NULL OR {(includeChildren & process & published ? "[LatestSlug]" : "[PublishedSlug]")}='' THEN '' ELSE '/' + {(includeChildren & process & published ? "[LatestSlug]" : "[PublishedSlug]")} END) FROM [dbo].[{settings.StatusTable}] WHERE [EntityId] = {await GetSqlStringValue(childId)});");
                        // Descendants of this child build their URLs from the child's variable
                        // instead of the parent's.
                        urlVar = newUrlVar;
                    }

                    // process
                    if (process)
                    {
                        // process children etc
                        if (includeChildren || relationshipType == RelationshipType.Property)
                        {
                            // Publishing copies the Latest columns into the Published columns, and
                            // unpublishing nulls them. Url receives the computed variable only for
                            // Entity children being published; property children, unpublished
                            // entries and entries with an empty LatestSlug get ''.
                            sql.Append($@"
                            UPDATE [dbo].[{settings.StatusTable}] 
                            SET [PublishedVersion]={(published ? "[LatestVersion]" : "null")}, [PublishedSlug]={(published ? "[LatestSlug]" : "null")}, [PublishedName]={(published ? "[LatestName]" : "null")}, [Url]=(CASE WHEN [LatestSlug] IS NULL OR [LatestSlug]='' THEN '' ELSE {(relationshipType == RelationshipType.Entity && published ? "@" + urlVar : "''")} END) 
                            WHERE [EntityId]={await GetSqlStringValue(childId)};
                            ");

                            // One Published or Unpublished log row is written per processed child,
                            // recording its LatestVersion.
                            if (userId != null)
                            {
                                sql.Append($@"
                                INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                                SELECT newid(), {await GetSqlStringValue(published ? ActivityType.Published : ActivityType.Unpublished)}, getutcdate(), {await GetSqlStringValue(userId)}, [EntityId], [EntityTypeId], [LatestVersion]
                                FROM [dbo].[{settings.StatusTable}]
                                WHERE [EntityId]={await GetSqlStringValue(childId)};
                                ");
                            }

                            // The continue skips the URL-only branch below, so the Url just
                            // written is not overwritten by the published-slug rule.
                            await SetDescendantPublishStatus(childId, published, sql, processedEntities, urlVar, includeChildren, process, userId, level + 1, maxLevels, onlyAlreadyPublished);
                            continue;
                        }
                    }

                    // continue recursion
                    if (relationshipType == RelationshipType.Entity)
                    {
                        // This branch is reached when process is false, or when neither
                        // includeChildren is set nor the child is a Property. The Url is refreshed
                        // from the already-published state, and becomes '' if the child is
                        // unpublished or has no published slug. Property children on this path get
                        // no update and no recursion.
                        sql.Append($@"
                            UPDATE [dbo].[{settings.StatusTable}] 
                            SET [Url]=(CASE WHEN [PublishedVersion] IS NULL OR [PublishedSlug] IS NULL OR [PublishedSlug]='' THEN '' ELSE @{urlVar} END) 
                            WHERE [EntityId]={await GetSqlStringValue(childId)};
                            ");

                        // Passing process false means deeper descendants only get their URLs
                        // recomputed; their publish state is left unchanged.
                        await SetDescendantPublishStatus(childId, published, sql, processedEntities, urlVar, includeChildren, false, userId, level + 1, maxLevels, onlyAlreadyPublished);
                    }
                }

                // Soft-deletes property children of id that are linked by some relationship row
                // but have none in the latest parent version. In other words, these are properties
                // dropped from the newest version. The step runs only if the lookup returned at
                // least one row, so a parent with no non-pointer children in its latest version is
                // left alone.
                if (parentVersion.HasValue)
                {
                    sql.Append($@"
                        UPDATE s
                        SET s.[Deleted] = 1
                        FROM [dbo].[{settings.StatusTable}] s
                        INNER JOIN [dbo].[{settings.RelationshipTable}] r ON s.[EntityId] = r.[ChildId] AND r.[ParentId] = {await GetSqlStringValue(id)} AND r.[RelationshipType] = {await GetSqlStringValue(RelationshipType.Property)}
                        WHERE s.[Deleted] = 0 AND
                        (
                            SELECT COUNT(*)
                            FROM [dbo].[{settings.RelationshipTable}] r2
                            WHERE r2.[ChildId] = r.[ChildId] 
                            AND r2.[ParentId] = r.[ParentId] 
                            AND r2.[ParentVersion] = {await GetSqlStringValue(parentVersion)}
                            AND r2.[RelationshipType] = r.[RelationshipType]
                        ) = 0;
                        ");
                }
            }
        }

        /// <summary>
        /// Soft-deletes a single entity by setting its Deleted flag; children and relationships are
        /// not touched. The update and the optional log insert go to the server as one batch.
        /// </summary>
        public async Task Delete(Guid id, Guid? userId = null)
        {
            var sql = new StringBuilder();

            // delete status
            sql.Append($"UPDATE [dbo].[{settings.StatusTable}] SET [Deleted]=1 WHERE [EntityId]='{id}';");

            // log activity
            if (userId.HasValue)
            {
                // Because the log row is built with INSERT…SELECT from the status table, an id
                // with no status row logs nothing.
                sql.Append($@"
                    INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                    SELECT
                        newid(), {await GetSqlStringValue(ActivityType.Delete)}, getutcdate(), {await GetSqlStringValue(userId)}, [EntityId], [EntityTypeId], [LatestVersion]
                    FROM
                        [dbo].[{settings.StatusTable}]
                    WHERE
                        [EntityId]={await GetSqlStringValue(id)};
                    ");
            }

            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        /// <summary>
        /// Every id goes into a single batch: all updates come first, then all log inserts. A
        /// duplicated id produces repeated updates and one log row per occurrence, and an empty
        /// array still sends an empty batch to the DataReader.
        /// </summary>
        public async Task DeleteAll(Guid[] ids, Guid? userId = null)
        {
            var sql = new StringBuilder();

            // delete status
            foreach (var id in ids)
            {
                sql.Append($"UPDATE [dbo].[{settings.StatusTable}] SET [Deleted]=1 WHERE [EntityId]='{id}';");
            }

            // log activity
            if (userId.HasValue)
            {
                foreach (var id in ids)
                {
                    sql.Append($@"
                        INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                        SELECT
                            newid(), {await GetSqlStringValue(ActivityType.Delete)}, getutcdate(), {await GetSqlStringValue(userId)}, [EntityId], [EntityTypeId], [LatestVersion]
                        FROM
                            [dbo].[{settings.StatusTable}]
                        WHERE
                            [EntityId]={await GetSqlStringValue(id)};
                        ");
                }

            }

            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        /// <summary>
        /// Reverses Delete for one entity by clearing its Deleted flag and logging Undelete.
        /// Property descendants flagged by DeleteDescendantProperties stay deleted.
        /// </summary>
        public async Task Undelete(Guid id, Guid? userId = null)
        {
            var sql = new StringBuilder();

            // restore status
            sql.Append($"UPDATE [dbo].[{settings.StatusTable}] SET [Deleted]=0 WHERE [EntityId]='{id}';");

            // log activity
            if (userId.HasValue)
            {
                sql.Append($@"
                    INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                    SELECT
                        newid(), {await GetSqlStringValue(ActivityType.Undelete)}, getutcdate(), {await GetSqlStringValue(userId)}, [EntityId], [EntityTypeId], [LatestVersion]
                    FROM
                        [dbo].[{settings.StatusTable}]
                    WHERE
                        [EntityId]={await GetSqlStringValue(id)};
                    ");
            }

            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        /// <summary>
        /// Recursively soft-deletes the property children of the entity's latest version, appending
        /// to the caller's sql. Depth is fixed at 99 levels. There is no visited set, so an entity
        /// reachable along two property paths gets its statements appended twice.
        /// </summary>
        private async Task DeleteDescendantProperties(Guid id, StringBuilder sql, int level = 1, Guid? userId = null)
        {
            if (level > 99) return;

            // find children
            var sqlString = $@"
                SELECT r.[ChildId]
                FROM [dbo].[{settings.RelationshipTable}] r
                INNER JOIN [dbo].[{settings.StatusTable}] s ON r.[ParentId] = s.[EntityId] AND r.[ParentVersion] = s.[LatestVersion]
                WHERE s.[EntityId] = {await GetSqlStringValue(id)} AND r.[RelationshipType] = {await GetSqlStringValue(RelationshipType.Property)}
                ";

            // The child ids are buffered so the reader is disposed before the recursive calls open
            // readers of their own.
            var properties = new List<Guid>();
            using (var reader = new DataReader(sqlString, settings.ConnectionString))
            {
                await reader.ExecuteAsync();

                while (reader.Read())
                {
                    properties.Add(Guid.Parse(reader["ChildId"]));
                }
            }

            foreach (var childId in properties)
            {
                // delete status
                sql.Append($"UPDATE [dbo].[{settings.StatusTable}] SET [Deleted]=1 WHERE [EntityId]={await GetSqlStringValue(childId)};");

                // log activity
                if (userId.HasValue)
                {
                    sql.Append($@"
                        INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                        SELECT
                            newid(), {await GetSqlStringValue(ActivityType.Delete)}, getutcdate(), {await GetSqlStringValue(userId)}, [EntityId], [EntityTypeId], [LatestVersion]
                        FROM
                            [dbo].[{settings.StatusTable}]
                        WHERE
                            [EntityId]={await GetSqlStringValue(childId)};
                        ");
                }

                // The parent's delete is appended before its descendants', giving depth-first,
                // top-down order in the batch.
                await DeleteDescendantProperties(childId, sql, level + 1, userId);
            }
        }

        #endregion


        /// <summary>
        /// First saves the latest stored version of the parent through a type-specific service,
        /// then upserts one Entity relationship row per child found in the EntityList properties of
        /// the passed parent. Those rows are keyed to latestParent's Id and Version, while the
        /// child order values come from the passed parent.
        /// </summary>
        public async Task SortChildren(DataEntity parent, ICRUDService service)
        {
            // get latest version
            var latestParent = await GetEntity<DataEntity>(parent.Id.Value, service, relationshipTypes: RelationshipType.All);

            var updateParentService = GetServiceFromEntityType(parent);
            if (updateParentService != null)
            {
                // The Save overload is picked by name and a parameter count of six, then closed
                // over latestParent's runtime type so it matches the concrete entity class. It is
                // invoked reflectively and awaited as a Task.
                var saveParentMethod = updateParentService.GetType().GetMethods().Where(m => m.Name == "Save" && m.GetParameters().Length == 6).FirstOrDefault().MakeGenericMethod(latestParent.GetType());
                await (Task)saveParentMethod.Invoke(updateParentService, new object[] { latestParent, 0, null, null, null, RelationshipType.All });
            }

            // A single @count variable is declared once and reused by every child's check in the
            // batch.
            var sql = new StringBuilder("DECLARE @count int;");
            var hasChildren = false;

            foreach (var property in await GetListContentProperties(parent.GetType()))
            {
                var type = property.PropertyType.GetGenericArguments()[0];

                var list = property.GetValue(parent);
                // Only non-null properties whose generic definition is EntityList<> contribute
                // children; other list types are skipped.
                if (list != null && property.PropertyType.GetGenericTypeDefinition() == (typeof(EntityList<>)))
                {
                    // DataItems is read by reflection with non-public binding flags as well, so
                    // this works even if the property is not public.
                    var items = (IEnumerable<DataEntity>)property.PropertyType.GetProperty("DataItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(list);
                    foreach (var child in items)
                    {
                        hasChildren = true;

                        // This is a per-child upsert. If a matching row exists, only its SortOrder
                        // changes; otherwise a full row is inserted. Unlike AddRelationship, the
                        // property name is compared and stored as written, not lowercased.
                        sql.Append($@"
                            SELECT @count=COUNT(*) FROM [dbo].[{settings.RelationshipTable}] 
                                WHERE [ChildId]={await GetSqlStringValue(child.Id.Value)} AND [ChildVersion]={await GetSqlStringValue(child.Version.Value)} AND [ParentId]={await GetSqlStringValue(latestParent.Id.Value)} AND [ParentVersion]={await GetSqlStringValue(latestParent.Version.Value)} AND [ParentProperty]={await GetSqlStringValue(property.Name)} AND [RelationshipType]={await GetSqlStringValue(RelationshipType.Entity)};
                            IF (@count = 0)
                                INSERT INTO [dbo].[{settings.RelationshipTable}]
                                ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                                VALUES
                                ({await GetSqlStringValue(child.Id.Value)}, {await GetSqlStringValue(child.Version.Value)}, {await GetSqlStringValue(latestParent.Id.Value)}, {await GetSqlStringValue(latestParent.Version.Value)}, {await GetSqlStringValue(property.Name)}, {await GetSqlStringValue(RelationshipType.Entity)}, {await GetSqlStringValue(child.SortOrder)});
                            ELSE
                                UPDATE [dbo].[{settings.RelationshipTable}]
                                SET [SortOrder]={await GetSqlStringValue(child.SortOrder)}
                                WHERE [ChildId]={await GetSqlStringValue(child.Id.Value)} AND [ChildVersion]={await GetSqlStringValue(child.Version.Value)} AND [ParentId]={await GetSqlStringValue(latestParent.Id.Value)} AND [ParentVersion]={await GetSqlStringValue(latestParent.Version.Value)} AND [ParentProperty]={await GetSqlStringValue(property.Name)} AND [RelationshipType]={await GetSqlStringValue(RelationshipType.Entity)};
                            ");
                    }
                }
            }

            // Without children the batch would hold only the DECLARE, so it is not executed.
            if (hasChildren)
            {
                using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                }
            }
        }

        /// <summary>
        /// Upserts one relationship row matched on child id and version, parent id and version,
        /// property and type. parentProperty is lowercased both for the comparison and for storage,
        /// so 'Items' and 'items' hit the same row. An existing row only has its SortOrder changed.
        /// </summary>
        public async Task AddRelationship(DataEntity parent, DataEntity child, string parentProperty, RelationshipType relationshipType = RelationshipType.Entity, int sortOrder = 0)
        {
            var sql = $@"
                DECLARE @count int = (
                    SELECT COUNT(*) FROM [dbo].[{settings.RelationshipTable}] 
                    WHERE [ChildId]={await GetSqlStringValue(child.Id.Value)} AND [ChildVersion]={await GetSqlStringValue(child.Version.Value)} AND [ParentId]={await GetSqlStringValue(parent.Id.Value)} AND [ParentVersion]={await GetSqlStringValue(parent.Version.Value)} AND LOWER([ParentProperty])={await GetSqlStringValue(parentProperty.ToLower())} AND [RelationshipType]={await GetSqlStringValue(relationshipType)});
                IF (@count = 0)
                    INSERT INTO [dbo].[{settings.RelationshipTable}]
                    ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                    VALUES
                    ({await GetSqlStringValue(child.Id.Value)}, {await GetSqlStringValue(child.Version.Value)}, {await GetSqlStringValue(parent.Id.Value)}, {await GetSqlStringValue(parent.Version.Value)}, {await GetSqlStringValue(parentProperty.ToLower())}, {await GetSqlStringValue(relationshipType)}, {await GetSqlStringValue(sortOrder)});
                ELSE
                    UPDATE [dbo].[{settings.RelationshipTable}]
                    SET [SortOrder]={await GetSqlStringValue(sortOrder)}
                    WHERE [ChildId]={await GetSqlStringValue(child.Id.Value)} AND [ChildVersion]={await GetSqlStringValue(child.Version.Value)} AND [ParentId]={await GetSqlStringValue(parent.Id.Value)} AND [ParentVersion]={await GetSqlStringValue(parent.Version.Value)} AND LOWER([ParentProperty])={await GetSqlStringValue(parentProperty.ToLower())} AND [RelationshipType]={await GetSqlStringValue(relationshipType)};
                ";

            using (var reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        /// <summary>
        /// Deletes every row linking this child to this parent version, whatever the child version,
        /// property or relationship type. A child listed under two properties of the same parent
        /// version loses both links.
        /// </summary>
        public async Task RemoveRelationship(DataEntity parent, DataEntity child)
        {
            var sql = $@"
                DELETE FROM [dbo].[{settings.RelationshipTable}]
                WHERE [ChildId]={await GetSqlStringValue(child.Id.Value)} AND [ParentId]={await GetSqlStringValue(parent.Id.Value)} AND [ParentVersion]={await GetSqlStringValue(parent.Version.Value)};
                ";

            using (var reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        #region API Authentication

        /// <summary>
        /// Returns an AuthResult that stays empty when T has no matching SQL type or no usable
        /// credentials are given. On success it holds an access token and the user loaded after the
        /// reader closes. A presented token takes precedence over username and password.
        /// </summary>
        public async Task<AuthResult<T>> Authenticate<T>(ICRUDService service, string username = null, string password = null, Guid? token = null, bool external = false) where T : User, new()
        {
            var result = new AuthResult<T>();

            // find type
            var userType = SqlTypes(SqlTypeMode.Data).Where(t => typeof(T) == t.Type || typeof(T).IsSubclassOf(t.Type)).FirstOrDefault();
            if (userType == null)
            {
                return result;
            }

            // query username password
            var sqlString = string.Empty;
            if (token.HasValue)
            {
                // The token path accepts only unexpired tokens belonging to non-deleted users,
                // where the token's UserTypeId matches the user's entity type.
                sqlString = $@"
                    SELECT c.[Id], et.[EntityClass], at.[Expiration]
                    FROM [dbo].[{userType.TableName}] c
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON c.[Id] = s.[EntityId]
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    INNER JOIN [dbo].[{settings.TokenTable}] at ON at.[UserId] = c.[Id] AND at.[UserTypeId] = et.[EntityTypeId]
                    WHERE s.[Deleted] = 0 AND at.[Token] = {await GetSqlStringValue(token)} AND at.[Expiration] > {await GetSqlStringValue(DateTime.UtcNow)}
                    ";
            }
            else if (username.HasValue() && (external || password.HasValue()))
            {
                // The username is compared case-insensitively. The password is hashed with
                // settings.HMAC128ByteKey and compared to the stored value, except when external
                // is set, in which case the username alone matches.
                sqlString = $@"
                    SELECT c.[Id], et.[EntityClass]
                    FROM [dbo].[{userType.TableName}] c
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON c.[Id] = s.[EntityId]
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    WHERE s.[Deleted] = 0 AND LOWER(c.[Username])={await GetSqlStringValue(username.ToLower())} {(external ? string.Empty : $"AND c.[Password] = {await GetSqlStringValue(password.ToHash(settings.HMAC128ByteKey))}")}
                    ";
            }
            else
            {
                // Neither a token nor a username with a password (or the external flag) was
                // supplied, so nothing is queried and the empty result is returned.
                return result;
            }

            Guid? userId = null;
            using (var reader = new DataReader(sqlString, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                while (reader.Read())
                {
                    var type = reader["EntityClass"];
                    // The stored class is matched by simple Name only, and the first registered
                    // type with that name wins.
                    var entityType = Types.Select(t => t.Type).Where(t => t.Name == type).FirstOrDefault();
                    if (entityType != null)
                    {
                        // Rows whose class is neither T nor derived from it are skipped, for
                        // example a sibling user class stored in the same base table.
                        if (entityType == typeof(T) || entityType.IsSubclassOf(typeof(T)))
                        {
                            userId = Guid.Parse(reader["Id"]);

                            if (token.HasValue)
                            {
                                // On the token path the presented token and its stored expiration
                                // are returned as they are; no new token row is written.
                                result.AccessToken = new AccessToken() { Token = token.Value, Expiration = reader.GetValue<DateTime>("Expiration") };
                                break;
                            }

                            // A fresh token is issued, valid for one day from now in UTC.
                            result.AccessToken = new AccessToken() { Token = Guid.NewGuid(), Expiration = DateTime.UtcNow.AddDays(1) };

                            // generate new token
                            sqlString = $@"
                                DELETE FROM [dbo].[{settings.TokenTable}]
                                WHERE [Expiration] <= getutcdate();
                                INSERT INTO [dbo].[{settings.TokenTable}] ([Token], [Expiration], [UserId], [UserTypeId])
                                SELECT TOP 1
                                    {await GetSqlStringValue(result.AccessToken.Token)}, {await GetSqlStringValue(result.AccessToken.Expiration)}, {await GetSqlStringValue(userId)}, [EntityTypeId]
                                FROM
                                    [dbo].[{settings.EntityLookupTable}]
                                WHERE
                                    [EntityClass]={await GetSqlStringValue(entityType.Name)};
                                ";

                            // The batch purges every user's expired tokens, then inserts the new
                            // token with the user type id looked up by class name. TOP 1 keeps the
                            // insert to one row if several lookup rows share that name.
                            using (var tokenReader = new DataReader(sqlString, settings.ConnectionString))
                            {
                                await tokenReader.ExecuteAsync();
                            }

                            // Only the first matching row issues a token, so at most one token is
                            // created per call.
                            break;
                        }
                    }
                }
            }

            if (userId.HasValue)
            {
                // The user is loaded only when a row matched; otherwise User and AccessToken are
                // left unset by this method.
                result.User = await GetEntity<T>(userId.Value, service, null, 1);
            }

            return result;
        }

        /// <summary>
        /// Loads every entity of type T and filters them in memory, comparing emails
        /// case-insensitively. It returns the first match, or null when none matches.
        /// </summary>
        public async Task<T> GetUserByEmail<T>(string email, ICRUDService service) where T : User, new()
        {
            var users = await GetAllEntities<T>(service);
            return users.Content.Where(e => e.Email.ToLower() == email.ToLower()).FirstOrDefault();
        }

        /// <summary>
        /// Returns null for an unknown or expired token. Expiry is checked against the
        /// application's UtcNow rather than the server clock. With loadUser false, the result is a
        /// new T whose only assigned property is Id, which avoids loading the entity.
        /// </summary>
        public async Task<T> VerifyToken<T>(Guid token, ICRUDService service, bool loadUser = true) where T : User, new()
        {
            T user = null;
            Guid? userId = null;
            var sqlString = $"SELECT [UserId] FROM [dbo].[{settings.TokenTable}] WHERE [Token]={await GetSqlStringValue(token)} AND [Expiration]>{await GetSqlStringValue(DateTime.UtcNow)};";
            using (var reader = new DataReader(sqlString, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                if (reader.Read())
                {
                    userId = Guid.Parse(reader["UserId"]);
                }
            }

            if (userId.HasValue)
            {
                if (loadUser)
                {
                    user = await GetEntity<T>(userId.Value, service);
                }
                else
                {
                    user = new T() { Id = userId };
                }
            }

            return user;
        }

        /// <summary>
        /// Returns an empty list for an unknown or expired token. Otherwise it returns the token
        /// owner's children under the 'Roles' property, using only the first row the query returns.
        /// </summary>
        public async Task<EntityList<T>> GetRolesForToken<T>(Guid token, ICRUDService service) where T : Role, new()
        {
            EntityList<T> roles = new EntityList<T>();
            var sqlString = $"SELECT [UserId] FROM [dbo].[{settings.TokenTable}] WHERE [Token]={await GetSqlStringValue(token)} AND [Expiration]>{await GetSqlStringValue(DateTime.UtcNow)};";
            using (var reader = new DataReader(sqlString, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                if (reader.Read())
                {
                    roles = await GetChildren<T>(Guid.Parse(reader["UserId"]), null, service, "Roles");
                }
            }

            return roles;
        }

        #endregion
    }
}
