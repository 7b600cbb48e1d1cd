namespace Ixdalin.Ace.Core.Queries
{
    /// <summary>
    /// Filters shared by the queries over division-owned, soft-deleted rows.
    /// </summary>
    public abstract class AceFilterQuery
    {
        public string[] DivisionIds { get; set; }

        public bool IncludeDeleted { get; set; }
    }
}
