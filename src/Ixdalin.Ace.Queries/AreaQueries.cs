/*
 * Reads access areas from SQL Server, one page at a time. CreateQuery turns the query object into
 * SQL text and Dapper parameters. QueryAsync opens a connection, runs that SQL and splits the rows
 * into a page and a next cursor. Each area row also carries two subquery counts from
 * CURRENTACCESSSTATE: rows whose AREAID is this area, and rows whose PARKINGAREAID is this area.
 * Rows are ordered by area id, highest first, and one extra row is fetched so that its id can
 * start the next page.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Extensions;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    public class AreaQueries : IAreaQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public AreaQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        /// <summary>
        /// The SQL has no WHERE clause. CreateQuery appends "WHERE 1=1" so that every later
        /// condition can begin with AND.
        /// </summary>
        const string AreaQuery = @"
SELECT TOP (@limit)
    a.[AREAID] as [Id],
    a.[PARENTAREA] as [ParentId],
    a.[NAME] as [Name],
    a.[DESCRIPTION] as [Description],
    a.[MAXNO] as [MaxNo],
    a.[PARKING] as [IsParking],
    a.[CLIENTID] as [DivisionId],
    a.[DATECREATED] as [DateCreated],
    (SELECT COUNT(*) FROM [bsuser].[CURRENTACCESSSTATE] WHERE [AREAID]=a.[AREAID]) as [CountPersons],
    (SELECT COUNT(*) FROM [bsuser].[CURRENTACCESSSTATE] WHERE [PARKINGAREAID]=a.[AREAID]) as [CountCars]
FROM [bsUser].[AREAS] a
";

        public async Task<AreaQueryResult> QueryAsync(AceAreaQuery query)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                var areaQuery = CreateQuery(query);
                var areas = (await connection.QueryAsync<AceArea>(areaQuery.Sql, areaQuery.Parameters)).ToList();

                // Example: with Limit 10 the SQL returns up to 11 rows. If 11 come back, Records
                // holds the first 10 and NextCursor is the id of the 11th, which the next call
                // includes through its inclusive cursor condition. With 10 or fewer rows,
                // NextCursor is null.
                return new AreaQueryResult
                {
                    Records = areas.Take(query.Limit).ToList(),
                    NextCursor = areas.Count > query.Limit ? areas[query.Limit].Id : null
                };
            }
        }

        /// <summary>
        /// Creates the Area query.
        /// </summary>
        private static DapperQuery CreateQuery(AceAreaQuery query)
        {
            var parameters = new DynamicParameters();
            var buffer = new System.Text.StringBuilder();
            buffer.AppendLine(AreaQuery);

            // Asking for one row more than the page size tells whether another page exists without
            // running a separate count.
            var limit = query.Limit + 1;
            parameters.Add("@limit", limit);

            // Filters
            buffer.AppendLine("WHERE 1=1 ");
            // The alias and column names are passed in because each table names them differently;
            // DeviceQueries passes DateDeleted and DivisionId for its derived table.
            query.ApplyFilter(buffer, parameters, "a", "DATEDELETED", "CLIENTID");

            if (!string.IsNullOrEmpty(query.AreaId))
            {
                // Filter by Access Area
                parameters.Add("@areaId", query.AreaId);
                buffer.AppendLine("AND a.[AREAID]=@areaId ");
            }

            if (query.AreaTypeId != null)
            {
                // Filter by Area Type
                parameters.Add("@areaTypeId", query.AreaTypeId);
                buffer.AppendLine("AND a.[TYPE]=@areaTypeId ");
            }

            if (query.Cursor != null)
            {
                // Paging cursor
                parameters.Add("@areaIdCursor", query.Cursor);
                // The condition is inclusive because the cursor is the extra row of the previous
                // call, which was not returned in that page.
                buffer.AppendLine("AND a.[AREAID] <= @areaIdCursor ");
            }

            // Ordering
            buffer.AppendLine("ORDER BY a.[AREAID] DESC ");

            return new DapperQuery(buffer.ToString(), parameters);
        }
    }
}
