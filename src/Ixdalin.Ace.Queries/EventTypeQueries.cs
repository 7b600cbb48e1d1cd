/*
 * Reads event types with their categories in two steps. CreateEventIdsQuery selects the
 * EVENTTYPEID values that pass the visibility, name, cursor and optional limit filters.
 * CreateQuery then fetches those types joined to their categories, and Dapper multi-mapping folds
 * the one-row-per-category result into one AceEventType per Number. GetAsync uses the same
 * CreateQuery to look up a single type by NUMBER. Paging is ordered by NUMBER, highest first, with
 * one extra row fetched; DisablePaging removes both the TOP and the NextCursor output.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    public class EventTypeQueries : IEventTypeQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        /// <summary>
        /// The event and category columns share the aliases Symbol, Name, Number and IsVisible.
        /// Dapper splits each row at EventCategoryId, giving the first five columns to AceEventType
        /// and the rest to AceEventCategory. The text has no WHERE; CreateQuery appends the IN
        /// filter.
        /// </summary>
        const string EventTypeNoLimitQuery = @"
SELECT 
e.[SYMBOL] as [Symbol], 
e.[NAME] as [Name], 
e.[NUMBER] as [Number], 
e.[FORMAT] as [Format], 
e.[ISVISIBLE] as [IsVisible], 
c.[EVENTCATEGORYID] as [EventCategoryId], 
c.[SYMBOL] as [Symbol], 
c.[NAME] as [Name], 
c.[NUMBER] as [Number], 
c.[ISVISIBLE] as [IsVisible] 
FROM [bsUser].[EVENTTYPES] e 
LEFT JOIN [bsUser].[EVENTTYPESTOCATEGORIES] e2c ON e2c.[EVENTTYPEID]=e.[EVENTTYPEID] 
LEFT JOIN [bsuser].[EVENTCATEGORIES] c ON c.[EVENTCATEGORYID]=e2c.[EVENTCATEGORYID] 
";

        const string EventTypeIdNoJoinQuery = @"
SELECT TOP (@limit) 
e.[EVENTTYPEID]
FROM [bsUser].[EVENTTYPES] e 
";

        const string EventTypeIdNoJoinUnboundedQuery = @"
SELECT 
e.[EVENTTYPEID]
FROM [bsUser].[EVENTTYPES] e 
";
        public EventTypeQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
        }

        public async Task<EventTypeQueryResult> QueryAsync(AceEventTypeQuery query)
        {
            EventTypeQueryResult result;
            var connectionString = _connectionStringProvider.GetConnectionString();

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                var eventTypeIdsQuery = CreateEventIdsQuery(query);
                var eventTypeIds = (await connection.QueryAsync<string>(eventTypeIdsQuery.Sql, eventTypeIdsQuery.Parameters)).ToList();
                // Returning early here matters, because an empty id list would make CreateQuery
                // emit "IN ()", which is invalid T-SQL.
                if (eventTypeIds.Count == 0)
                    return new EventTypeQueryResult();

                var eventTypeQuery = CreateQuery(eventTypeIds, "EVENTTYPEID"); // run a better query now that we have the ids
                var lookup = new Dictionary<string, AceEventType>();
                // A type with three categories arrives as three rows. The lookup keyed on Number
                // makes the callback attach each category to the first instance and return that
                // same instance each time. Distinct then cuts the mapped sequence back to one
                // entry per type.
                var eventTypes = (await connection.QueryAsync<AceEventType, AceEventCategory, AceEventType>(eventTypeQuery.Sql, (eventType, eventCategory) =>
                {
                    AceEventType curEvent;
                    if (!lookup.TryGetValue(eventType.Number, out curEvent))
                    {
                        curEvent = eventType;
                        lookup.Add(eventType.Number, curEvent);
                    }

                    if (eventCategory != null)
                        curEvent.Categories.Add(eventCategory);

                    return curEvent;
                }, eventTypeQuery.Parameters, null, true, "EventCategoryId")).Distinct().ToList();

                // Example: with Limit 20, up to 21 ids are fetched. If 21 types come back ordered
                // by NUMBER, Records holds 20 and NextCursor is the Number of the 21st; the cursor
                // is a NUMBER, not the EVENTTYPEID used in the first query.
                result = !query.DisablePaging ? new EventTypeQueryResult()
                {
                    Records = eventTypes.Take(query.Limit).ToList(),
                    NextCursor = eventTypes.Count > query.Limit ? eventTypes[query.Limit].Number : null
                } :
                new EventTypeQueryResult()
                {
                    Records = eventTypes
                };
            }

            return result;
        }

        /// <summary>
        /// Returns null when no event type has the given NUMBER, because the mapped sequence is
        /// then empty and FirstOrDefault yields the default value.
        /// </summary>
        public async Task<AceEventType> GetAsync(string eventTypeNumber)
        {

            var connectionString = _connectionStringProvider.GetConnectionString();

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                var eventsQuery = CreateQuery(new List<string>() { eventTypeNumber }, "NUMBER");
                var lookup = new Dictionary<string, AceEventType>();
                var foundEventType = (await connection.QueryAsync<AceEventType, AceEventCategory, AceEventType>(eventsQuery.Sql, (eventType, eventCategory) =>
                {
                    AceEventType curEvent;
                    if (!lookup.TryGetValue(eventType.Number, out curEvent))
                    {
                        curEvent = eventType;
                        lookup.Add(eventType.Number, curEvent);
                    }

                    if (eventCategory != null)
                        curEvent.Categories.Add(eventCategory);

                    return curEvent;
                }, eventsQuery.Parameters, null, true, "EventCategoryId")).FirstOrDefault();

                return foundEventType;
            }
        }

        private static DapperQuery CreateEventIdsQuery(AceEventTypeQuery query)
        {
            var parameters = new DynamicParameters();
            var buffer = new System.Text.StringBuilder();

            if (!query.DisablePaging)
            {
                buffer.AppendLine(EventTypeIdNoJoinQuery);

                // Paging limit
                var limit = query.Limit + 1;
                parameters.Add("@limit", limit);
            }
            else
            {
                buffer.AppendLine(EventTypeIdNoJoinUnboundedQuery);
            }

            // Filters
            buffer.AppendLine("WHERE ");
            // Visibility is always filtered, so one call returns either visible or invisible
            // types, never both.
            string isVisible = query.IsVisible ? "1" : "0";
            parameters.Add("@isVisible", isVisible);
            buffer.AppendLine("e.[ISVISIBLE]=@isVisible ");
            if (query.EventTypeName != null)
            {
                parameters.Add("@name", "%" + query.EventTypeName + "%");
                buffer.AppendLine("AND e.[NAME] LIKE @name ");
            }
            if (query.Cursor != null)
            {
                // Paging cursor
                parameters.Add("@number", query.Cursor);
                // Inclusive, matching the NUMBER descending order, so the extra row from the
                // previous call starts this page.
                buffer.AppendLine("AND e.[NUMBER] <= @number ");
            }

            // Ordering
            buffer.AppendLine("ORDER BY e.[NUMBER] DESC ");

            return new DapperQuery(buffer.ToString(), parameters);
        }

        private static DapperQuery CreateQuery(IReadOnlyList<string> values, string columnName)
        {
            var parameters = new DynamicParameters();
            var buffer = new System.Text.StringBuilder();
            buffer.AppendLine(EventTypeNoLimitQuery);

            var paramList = new List<string>();
            for (int i = 0; i < values.Count; i++)
            {
                var entry = values[i];
                // The invariant culture keeps the index formatted as plain digits, so the
                // generated names match the placeholders joined into the IN list.
                var paramName = "@val" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                paramList.Add(paramName);
                parameters.Add(paramName, entry);
            }
            var inClause = string.Join(", ", paramList);

            // Filters
            buffer.AppendFormat("WHERE e.[" + columnName + "] IN (" + inClause + ") ").AppendLine();

            // Ordering
            buffer.AppendLine("ORDER BY e.[NUMBER] DESC ");

            return new DapperQuery(buffer.ToString(), parameters);
        }
    }
}
