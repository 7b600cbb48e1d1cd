/*
 * Reads threat levels, optionally filtered by active state and id, through a new connection for
 * each call. QueryAsync starts from a fixed SELECT and lets ApplyFilter add a WHERE clause and its
 * parameters to the same DynamicParameters instance. It then maps the rows to AceThreatLevel.
 * Query is a blocking wrapper over QueryAsync.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    public class ThreatLevelQueries : IThreatLevelQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public ThreatLevelQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public IEnumerable<AceThreatLevel> Query(AceThreatLevelQuery filter)
        {
            // Blocks on the task; failures surface wrapped in an AggregateException instead of the
            // original exception.
            return QueryAsync(filter).Result;
        }

        public async Task<IEnumerable<AceThreatLevel>> QueryAsync(AceThreatLevelQuery query)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                var sql = "SELECT t.[ID] as [Id], t.[NUMBER] as [Number], t.[NAME] as [Name], t.[DESCRIPTION] as [Description], t.[ACTIVE] as [Active] FROM [bsuser].[TLTHREATLEVELS] t";
                var parameters = new DynamicParameters();
                sql = ApplyFilter(query, sql, parameters);
                return await connection.QueryAsync<AceThreatLevel>(sql, parameters);
            }
        }

        private static string ApplyFilter(AceThreatLevelQuery filter, string sql, DynamicParameters parameters)
        {
            var filterBuilder = new StringBuilder();

            if (filter.IsActive.HasValue)
            {
                filterBuilder.Append(" AND t.[ACTIVE]=@Active");
                // The nullable bool becomes 1 or 0 to match the ACTIVE column.
                parameters.Add("@Active", filter.IsActive == true ? 1 : 0);
            }
            // A null or empty Id means no id filter, not a match on an empty id.
            if (!string.IsNullOrEmpty(filter.Id))
            {
                filterBuilder.Append(" AND t.[ID]=@Id");
                parameters.Add("@Id", filter.Id);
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
