/*
 * Holds one device type; entrance group types are returned in this shape too.
 */
namespace Ixdalin.Ace.Queries.Models
{
    public class AceDeviceType
    {
        public string Type { get; set; }

        public string Family { get; set; }

        public string Description { get; set; }

        public string DisplayText { get; set; }
    }
}
