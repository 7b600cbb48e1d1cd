/*
 * Names the paged result of AceDevice items, with string as its second type argument.
 */
using Ixdalin.Ace.Queries.Models;

namespace Ixdalin.Ace.Queries
{
    public class DeviceQueryResult : AcePagedResult<AceDevice, string>
    {
    }
}
