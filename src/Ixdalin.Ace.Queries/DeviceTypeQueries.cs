/*
 * Lists device types together with the device group types of the entrance family, as one sequence
 * of AceDeviceType. QueryAsync runs two queries on one connection, first all device types except
 * WS_NT and BSGUARDTOUR, then the group types whose FAMILY equals ENTRANCE. It returns them
 * concatenated, with device types first. The filter argument is only checked for null; none of its
 * values affects the SQL.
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
    public class DeviceTypeQueries : IDeviceTypeQueries
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        const string EntranceType = "ENTRANCE";

        const string DeviceTypeQuery = @"
SELECT
d.[TYPE] as [Type],
d.[FAMILY] as [Family],
d.[DESCRIPTION] as [Description],
d.[DISPLAYTEXT] as [DisplayText]
FROM [bsUser].[DEVICETYPES] d
WHERE TYPE != 'WS_NT' AND TYPE != 'BSGUARDTOUR'
";
        const string DeviceGroupQuery = @"
SELECT
dg.[TYPE] as [Type],
dg.[FAMILY] as [Family],
dg.[DESCRIPTION] as [Description],
dg.[DISPLAYTEXT] as [DisplayText]
FROM [bsUser].[DEVICEGROUPTYPES] dg
WHERE dg.[FAMILY]=@entranceType
";

        public DeviceTypeQueries(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        public async Task<IEnumerable<AceDeviceType>> QueryAsync(AceDeviceTypeQuery filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            var connectionString = _connectionStringProvider.GetConnectionString();

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                var deviceTypes = await connection.QueryAsync<AceDeviceType>(DeviceTypeQuery);
                var deviceGroupTypes = await connection.QueryAsync<AceDeviceType>(DeviceGroupQuery,
                    new { entranceType = EntranceType });

                // Dapper buffers results by default, so both sequences are already materialised,
                // and the lazy Concat can be enumerated after the connection is disposed.
                return deviceTypes.Concat(deviceGroupTypes);
            }
        }
    }
}
