/*
 * Holds one workstation together with the division it belongs to.
 */
namespace Ixdalin.Ace.Queries.Models
{
    public class AceWorkstation
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DivisionId { get; set; }
    }
}
