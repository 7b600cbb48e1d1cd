/*
 * A plain data record for one event type; Categories starts as an empty list, so it is never null
 * unless set so.
 */
using System.Collections.Generic;

namespace Ixdalin.Ace.Queries.Models
{
    public class AceEventType
    {
        public string Symbol { get; set; }

        public string Name { get; set; }

        public string Number { get; set; }

        public string Format { get; set; }

        public bool IsVisible { get; set; }

        public List<AceEventCategory> Categories { get; set; } = new List<AceEventCategory>();
    }
}
