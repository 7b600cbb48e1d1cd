/*
 * Declares a device search and an existence check, each async and each taking its own filter that
 * inherits the division and deleted filters from AceFilterQuery.
 */
using Ixdalin.Ace.Queries;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IDeviceQueries
    {
        Task<DeviceQueryResult> QueryAsync(AceDeviceQuery query);

        Task<bool> ExistsAsync(AceDeviceExistsQuery query);
    }

    public class AceDeviceQuery : AceFilterQuery
    {
        public int Limit { get; set; } = 100;

        public string Cursor { get; set; }

        public string DeviceId { get; set; }

        public string DeviceGroupId { get; set; }

        public string Type { get; set; }

        public string Family { get; set; }

        public string DisplayText { get; set; }
    }

    /// <summary>
    /// Carries the match fields of AceDeviceQuery except Family, and has no Limit or Cursor, since
    /// ExistsAsync answers only with a bool.
    /// </summary>
    public class AceDeviceExistsQuery : AceFilterQuery
    {
        public string DeviceId { get; set; }

        public string DeviceGroupId { get; set; }

        public string Type { get; set; }

        public string DisplayText { get; set; }
    }
}
