using System.Collections.Generic;

namespace Ixdalin.Ace.Queries.Models
{
    /// <summary>
    /// A page of records and the cursor of the next page, null on the last page.
    /// </summary>
    public class AcePagedResult<T, TCursor>
    {
        public List<T> Records { get; set; } = new List<T>();

        public TCursor NextCursor { get; set; }
    }
}
