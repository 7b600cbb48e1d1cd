using Ixdalin.Ace.Queries;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Core.Queries
{
    public interface IOssSoCardQueries
    {
        Task<OssSoCardQueryResult> QueryAsync(AceOssSoCardQuery query);
    }

    public class AceOssSoCardQuery
    {
        public string CardType { get; set; }

        /// <summary>
        /// The card's code data as uppercase hex.
        /// </summary>
        public string CodeData { get; set; }

        public int Limit { get; set; } = 1;
    }
}
