/*
 * Resolves a patrol reader id to the device that reader uses and that device's division.
 * GetDeviceAsync opens a connection for each call and joins the patrol reader row to its device
 * row. It then reduces the result to a DeviceInfo.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    public class PatrolReaderQueries : IPatrolReaderQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        public PatrolReaderQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public async Task<DeviceInfo> GetDeviceAsync(string patrolReaderId)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                // The comma join with d.[ID]=pr.[READERID] acts as an inner join, so a reader
                // whose device row is missing yields no row. Dapper's QuerySingleOrDefault returns
                // null for zero rows and throws if more than one row comes back.
                var sqlResult = await connection.QuerySingleOrDefaultAsync<AcePatrolReader>("" +
                "SELECT pr.[PREADERID] as [Id]," +
                       "pr.[PATROLID] as [PatrolId], " +
                       "pr.[READERID] as [DeviceId], " +
                       "d.[CLIENTID] as [DivisionId] " +
                "FROM [bsUser].[PATROLREADERS] pr, [bsUser].[DEVICES] d " +
                "WHERE pr.[PREADERID]=@patrolReaderId AND d.[ID]=pr.[READERID]", new { patrolReaderId });
                if (sqlResult == null)
                {
                    return null;
                }
                // Only the device id and division id are passed on; the patrol reader's own id and
                // PatrolId are dropped.
                return new DeviceInfo(sqlResult.DeviceId, sqlResult.DivisionId);
            }
        }
    }
}
