/*
 * Names the paged result of AceEventType items, with string as its second type argument.
 */
using Ixdalin.Ace.Queries.Models;

namespace Ixdalin.Ace.Queries
{
    public class EventTypeQueryResult : AcePagedResult<AceEventType, string>
    {
    }
}
