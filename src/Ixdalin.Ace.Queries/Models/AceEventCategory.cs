/*
 * Holds one event category, which an event type lists in its Categories. Number is text.
 */
namespace Ixdalin.Ace.Queries.Models
{
    public class AceEventCategory
    {
        public string EventCategoryId { get; set; }

        public string Symbol { get; set; }

        public string Name { get; set; }

        public string Number { get; set; }

        public bool IsVisible { get; set; }
    }
}
