// Stand-in for SQL Server (a replacement for a server that can't be had here).
// Listens on 127.0.0.1 for TDS clients (System.Data.SqlClient) and gives each connection
// its own TdsSession backed by its own PostgreSQL connection.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly ConcurrentDictionary<TdsSession, bool> sessions = new();
    private volatile bool stopped;

    /// <summary>The TCP port the stand-in listens on (127.0.0.1).</summary>
    public int Port { get; }

    /// <summary>The Npgsql connection string used for PostgreSQL (with the search path set).</summary>
    public string PgConnectionString { get; }

    /// <summary>A SqlClient connection string for this stand-in.</summary>
    public string ConnectionString => $"Data Source=127.0.0.1,{Port};Initial Catalog={new NpgsqlConnectionStringBuilder(PgConnectionString).Database};User ID=sa;Password=x";

    private StandInServer(int port, string pg)
    {
        var csb = new NpgsqlConnectionStringBuilder(pg);
        if (string.IsNullOrEmpty(csb.SearchPath)) csb.SearchPath = "dbo,sys,public";
        PgConnectionString = csb.ConnectionString;
        Catalog.Ensure(PgConnectionString);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "sqlstandin-accept" }.Start();
    }

    /// <summary>Starts the stand-in; port 0 picks a free port (see <see cref="Port"/>).</summary>
    public static StandInServer Start(int port, string pgConnectionString) => new(port, pgConnectionString);

    private void AcceptLoop()
    {
        while (!stopped)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch { if (stopped) return; continue; }
            var s = new TdsSession(client, PgConnectionString);
            sessions[s] = true;
            new Thread(() => { try { s.Run(); } finally { sessions.TryRemove(s, out _); } }) { IsBackground = true }.Start();
        }
    }

    public void Stop()
    {
        if (stopped) return;
        stopped = true;
        listener.Stop();
        foreach (var s in sessions.Keys) s.Close();
    }

    public void Dispose() => Stop();

    internal static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";
    internal static void Log(string s) { if (Trace) Console.Error.WriteLine("[sqlstandin] " + s); }
}
