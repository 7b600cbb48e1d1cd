/*
 * Declares blocking and async workstation queries over one AceWorkstationQuery filter.
 */
using Ixdalin.Ace.Queries.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IWorkstationQueries
    {
        IEnumerable<AceWorkstation> Query(AceWorkstationQuery filter);

        Task<IEnumerable<AceWorkstation>> QueryAsync(AceWorkstationQuery filter);
    }

    public class AceWorkstationQuery
    {
        public string WorkstationId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Declared here, since this filter does not derive from AceFilterQuery and so has no
        /// IncludeDeleted.
        /// </summary>
        public string[] DivisionIds { get; set; }
    }
}
