/*
 * The paged result type returned by AreaQueries.QueryAsync, holding AceArea records; it adds no
 * members of its own.
 */
using Ixdalin.Ace.Queries.Models;

namespace Ixdalin.Ace.Queries
{
    public class AreaQueryResult : AcePagedResult<AceArea, string>
    {
    }
}
