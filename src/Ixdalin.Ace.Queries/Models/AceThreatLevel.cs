/*
 * Holds one threat level. Number is kept as text, and Active is what the active-only filter
 * selects on.
 */
namespace Ixdalin.Ace.Queries.Models
{
    public class AceThreatLevel
    {
        public string Id { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool Active { get; set; }
    }
}
