/*
 * Declares an async lookup from a patrol reader id to a DeviceInfo, an immutable pair of device id
 * and division id fixed by its constructor.
 */
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IPatrolReaderQueries
    {
        Task<DeviceInfo> GetDeviceAsync(string patrolReaderId);
    }

    public class DeviceInfo
    {
        public DeviceInfo(string deviceId, string divisionId)
        {
            DeviceId = deviceId;
            DivisionId = divisionId;
        }

        public string DeviceId { get; }

        public string DivisionId { get; }
    }
}
