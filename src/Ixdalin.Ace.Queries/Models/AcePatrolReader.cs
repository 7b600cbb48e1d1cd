/*
 * Links a patrol reader to its patrol, its device and that device's division.
 */
namespace Ixdalin.Ace.Queries.Models
{
    public class AcePatrolReader
    {
        public string Id { get; set; }

        public string PatrolId { get; set; }

        public string DeviceId { get; set; }

        public string DivisionId { get; set; }
    }
}
