/*
 * Lists devices and device groups as one row set, either as a paged list or as a count used for an
 * existence check. Both SQL texts wrap a UNION ALL of devices and device groups in a derived table
 * named agg. That way the shared standard filter and the private ApplyFilter can use the same
 * column aliases, whichever table a row came from. QueryAsync and ExistsAsync each open their own
 * connection and build their SQL through the matching CreateQuery overload. Paging fetches Limit+1
 * rows ordered by Id, highest first, and the extra row's Id becomes the next cursor.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Queries.Extensions;
using Ixdalin.Ace.Queries.Models;
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Queries
{
    public class DeviceQueries : IDeviceQueries
    {
        private readonly ILogger<DeviceQueries> _logger;
        private readonly IConnectionStringProvider _connectionStringProvider;

        public DeviceQueries(ILogger<DeviceQueries> logger, IConnectionStringProvider connectionStringProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
        }

        const string DeviceQuery = @"
SELECT TOP (@limit)
	[Id],
	[ParentId],
	[ParentMac],
    [DeviceGroupId],
	[Type],
	[Family],
	[DisplayText],
	[Description],
	[Parameters],
    [OverrideParameters],
	[DivisionId],
	[DateCreated],
	[DateDeleted]
FROM (
	SELECT
		d.[ID] as [Id],
		d.[PARENTDEVICE] as [ParentId],
		d.[PARENTMAC] as [ParentMac],
		dig.[DEVGROUPID] as [DeviceGroupId],
		d.[TYPE] as [Type],
		dt.[FAMILY] as [Family],
		d.[DISPLAYTEXT] as [DisplayText],
		d.[DESCRIPTION] as [Description],
		d.[PARAMETERS] as [Parameters],
        cdm.[PARAMETERS] as [OverrideParameters],
		d.[CLIENTID] as [DivisionId],
		d.[DATECREATED] as [DateCreated],
		d.[DATEDELETED] as [DateDeleted]
		FROM [bsUser].[DEVICES] d
		INNER JOIN [bsUser].[DEVICETYPES] dt ON dt.[TYPE]=d.[TYPE]
		LEFT JOIN [bsUser].[DEVICESINGROUP] dig ON dig.[DEVID]=d.[ID]
        LEFT JOIN [bsuser].[CURRENTDEVICEMODE] cdm ON d.[ID]=cdm.[DEVID]
	UNION ALL
	SELECT
		dg.[DEVGROUPID] as [Id],
		dg.[PARENTDEVICE] as [ParentId],
		dg.[PARENTMAC] as [ParentMac],
		dg.[DEVGROUPID] as [DeviceGroupId],
		dg.[TYPE] as [Type],
		dgt.[FAMILY] as [Family],
		dg.[DISPLAYTEXT] as [DisplayText],
		dg.[DESCRIPTION] as [Description],
		dg.[PARAMETERS] as [Parameters],
        cdm.[PARAMETERS] as [OverrideParameters],
		dg.[CLIENTID] as [DivisionId],
		dg.[DATECREATED] as [DateCreated],
		dg.[DATEDELETED] as [DateDeleted]
		FROM [bsUser].[DEVICEGROUPS] dg
		INNER JOIN [bsUser].[DEVICEGROUPTYPES] dgt ON dgt.[TYPE]=dg.[TYPE]
        LEFT JOIN [bsuser].[CURRENTDEVICEMODE] cdm ON 0=1
		WHERE dg.[TYPE] != @redMacGroup
	) agg
	WHERE agg.[Type] not in ('BSGUARDTOUR')
";

        /// <summary>
        /// This narrower text has no type joins and therefore no Family column, which is why its
        /// CreateQuery passes a null family. Here BSGUARDTOUR is excluded only in the device
        /// branch, and groups are not filtered by type. It ends without a WHERE, so CreateQuery
        /// adds "WHERE 1=1".
        /// </summary>
        const string ExistsQuery = @"
SELECT COUNT(1)
FROM (
	SELECT
		d.[ID] as [Id],
		dig.[DEVGROUPID] as [DeviceGroupId],
		d.[TYPE] as [Type],
		d.[CLIENTID] as [DivisionId],
		d.[DATEDELETED] as [DateDeleted]
		FROM [bsUser].[DEVICES] d
		LEFT JOIN [bsUser].[DEVICESINGROUP] dig ON dig.[DEVID]=d.[ID]
        WHERE d.[Type] not in ('BSGUARDTOUR')
	UNION ALL
	SELECT
		dg.[DEVGROUPID] as [Id],
		dg.[DEVGROUPID] as [DeviceGroupId],
		dg.[TYPE] as [Type],
		dg.[CLIENTID] as [DivisionId],
		dg.[DATEDELETED] as [DateDeleted]
		FROM [bsUser].[DEVICEGROUPS] dg
	) agg
";

        /// <summary>
        /// Descending Id order pairs with the inclusive "Id &lt;= cursor" condition, so each page
        /// continues from the previous page's extra row.
        /// </summary>
        const string DeviceAggregateOrderBy = "ORDER BY agg.[Id] DESC ";

        public async Task<DeviceQueryResult> QueryAsync(AceDeviceQuery query)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                var (sql, parameters) = CreateQuery(query);
                var devices = (await connection.QueryAsync<AceDevice>(sql, parameters)).ToList();

                // Example: Limit 25 and 26 rows returned gives 25 Records, and NextCursor is the
                // Id of the 26th row. Any count of 25 or fewer gives a null NextCursor.
                return new DeviceQueryResult
                {
                    Records = devices.Take(query.Limit).ToList(),
                    NextCursor = devices.Count > query.Limit ? devices[query.Limit].Id : null
                };
            }
        }

        public async Task<bool> ExistsAsync(AceDeviceExistsQuery query)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                var deviceQuery = CreateQuery(query);
                var queryResult = await connection.ExecuteScalarAsync<int>(deviceQuery.Sql, deviceQuery.Parameters);

                // The scalar is COUNT(1), so any value other than zero means at least one row
                // matched the filters.
                return queryResult != 0;
            }
        }

        /// <summary>
        /// Creates the DeviceData query.
        /// </summary>
        private static (string query, DynamicParameters parameters) CreateQuery(AceDeviceQuery query)
        {
            var parameters = new DynamicParameters();
            var buffer = new System.Text.StringBuilder();
            buffer.AppendLine(DeviceQuery);
            var limit = query.Limit + 1;
            parameters.Add("@limit", limit);
            // The group branch of DeviceQuery references this parameter, so it is added on every
            // call, even when no filter is set.
            parameters.Add("@redMacGroup", "REDUNDANT_MAC");

            // Standard filters
            query.ApplyFilter(buffer, parameters, "agg", "DateDeleted", "DivisionId");

            // No "WHERE 1=1" is appended here because DeviceQuery already ends with its own WHERE
            // on agg.[Type].
            ApplyFilter(query.DeviceId, query.DeviceGroupId, query.Type, query.Family, query.DisplayText, query.Cursor,
                buffer, parameters);

            buffer.AppendLine(DeviceAggregateOrderBy);

            return (buffer.ToString(), parameters);
        }

        private static DapperQuery CreateQuery(AceDeviceExistsQuery query)
        {
            var parameters = new DynamicParameters();
            var buffer = new System.Text.StringBuilder();
            buffer.AppendLine(ExistsQuery);
            buffer.AppendLine("WHERE 1=1");

            // Standard filters
            query.ApplyFilter(buffer, parameters, "agg", "DateDeleted", "DivisionId");
            // Family is null because ExistsQuery has no Family column. Cursor is null because
            // existence checks do not page. Null arguments add no condition.
            ApplyFilter(query.DeviceId, query.DeviceGroupId, query.Type, null, query.DisplayText, null, buffer, parameters);

            return new DapperQuery(buffer.ToString(), parameters);
        }

        /// <summary>
        /// Each non-null argument adds one parameter and one AND condition on the agg columns,
        /// after whatever WHERE the caller has already written. An empty string is not null, so it
        /// still adds a condition; for displayText it becomes "%%", which matches every non-null
        /// DisplayText.
        /// </summary>
        private static void ApplyFilter(string deviceId, string deviceGroupId, string type, string family, string displayText, string cursor, System.Text.StringBuilder buffer, DynamicParameters parameters)
        {
            if (deviceId != null)
            {
                parameters.Add("@deviceId", deviceId);
                buffer.AppendLine("AND agg.[Id]=@deviceId ");
            }

            if (deviceGroupId != null)
            {
                parameters.Add("@deviceGroupId", deviceGroupId);
                buffer.AppendLine("AND agg.[DeviceGroupId]=@deviceGroupId ");
            }

            if (type != null)
            {
                parameters.Add("@type", type);
                buffer.AppendLine("AND agg.[Type]=@type ");
            }

            if (family != null)
            {
                parameters.Add("@family", family);
                buffer.AppendLine("AND agg.[Family]=@family ");
            }

            if (displayText != null)
            {
                // The value is wrapped in % so the match is a substring search; for example,
                // "Door" becomes "%Door%".
                parameters.Add("@displayText", "%" + displayText + "%");
                buffer.AppendLine("AND agg.[DisplayText] LIKE @displayText ");
            }

            if (cursor != null)
            {
                // Paging cursor
                parameters.Add("@deviceIdCursor", cursor);
                // Inclusive, so the previous call's extra row becomes the first row of this page.
                buffer.AppendLine("AND agg.[Id] <= @deviceIdCursor ");
            }
        }
    }
}
