/*
 * Reads workstations, optionally filtered by id, name and a set of division ids, through a new
 * connection for each call. QueryAsync starts from a fixed SELECT and lets ApplyFilter add a WHERE
 * clause and fill the shared DynamicParameters. It then maps the rows to AceWorkstation. Query is
 * a blocking wrapper over QueryAsync.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    public class WorkstationQueries : IWorkstationQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public WorkstationQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public IEnumerable<AceWorkstation> Query(AceWorkstationQuery filter)
        {
            // Blocks on the task; failures surface wrapped in an AggregateException.
            return QueryAsync(filter).Result;
        }

        public async Task<IEnumerable<AceWorkstation>> QueryAsync(AceWorkstationQuery filter)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                var sql = "SELECT ws.[DEVICEID] as [Id], ws.[NAME] as [Name], ws.[CLIENTID] as [DivisionId] FROM [bsUser].[WORKSTATIONS] ws";
                var parameters = new DynamicParameters();
                sql = ApplyFilter(filter, sql, parameters);
                return await connection.QueryAsync<AceWorkstation>(sql, parameters);
            }
        }

        /// <summary>
        /// Builds the filter the same way as the threat level filter: each condition starts with "
        /// AND ", and the first "AND " is removed before "WHERE" is added. Conditions are combined
        /// with AND, so a workstation must match every filter that is given.
        /// </summary>
        private static string ApplyFilter(AceWorkstationQuery filter, string sql, DynamicParameters parameters)
        {
            var filterBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(filter.WorkstationId))
            {
                filterBuilder.Append(" AND ws.[DEVICEID]=@wsId");
                parameters.Add("@wsId", filter.WorkstationId);
            }
            if (!string.IsNullOrEmpty(filter.Name))
            {
                filterBuilder.Append(" AND ws.[NAME]=@wsName");
                parameters.Add("@wsName", filter.Name);
            }
            // A null DivisionIds makes the ?. expression null, and null > 0 is false, so a null or
            // empty array adds no division restriction.
            if (filter.DivisionIds?.Length > 0)
            {
                var divisions = new List<(string Param, string Value)>();
                foreach (var divisionId in filter.DivisionIds)
                {
                    // Parameters are numbered from 1 in array order. For example, ["a","b"] gives
                    // @divisionId_1 and @divisionId_2, so every value gets its own named
                    // placeholder in the IN list.
                    divisions.Add(($"@divisionId_{divisions.Count + 1}", divisionId));
                }

                // With two divisions this produces " AND ws.[CLIENTID] IN ( @divisionId_1,
                // @divisionId_2 )".
                filterBuilder.Append(" AND ws.[CLIENTID] IN ( ");
                filterBuilder.Append(string.Join(", ", divisions.Select(x => x.Param)));
                filterBuilder.Append(" )");

                // Each placeholder written into the IN list is bound here, so the SQL text and the
                // parameters stay in step.
                foreach (var div in divisions)
                {
                    parameters.Add(div.Param, div.Value);
                }
            }
            if (filterBuilder.Length > 0)
            {
                var filterText = filterBuilder.ToString().Trim();
                if (filterText.StartsWith("AND "))
                {
                    filterText = filterText.Substring(4);
                }

                sql = sql + " WHERE " + filterText;
            }
            return sql;
        }
    }
}
