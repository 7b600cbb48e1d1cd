/*
 * A plain data record for one area; MaxNo and DateCreated are nullable, while the person and car
 * counts are plain ints that read 0 when unset.
 */
using System;

namespace Ixdalin.Ace.Queries.Models
{
    public class AceArea
    {
        public string Id { get; set; }

        public string ParentId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int? MaxNo { get; set; }

        public bool IsParking { get; set; }

        public string DivisionId { get; set; }

        public DateTime? DateCreated { get; set; }

        public int CountPersons { get; set; }

        public int CountCars { get; set; }
    }
}
