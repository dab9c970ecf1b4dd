/*
 * Builds the SQL text fragments for entity queries. BuildQuery walks a list of QueryParameter
 * criteria and returns three strings: join clauses, filter terms and extra select columns, which
 * the caller puts into a full statement. Nested AND/OR groups call BuildQuery again with the same
 * table aliases. Related-object criteria call it with the joined table's aliases and level + 1.
 * Placeholders <subfilter> and <join> are written into the text first and later filled with a
 * nested call's output or removed. BuildSearchQuery makes a LIKE predicate and a relevance weight,
 * GetActivityIntervalString rounds activity dates down to buckets, and EscapeIdentifier prepares
 * names for [] quoting.
 */
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        // Build SQL parameters
        private async Task<Tuple<string, string, string>> BuildQuery(string mainTableAlias, string statusTableAlias, string rootTableAlias, List<QueryParameter> criteria, ICRUDService service, int level = 0, bool useOr = false, bool onlyCount = false, bool deleted = false, string group = "")
        {
            // The three builders become Item1, Item2 and Item3 of the result. Each filter term
            // starts with " AND" or " OR", and each select term starts with ", ", so the caller
            // appends them after an existing condition and column list.
            var joinQuery = new StringBuilder();
            var filterQuery = new StringBuilder();
            var selectQuery = new StringBuilder();
            // Counts both groups and related joins. The counter goes into alias and group names so
            // that sibling aliases differ.
            var joins = 0;
            foreach (var parameter in criteria)
            {
                // Null entries in the criteria list are skipped.
                if (parameter != null)
                {
                    // The branches are tried in order: AndGroup, OrGroup, Type, then field
                    // comparisons. A parameter that has several of these set uses only the first
                    // one that matches.
                    if (parameter.AndGroup != null && parameter.AndGroup.Any())
                    {
                        // "(1=1" is a neutral start for terms joined by AND, so the group becomes
                        // "(1=1 AND a AND b)". The connector before it follows the current level's
                        // useOr.
                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (1=1");

                        // joins++ is a post-increment, so the first group at a level gets the
                        // suffix "g0" and the counter moves on to 1. Joins inside the group are
                        // then named like "l0g0j0".
                        var subquery = await BuildQuery(mainTableAlias, statusTableAlias, rootTableAlias, parameter.AndGroup, service, level, false, onlyCount, deleted, group + "g" + joins++);
                        joinQuery.Append(subquery.Item1);
                        filterQuery.Append(subquery.Item2);
                        selectQuery.Append(subquery.Item3);
                        filterQuery.Append(')');
                    }
                    else if (parameter.OrGroup != null && parameter.OrGroup.Any())
                    {
                        // "(1=0" is the neutral start for terms joined by OR, giving "(1=0 OR a OR
                        // b)". An empty group therefore stays false, whereas an empty AND group
                        // stays true.
                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (1=0");

                        var subquery = await BuildQuery(mainTableAlias, statusTableAlias, rootTableAlias, parameter.OrGroup, service, level, true, onlyCount, deleted, group + "g" + joins++);
                        joinQuery.Append(subquery.Item1);
                        filterQuery.Append(subquery.Item2);
                        selectQuery.Append(subquery.Item3);
                        filterQuery.Append(')');
                    }
                    else if (parameter.Type != null)
                    {
                        // Compares against the fixed alias et, so the outer query must define a
                        // table aliased et that has an EntityClass column.
                        filterQuery.Append($" {(useOr ? "OR" : "AND")} et.[EntityClass]{parameter.OperationString}'{parameter.Type.Name}'");
                    }
                    else
                    {
                        // Attribute comparison
                        if (Strings.HasValue(parameter.Field) && parameter.RelatedObject == null)
                        {
                            // A field comparison with a null Value is dropped, unless the operator
                            // is IsNull or IsNotNull.
                            if (parameter.Value != null || parameter.Operator == QueryOperator.IsNull || parameter.Operator == QueryOperator.IsNotNull)
                            {
                                // Property is referencing root type 
                                if (parameter.Operator == QueryOperator.ProperySubqueryEqualTo)
                                {
                                    // In this mode Value is a column name on the root table alias,
                                    // not a literal. The field Deleted is always read from the
                                    // status table alias instead of the main table alias.
                                    filterQuery.Append($" {(useOr ? "OR" : "AND")} {(parameter.Field == "Deleted" ? statusTableAlias : mainTableAlias)}.[{EscapeIdentifier(parameter.Field)}]{parameter.OperationString}{rootTableAlias}.[{EscapeIdentifier(parameter.Value)}]");
                                    // Skips the value formatting below, because nothing but the
                                    // column-to-column comparison is added.
                                    continue;
                                }

                                // Passed values are an array of values
                                var containOperator = parameter.Operator == QueryOperator.ContainsAny || parameter.Operator == QueryOperator.ContainsAll;

                                // sqlValue stays null when Value is null, which only happens for
                                // the IsNull and IsNotNull operators.
                                string sqlValue = null;
                                // The else below belongs to the inner if. Any non-null value that
                                // is not an array used with a contain operator is formatted as a
                                // single value.
                                if (parameter.Value != null)
                                    if (containOperator && parameter.Value.GetType().IsArray)
                                    {
                                        // Each array element goes through GetSqlStringValue and
                                        // the results are joined with commas. For example, a
                                        // two-element array gives "x,y".
                                        var arraySqlValue = string.Empty;
                                        foreach (var s in (IEnumerable)parameter.Value)
                                            arraySqlValue += (arraySqlValue.Length > 0 ? "," : "") + await GetSqlStringValue(s, true);

                                        sqlValue = arraySqlValue;
                                    }
                                    else
                                        sqlValue = await GetSqlStringValue(parameter.Value, true);
                                    
                                // A contain operator whose value list came out empty is dropped,
                                // so no empty list reaches the SQL.
                                if (containOperator && !sqlValue.HasValue())
                                    continue;

                                // The closing parenthesis is appended only for contain operators.
                                // The matching opening one must therefore come from
                                // OperationString.
                                filterQuery.Append($" {(useOr ? "OR" : "AND")} {(parameter.Field == "Deleted" ? statusTableAlias : mainTableAlias)}.[{EscapeIdentifier(parameter.Field)}]{parameter.OperationString}{sqlValue}{(containOperator ? ")" : string.Empty)}");
                            }
                        }
                        else if (parameter.RelatedField.HasValue() && parameter.RelatedObject != null)
                        {
                            // Sub object comparison
                            var containOperator = false;

                            // Data types are looked up first, by exact type or base type. The
                            // first entry in the list that matches decides the table.
                            var joinType = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => parameter.RelatedObject == t.Type || parameter.RelatedObject.IsSubclassOf(t.Type));
                            if (joinType == null)
                            {
                                // containOperator here marks a system-type table. The ContainsAll
                                // and ContainsAny/ContainsCount branches then leave out the
                                // status-table join and its deleted and version checks.
                                containOperator = true;
                                joinType = SqlTypes(SqlTypeMode.System).FirstOrDefault(t => parameter.RelatedObject == t.Type || parameter.RelatedObject.IsSubclassOf(t.Type));
                            }

                            // When neither list has a matching type, the parameter adds nothing
                            // and joins is not incremented.
                            if (joinType != null)
                            {
                                // Aliases combine level, group path and counter. At the top level
                                // with an empty group, the first join gets "l0j0" and its status
                                // table "sl0j0".
                                var joinTable = "l" + level + group + "j" + joins;
                                var statusJoinTable = "sl" + level + group + "j" + joins;
                                // In a count-only query, a related parameter that asks for select
                                // fields is skipped entirely.
                                if (!onlyCount || parameter.SelectFields == null)
                                {
                                    // The ContainsAll variants add real joins to joinQuery. The
                                    // other operators add COUNT subqueries to filterQuery instead.
                                    if (parameter.RelatedOperator == RelatedOperator.ContainsAll)
                                    {
                                        // A LEFT join is used when fields are selected or the term
                                        // sits in an OR group, so unmatched rows are kept.
                                        // Otherwise an INNER join is used. With Field set, the ON
                                        // clause compares main.[Field] to the related column.
                                        // Without it, the related column is compared to Value. A
                                        // nested filter is later put at <subfilter>, so it becomes
                                        // extra ON conditions. Published services compare against
                                        // PublishedVersion and all others against LatestVersion.
                                        joinQuery.Append($" {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{joinType.TableName}] {joinTable} ON {(parameter.Field.HasValue() ? mainTableAlias + ".[" + EscapeIdentifier(parameter.Field) + "]" : joinTable + ".[" + EscapeIdentifier(parameter.RelatedField) + "]")}{parameter.OperationString}{(parameter.Field.HasValue() ? joinTable + ".[" + EscapeIdentifier(parameter.RelatedField) + "]" : await GetSqlStringValue(parameter.Value, true))} <subfilter>{(!containOperator ? $" {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}.[Id] AND {statusJoinTable}.[Deleted] = 0 AND {joinTable}.[Version] = {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")}" : "")}");
                                        // Only at the top level and only when a status join
                                        // exists, rows are kept either when nothing joined or when
                                        // the joined status is not deleted.
                                        if (!containOperator && level == 0)
                                        {
                                            filterQuery.Append($"{(useOr ? " OR " : " AND ")} ({joinTable}.[Id] IS NULL OR {statusJoinTable}.[Deleted] = 0)");
                                        }
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.ContainsAllLineage)
                                    {
                                        // Goes through the relationship table (alias joinTable +
                                        // "r"): the main row is the parent on the RelatedField
                                        // property, and the joined entities are its children at
                                        // their current, non-deleted version. Outside published
                                        // mode, the relationship row must also match the main
                                        // row's version.
                                        joinQuery.Append($" {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{settings.RelationshipTable}] {joinTable}r ON {joinTable}r.[ParentId] = {mainTableAlias}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ParentVersion] = " + mainTableAlias + ".[Version]" : string.Empty)} AND {joinTable}r.[ParentProperty] = {await GetSqlStringValue(parameter.RelatedField, true)} {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}r.[ChildId] {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{joinType.TableName}] {joinTable} ON {joinTable}r.[ChildId] = {joinTable}.[Id] AND {joinTable}.[Version] = {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} AND {statusJoinTable}.[Deleted] = 0 <subfilter>");
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.ContainsAllChildren)
                                    {
                                        // Mirrors the lineage join with roles swapped: the main
                                        // row is the child in the relationship, and the joined
                                        // entities are the parent rows.
                                        joinQuery.Append($" {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{settings.RelationshipTable}] {joinTable}r ON {joinTable}r.[ChildId] = {mainTableAlias}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ChildVersion] = " + mainTableAlias + ".[Version]" : string.Empty)} AND {joinTable}r.[ParentProperty] = {await GetSqlStringValue(parameter.RelatedField, true)} {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}r.[ParentId] {(parameter.SelectFields != null || useOr ? "LEFT" : "INNER")} JOIN dbo.[{joinType.TableName}] {joinTable} ON {joinTable}r.[ParentId] = {joinTable}.[Id] AND {joinTable}.[Version] = {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} AND {statusJoinTable}.[Deleted] = 0 <subfilter>");
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.ContainsAny || parameter.RelatedOperator == RelatedOperator.ContainsCount)
                                    {
                                        // Counts related rows that match the comparison. The count
                                        // is compared at the end of the branch: "> 0" for
                                        // ContainsAny and "= 0" for ContainsCount. Passing deleted
                                        // leaves out the Deleted = 0 check. Nested joins are later
                                        // put at <join>, inside this subquery.
                                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (SELECT COUNT(*) FROM dbo.[{joinType.TableName}] {joinTable}{(!containOperator ? " INNER JOIN dbo.[" + settings.StatusTable + "] " + statusJoinTable + " ON " + statusJoinTable + ".[EntityId] = " + joinTable + ".[Id] " + (deleted ? "" : "AND " + statusJoinTable + ".[Deleted] = 0" ) + " AND " + statusJoinTable + "." + (service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]") + " = " + joinTable + ".[Version]" : "")} <join> WHERE {(parameter.Field.HasValue() ? mainTableAlias + ".[" + EscapeIdentifier(parameter.Field) + "]" : joinTable + ".[" + EscapeIdentifier(parameter.RelatedField) + "]")}{parameter.OperationString}{(parameter.Field.HasValue() ? joinTable + ".[" + EscapeIdentifier(parameter.RelatedField) + "]" : await GetSqlStringValue(parameter.Value, true))}");
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.ContainsAnyParents || parameter.RelatedOperator == RelatedOperator.ContainsParentsCount)
                                    {
                                        // Counts related rows that are children of the main row on
                                        // RelatedField. In published mode, Pointer relationships
                                        // must match the child's version and other relationships
                                        // must match the main row's version. Outside published
                                        // mode, both versions must match.
                                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (SELECT COUNT(*) FROM dbo.[{joinType.TableName}] {joinTable} INNER JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}.[Id] {(deleted ? "" : "AND " + statusJoinTable + ".[Deleted] = 0")} AND {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} = {joinTable}.[Version] INNER JOIN dbo.[{settings.RelationshipTable}] {joinTable}r ON {joinTable}r.[ChildId] = {joinTable}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ChildVersion] = " + joinTable + ".[Version]" : " AND (" + joinTable + "r.[RelationshipType] != " + (int)RelationshipType.Pointer + " OR " + joinTable + "r.[ChildVersion] = " + joinTable + ".[Version])")} AND {joinTable}r.[ParentProperty] = {await GetSqlStringValue(parameter.RelatedField, true)} <join> WHERE {joinTable}r.[ParentId] = {mainTableAlias}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ParentVersion] = " + mainTableAlias + ".[Version]" : " AND (" + joinTable + "r.[RelationshipType] = " + (int)RelationshipType.Pointer + " OR " + joinTable + "r.[ParentVersion] = " + mainTableAlias + ".[Version])")}");
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.ContainsAnyChildren || parameter.RelatedOperator == RelatedOperator.ContainsChildrenCount)
                                    {
                                        // Counts related rows that are parents of the main row on
                                        // RelatedField. In published mode, Pointer relationships
                                        // skip the parent version check, and only Pointer
                                        // relationships must match the main row's version as
                                        // child.
                                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (SELECT COUNT(*) FROM dbo.[{joinType.TableName}] {joinTable} INNER JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}.[Id] {(deleted ? "" : "AND " + statusJoinTable + ".[Deleted] = 0")} AND {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} = {joinTable}.[Version] INNER JOIN dbo.[{settings.RelationshipTable}] {joinTable}r ON {joinTable}r.[ParentId] = {joinTable}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ParentVersion] = " + joinTable + ".[Version]" : " AND (" + joinTable + "r.[RelationshipType] = " + (int)RelationshipType.Pointer + " OR " + joinTable + "r.[ParentVersion] = " + joinTable + ".[Version])")} AND {joinTable}r.[ParentProperty] = {await GetSqlStringValue(parameter.RelatedField, true)} <join> WHERE {joinTable}r.[ChildId] = {mainTableAlias}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ChildVersion] = " + mainTableAlias + ".[Version]" : " AND (" + joinTable + "r.[RelationshipType] != " + (int)RelationshipType.Pointer + " OR " + joinTable + "r.[ChildVersion] = " + mainTableAlias + ".[Version])")}");
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.ContainsAnyLineage || parameter.RelatedOperator == RelatedOperator.ContainsLineageCount)
                                    {
                                        // The parent id comes from the SQL function dbo.GetRootId,
                                        // called with the main id, the lineage field and the
                                        // published and deleted flags. The query then counts
                                        // related rows that are children of that id on
                                        // RelatedField.
                                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (SELECT COUNT(*) FROM dbo.[{joinType.TableName}] {joinTable} INNER JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}.[Id] {(deleted ? "" : "AND " + statusJoinTable + ".[Deleted] = 0")} AND {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} = {joinTable}.[Version] INNER JOIN dbo.[{settings.RelationshipTable}] {joinTable}r ON {joinTable}r.[ParentId] = dbo.[GetRootId]({mainTableAlias}.[Id], {await GetSqlStringValue(parameter.LineageField, true)}, {(service is IPublishedService ? "1" : "0")}, {(deleted ? "1" : "0")}) AND {joinTable}r.[ParentProperty] = {await GetSqlStringValue(parameter.RelatedField, true)} <join> WHERE {joinTable}r.[ChildId] = {joinTable}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + "r.[ChildVersion] = " + joinTable + ".[Version]" : " AND (" + joinTable + "r.[RelationshipType] = " + (int)RelationshipType.Pointer + " OR " + joinTable + "r.[ChildVersion] = " + joinTable + ".[Version])")}");
                                    }
                                    else if (parameter.RelatedOperator == RelatedOperator.NotContainsAny || parameter.RelatedOperator == RelatedOperator.NotContainsAll)
                                    {
                                        // Counts only relationship rows, with joinTable aliasing
                                        // the relationship table itself, whose child status is
                                        // live on the expected version. There is no <join>
                                        // placeholder, so nested joins have nowhere to go.
                                        filterQuery.Append($" {(useOr ? "OR" : "AND")} (SELECT COUNT(*) FROM dbo.[{settings.RelationshipTable}] {joinTable} INNER JOIN dbo.[{settings.StatusTable}] {statusJoinTable} ON {statusJoinTable}.[EntityId] = {joinTable}.[ChildId] {(deleted ? "" : "AND " + statusJoinTable + ".[Deleted] = 0")} AND {statusJoinTable}.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} = {joinTable}.[ChildVersion] WHERE {joinTable}.[ParentId] = {mainTableAlias}.[Id] {(!(service is IPublishedService) ? " AND " + joinTable + ".[ParentVersion] = " + mainTableAlias + ".[Version]" : " AND (" + joinTable + ".[RelationshipType] = " + (int)RelationshipType.Pointer + " OR " + joinTable + ".[ParentVersion] = " + mainTableAlias + ".[Version])")} AND {joinTable}.[ParentProperty] = {await GetSqlStringValue(parameter.RelatedField, true)}");
                                    }

                                    // Select fields map a related column (Key) to an output alias
                                    // (Value). For example, {Name: ChildName} adds ", l0j0.[Name]
                                    // [ChildName]". Only the join-based operators add them, since
                                    // the count subqueries expose no columns.
                                    if (parameter.SelectFields != null)
                                    {
                                        if (parameter.RelatedOperator == RelatedOperator.ContainsAll || parameter.RelatedOperator == RelatedOperator.ContainsAllLineage || parameter.RelatedOperator == RelatedOperator.ContainsAllChildren)
                                        {
                                            foreach (var field in parameter.SelectFields)
                                            {
                                                selectQuery.Append($", {joinTable}.[{EscapeIdentifier(field.Key)}] [{EscapeIdentifier(field.Value)}]");
                                            }
                                        }
                                    }

                                    // Nested criteria run against the joined table and its status
                                    // table, with level + 1 and group + "j" + joins. This keeps
                                    // their aliases distinct, for example "l1j0j0" under the first
                                    // top-level join.
                                    if (parameter.RelatedParameters != null && parameter.RelatedParameters.Count > 0)
                                    {
                                        var subquery = await BuildQuery(joinTable, statusJoinTable, rootTableAlias, parameter.RelatedParameters, service, level + 1, false, onlyCount, deleted, group + "j" + joins);
                                        // For joins, the nested joins are appended after this
                                        // join, and the nested filter replaces <subfilter> as
                                        // extra ON conditions.
                                        if (parameter.RelatedOperator == RelatedOperator.ContainsAll || parameter.RelatedOperator == RelatedOperator.ContainsAllLineage || parameter.RelatedOperator == RelatedOperator.ContainsAllChildren)
                                        {
                                            joinQuery.Append(subquery.Item1);

                                            // StringBuilder.Replace replaces every occurrence.
                                            // Earlier placeholders were already cleared at the end
                                            // of their own iteration, so only this join's
                                            // placeholder is left.
                                            joinQuery = joinQuery.Replace("<subfilter>", subquery.Item2);
                                        }
                                        else
                                        {
                                            // For count subqueries, the nested joins go inside the
                                            // subquery at <join>, and the nested filter extends
                                            // the subquery's WHERE before the closing parenthesis
                                            // is added.
                                            filterQuery = filterQuery.Replace("<join>", subquery.Item1);
                                            filterQuery.Append(subquery.Item2);
                                        }

                                        selectQuery.Append(subquery.Item3);
                                    }

                                    // Removes the placeholder when there were no nested criteria,
                                    // or when the placeholder was never used.
                                    joinQuery = joinQuery.Replace("<subfilter>", string.Empty);

                                    if (parameter.RelatedOperator != RelatedOperator.ContainsAll && parameter.RelatedOperator != RelatedOperator.ContainsAllLineage && parameter.RelatedOperator != RelatedOperator.ContainsAllChildren)
                                    {
                                        // Closes the COUNT subquery. The Any variants and
                                        // NotContainsAll test "> 0". ContainsCount, the other
                                        // Count variants and NotContainsAny test "= 0".
                                        filterQuery = filterQuery.Replace("<join>", string.Empty).Append(") " + (parameter.RelatedOperator == RelatedOperator.ContainsAny || parameter.RelatedOperator == RelatedOperator.ContainsAnyParents || parameter.RelatedOperator == RelatedOperator.ContainsAnyChildren || parameter.RelatedOperator == RelatedOperator.ContainsAnyLineage || parameter.RelatedOperator == RelatedOperator.NotContainsAll ? "> 0" : "= 0" ));
                                    }

                                    if (parameter.RelatedObject != null)
                                    {
                                        // Sort order in relationship tables
                                        if (parameter.RelatedOperator == RelatedOperator.ContainsAllLineage || parameter.RelatedOperator == RelatedOperator.ContainsAllChildren)
                                        {
                                            // Only these two operators define the joinTable + "r"
                                            // relationship alias. The column name is built from
                                            // the related type's name, for example
                                            // "ProductSortOrder" for a type named Product.
                                            selectQuery.Append($", {joinTable}r.[SortOrder] {parameter.RelatedObject.Name + "SortOrder"}");
                                        }
                                    }

                                    // Incremented only after a related join is built, so the next
                                    // related parameter at this level gets a new alias suffix.
                                    joins++;
                                }
                            }
                        }
                    }
                }
            }

            return new Tuple<string, string, string>(joinQuery.ToString(), filterQuery.ToString(), selectQuery.ToString());
        }

        /// <summary>
        /// Returns a match predicate and a weight expression. Both refer to a fixed alias c, which
        /// the outer query must supply.
        /// </summary>
        private static Tuple<string, string> BuildSearchQuery(Type searchType, string searchQuery, List<SearchField> searchFields)
        {
            // Get serach terms
            var searchTerms = Regex.Matches(searchQuery.ToLower().Trim(), "\"[^\"]*\"|\\S+").Select(m => m.Value.Replace("\"", ""));

            // Terms are quoted phrases or runs of non-space characters, lowercased with the quotes
            // stripped. For example, Red "big box" gives the terms red and big box. The Select is
            // lazy, so it runs again for each field that qualifies.
            var searchClause = new StringBuilder();
            var searchWeightClause = new StringBuilder();

            // A field with no Type applies to every search type. Otherwise the search type must be
            // that type or derive from it.
            foreach (var field in searchFields)
            {
                // Check if extending type
                if (field.Type == null || searchType == field.Type || searchType.IsSubclassOf(field.Type))
                {
                    // Ensure field is marked searchable
                    var prop = searchType.GetProperties().Where(p => p.Name.ToLower() == field.Field && (p.GetCustomAttribute<Searchable>() != null || p.PropertyType.IsPrimitive || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(string) || (p.PropertyType.IsArray && (p.PropertyType.GetElementType().IsPrimitive || p.PropertyType.GetElementType() == typeof(DateTime) || p.PropertyType.GetElementType() == typeof(string))))).FirstOrDefault();
                    // The property name is compared in lowercase to field.Field exactly, so
                    // field.Field has to be given in lowercase. The property must also be marked
                    // Searchable or be a primitive, DateTime or string, or an array of one of
                    // these.
                    if (prop != null)
                    {
                        // Each field adds "+ (0 + hits) * weight". For example, two terms that
                        // both match a field with weight 3 add 6 to the score.
                        searchWeightClause.Append($" + (0");
                        foreach (var term in searchTerms)
                        {
                            // Percent signs become "[%]" so they match literally, and single
                            // quotes are doubled so a term cannot close the string literal.
                            searchClause.Append($" OR c.[{field.Field}] LIKE '%{term.Replace("%", "[%]").Replace("'", "''")}%'");
                            searchWeightClause.Append($" + IIF(c.[{field.Field}] LIKE '%{term.Replace("%", "[%]").Replace("'", "''")}%', 1, 0)");
                        }
                        searchWeightClause.Append($") * {field.Weight}");
                    }
                }
            }

            // "0=1" makes the predicate false when no field or term applies, and "(0" gives a
            // weight of zero in that case.
            return new Tuple<string, string>(
                $"(0=1{searchClause.ToString()})",
                $"(0{searchWeightClause.ToString()})"
            );
        }

        private static string GetActivityIntervalString(string tableAlias, ActivityInterval interval)
        {
            // Each case rounds ActivityDate down to the first day of its bucket, as a date without
            // time.
            switch (interval)
            {
                case ActivityInterval.Day:
                    return $"CONVERT(date, {tableAlias}.[ActivityDate])";
                case ActivityInterval.Week:
                    // Subtracts weekday − 1 days. Which day counts as the first of the week
                    // follows SQL Server's DATEFIRST setting.
                    return $"DATEADD(day, 1 - DATEPART(weekday, {tableAlias}.[ActivityDate]), CONVERT(date, {tableAlias}.[ActivityDate]))";
                case ActivityInterval.Month:
                    // For the 17th of a month, this adds 1 − 17 = −16 days, which gives the 1st.
                    return $"DATEADD(day, 1 - DATEPART(day, {tableAlias}.[ActivityDate]), CONVERT(date, {tableAlias}.[ActivityDate]))";
                case ActivityInterval.Year:
                    // A date at day of year 45 moves back 44 days, to the first of January.
                    return $"DATEADD(day, 1 - DATEPART(dayofyear, {tableAlias}.[ActivityDate]), CONVERT(date, {tableAlias}.[ActivityDate]))";
                default:
                    // An unknown interval ignores the table and yields today's UTC date.
                    return "CONVERT(date, getutcdate())";
            }

        }

        // Quote a name for use inside [] delimiters
        private static string EscapeIdentifier(object name)
        {
            // Doubles each closing bracket so the name stays inside [] quoting. For example, a]b
            // becomes a]]b, which is written as [a]]b].
            return Convert.ToString(name)?.Replace("]", "]]");
        }
    }
}
