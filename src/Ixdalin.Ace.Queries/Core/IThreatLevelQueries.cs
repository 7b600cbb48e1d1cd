/*
 * Declares blocking and async threat level queries that take the same AceThreatLevelQuery, with an
 * optional active flag and an id.
 */
using Ixdalin.Ace.Queries.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IThreatLevelQueries
    {
        IEnumerable<AceThreatLevel> Query(AceThreatLevelQuery filter);

        Task<IEnumerable<AceThreatLevel>> QueryAsync(AceThreatLevelQuery query);
    }

    public class AceThreatLevelQuery
    {
        public bool? IsActive { get; set; }

        public string Id { get; set; }
    }
}
