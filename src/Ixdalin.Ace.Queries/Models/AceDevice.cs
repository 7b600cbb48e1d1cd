/*
 * Carries one device or one device group as the device queries return it. Group rows and device
 * rows share this shape, and DeviceGroupId ties a device to its group.
 */
using System;

namespace Ixdalin.Ace.Queries.Models
{
    public class AceDevice
    {
        public string Id { get; set; }

        public string ParentId { get; set; }

        public string ParentMac { get; set; }

        public string DeviceGroupId { get; set; }

        public string Type { get; set; }

        public string Family { get; set; }

        public string DisplayText { get; set; }

        public string Description { get; set; }

        public string Parameters { get; set; }

        /// <summary>
        /// Holds the device's current mode parameters, such as MODE=2, which are kept apart from
        /// Parameters.
        /// </summary>
        public string OverrideParameters { get; set; }

        public string DivisionId { get; set; }

        public DateTime? DateCreated { get; set; }

        public DateTime? DateDeleted { get; set; }
    }
}
