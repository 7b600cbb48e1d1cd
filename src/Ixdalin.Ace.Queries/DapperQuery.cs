using Dapper;

namespace Ixdalin.Ace.Queries
{
    /// <summary>
    /// A SQL text with the parameters it names.
    /// </summary>
    public class DapperQuery
    {
        /// <summary>
        /// Sql and Parameters are stored as given; neither is checked for null.
        /// </summary>
        public DapperQuery(string sql, DynamicParameters parameters)
        {
            Sql = sql;
            Parameters = parameters;
        }

        public string Sql { get; }

        public DynamicParameters Parameters { get; }
    }
}
