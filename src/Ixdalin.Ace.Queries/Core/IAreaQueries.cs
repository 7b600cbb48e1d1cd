/*
 * Declares one async area query taking a filter with a limit that defaults to 100, a cursor, and
 * area and area-type ids.
 */
using Ixdalin.Ace.Queries;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IAreaQueries
    {
        Task<AreaQueryResult> QueryAsync(AceAreaQuery query);
    }

    public class AceAreaQuery : AceFilterQuery
    {
        public int Limit { get; set; } = 100;

        public string Cursor { get; set; }

        public string AreaId { get; set; }

        public string AreaTypeId { get; set; }
    }
}
