namespace Ixdalin.Ace.Core.Queries
{
    /// <summary>
    /// Gives the connection string of the ACE database. The library's caller implements it.
    /// </summary>
    public interface IConnectionStringProvider
    {
        /// <summary>
        /// AceDatabase in the tests returns the address of its own server.
        /// </summary>
        string GetConnectionString();
    }
}
