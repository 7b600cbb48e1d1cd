/*
 * Declares an async query that returns device types and takes an AceDeviceTypeQuery, a class with
 * no members.
 */
using Ixdalin.Ace.Queries.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IDeviceTypeQueries
    {
        Task<IEnumerable<AceDeviceType>> QueryAsync(AceDeviceTypeQuery filter);
    }

    public class AceDeviceTypeQuery
    {
    }
}
