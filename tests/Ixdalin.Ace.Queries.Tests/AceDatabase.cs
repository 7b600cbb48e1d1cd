using Ixdalin.Ace.Core.Queries;
using Stubs.SqlServer;
using System;
using System.Data.SqlClient;
using System.IO;

namespace Ixdalin.Ace.Queries.Tests
{
    /// <summary>
    /// A new database in the SQL Server stand-in, on a free port, holding the rows the test puts in.
    /// </summary>
    public sealed class AceDatabase : IConnectionStringProvider, IDisposable
    {
        /// <summary>
        /// A new file per instance keeps each test's rows apart.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly TdsServer _server;

        public AceDatabase(string inserts)
        {
            // Port 0 takes any free port; Port reports the one chosen.
            _server = new TdsServer(0, _file);
            using (var connection = new SqlConnection(GetConnectionString()))
            using (var command = new SqlCommand(inserts, connection))
            {
                connection.Open();
                // All inserts run as one batch before any query.
                command.ExecuteNonQuery();
            }
        }

        public string GetConnectionString() => $"Data Source=127.0.0.1,{_server.Port};User ID=sa;Password=any;Encrypt=false";

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(_file);
        }
    }
}
