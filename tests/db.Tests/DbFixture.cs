/*
 * Shared xUnit collection fixture for the database tests. It starts SqlServerStandIn.StandInServer
 * on port 0 against a PostgreSQL connection and reads back the port it listens on. It hands out
 * DbSqlServer clients pointed at that port. It also records every table name it generates, so
 * Dispose can drop those tables and their '#' child tables before stopping the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytevio.data.common;
using cytevio.db;
using cytevio.interfaces;
using Xunit;

namespace db.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in-process against the PostgreSQL that
    /// stubs/SqlServerStandIn/start.sh --postgres-only brings up.
    /// </summary>
    public class DbFixture : IDisposable
    {
        public readonly IConfigurationFactory Factory = new ConfigurationFactory();
        private readonly SqlServerStandIn.StandInServer server;
        private readonly List<string> created = new List<string>();

        public DbFixture()
        {
            // SQLSTANDIN_PG overrides the connection. Otherwise a Unix-socket host and the current
            // user name are used.
            var pg = Environment.GetEnvironmentVariable("SQLSTANDIN_PG")
                ?? $"Host=/var/run/postgresql;Database=sqlstandin;Username={Environment.UserName}";
            server = SqlServerStandIn.StandInServer.Start(0, pg);
        }

        /// <summary>
        /// Each call builds a new client. noRowIsWarning turns a single-row query that finds
        /// nothing into a warning instead of a failure.
        /// </summary>
        public DbSqlServer Db(bool noRowIsWarning = false) => new DbSqlServer(Factory, Factory.From(new
        {
            datasource = $"127.0.0.1,{server.Port}", catalog = "sqlstandin", user = "sa", password = "x",
            singleRowNoResultIsWarning = noRowIsWarning
        }));

        /// <summary>A unique table name, dropped with its child tables when the tests end</summary>
        public string Name(string prefix)
        {
            // Ten hex characters of a new GUID keep names unique across tests and runs.
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
            lock (created) created.Add(name);
            return name;
        }

        public void Dispose()
        {
            var db = Db();
            // Matches each recorded name and its '#'-suffixed child tables, such as a name
            // followed by "#Lines".
            foreach (var t in db.Tables().Value.Where(t => created.Any(c => t == c || t.StartsWith(c + "#"))))
                db.Execute(new QueryBase { Query = $"drop table [{t}]" });
            // The server is disposed only after the drops, which still go through it.
            server.Dispose();
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture> { }
}
