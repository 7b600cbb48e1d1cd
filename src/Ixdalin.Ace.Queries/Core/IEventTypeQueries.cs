/*
 * Declares listing event types through an AceEventTypeQuery, whose Limit defaults to 100 and
 * IsVisible to true, and fetching a single event type by its number.
 */
using Ixdalin.Ace.Queries;
using Ixdalin.Ace.Queries.Models;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IEventTypeQueries
    {
        Task<EventTypeQueryResult> QueryAsync(AceEventTypeQuery query);

        Task<AceEventType> GetAsync(string eventTypeNumber);
    }

    public class AceEventTypeQuery
    {
        public int Limit { get; set; } = 100;

        public string Cursor { get; set; }

        public bool DisablePaging { get; set; }

        public bool IsVisible { get; set; } = true;

        public string EventTypeName { get; set; }
    }
}
