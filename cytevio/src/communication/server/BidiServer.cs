/*
 * Carries requests in both directions over one TCP stream, as blocks of a two-byte length followed
 * by UTF-8 text holding a serialized IData with an "id". A block carrying "request" and "action"
 * is dispatched locally and answered with "response" or "error" under the same id. An answer is
 * handed to the callback that Execute registered for that id. BidiServer reads each new client's
 * first block as its instance id and keeps the connection under it. BidiClient sends that id first
 * and dials again each second while the link is down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using cytevio.data.common;
using cytevio.interfaces;
using cytevio.util.common;

namespace cytevio.communication.server
{
    public abstract class BidiConnection
    {
        private IConfigurationFactory factory;
        private IRequestDispatcher dispatcher;
        private IFormatter formatter;
        /// <summary>
        /// Pending Execute calls, keyed by id. Execute adds an entry. It is removed by the reader
        /// when the answer arrives, or by Execute when it returns, and every access locks the
        /// dictionary itself.
        /// </summary>
        private Dictionary<string, Func<IData, Task>> callBacks = new Dictionary<string, Func<IData, Task>>();

        /// <summary>
        /// Shared by the read loop and every writer. A subclass sets it before ProcessClient runs;
        /// if it is still null, ProcessClient takes it from the TcpClient.
        /// </summary>
        protected Stream stream;
        /// <summary>
        /// Makes each WriteBlock atomic, so the length bytes and body of concurrent writers never
        /// interleave.
        /// </summary>
        private object _writeLock = new object();

        /// <summary>
        /// How long Execute waits for the other end's answer before it fails
        /// </summary>
        public TimeSpan ExecuteTimeout { get; set; } = TimeSpan.FromMinutes(1);

        public BidiConnection(IConfigurationFactory factory, IFormatter formatter, IRequestDispatcher dispatcher)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        }

        /// <summary>
        /// Reads the two length bytes into the start of buffer, then overwrites them with the body,
        /// so the result counts body bytes only. For example, 0x05 0x00 followed by "hello" returns
        /// 5. A length larger than buffer throws, so Init's 1024-byte buffer caps an instance id at
        /// 1024 bytes.
        /// </summary>
        protected async Task<int> ReadBlock(byte[] buffer)
        {
            await ReadBuff(buffer, 2);
            int len = BitConverter.ToUInt16(buffer, 0);
            if (len > buffer.Length)
                throw new InvalidDataException($"Block length {len} exceeds buffer size {buffer.Length}");
            await ReadBuff(buffer, len);
            return len;
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked for. A zero return means the
        /// peer closed, which surfaces as EndOfStreamException. A zero len reads nothing.
        /// </summary>
        protected async Task ReadBuff(byte[] buffer, int len)
        {
            int idx = 0;
            while (idx != len)
            {
                var cnt = await stream.ReadAsync(buffer, idx, len - idx);
                if (cnt == 0)
                    throw new EndOfStreamException();
                idx += cnt;
            }
        }

        /// <summary>
        /// The "request" member becomes the dispatched body and "action" becomes the Context path,
        /// so an action is routed exactly like a POST to that path.
        /// </summary>
        private IData ProcessRequest( IData request)
        {
            // A failed request, such as an unknown action, is answered with its error.
            return dispatcher.ProcessRequest(request.Data("request"), new Context("POST", request.Str("action"), null)).Check().Value.AsData;
        }

        /// <summary>
        /// async void, so the caller never awaits it. Any failure, whether a dropped link, a bad
        /// length or an undeserializable message, reaches the outer catch, which closes the client
        /// and calls onError so the owner forgets the connection. Messages are handled one after
        /// another on this loop, so incoming requests are served in order and answers to this end's
        /// own calls are read between them.
        /// </summary>
        protected async void ProcessClient(TcpClient client, Action onError)
        {
            try
            {
                if (this.stream == null)
                    this.stream = client.GetStream();

                byte[] buffer = new byte[65536];

                while (true)
                {
                    int len = await ReadBlock(buffer);
                    string str = Encoding.UTF8.GetString(buffer, 0, len);

                    var full = formatter.Deserialize(str, typeof(IData), false) as IData;
                    string id = full.Str("id");
                    // A message with "request" is a call from the other end. One with "response"
                    // or "error" answers a call made from here, and anything else is read and
                    // dropped.
                    if (full.Contains("request"))
                    {
                        try
                        {
                            var rsp = ProcessRequest(full);
                            var fullRsp = factory.Create().Set("response", rsp).Set("id", id);
                            WriteData(fullRsp);
                        }
                        catch (Exception e)
                        {
                            // The caller gets the error, so its Execute does not wait in vain.
                            WriteData(factory.Create().Set("error", (e.InnerException ?? e).Message).Set("id", id));
                        }
                    }
                    else if (full.Contains("response") || full.Contains("error"))
                    {
                        // An answer with no id, or one whose callback is gone because Execute
                        // already returned, is ignored.
                        if (!string.IsNullOrEmpty(id))
                        {
                            lock (this.callBacks)
                            {
                                this.callBacks.TryGetValue(id, out var cb);
                                if (cb != null)
                                {
                                    // The entry is removed before the callback runs, so a second
                                    // answer with the same id finds nothing. Exceptions from the
                                    // callback are swallowed so that the read loop carries on.
                                    this.callBacks.Remove(id);
                                    try
                                    {
                                        cb(full);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }


                }
            }
            catch
            {
                client.Close();
                onError();
            }
        }

        /// <summary>
        /// Call a remote action on the other end
        /// </summary>
        /// <param name="action">The remote action name</param>
        /// <param name="request">The request</param>
        /// <param name="state">The (optional) state</param>
        /// <returns>The response in the form of a data element</returns>
        public IR<IData> Execute(string action, IData request, Context ctx, string state= null)
        {
            // Registers a one-shot callback under a fresh id, writes the request, then blocks the
            // calling thread on the event until the read loop fires the callback or ExecuteTimeout
            // passes. The callback stores the whole answer message, so both "response" and "error"
            // answers reach the checks below.
            var id = Guid.NewGuid().ToString("n");
            var evt = new AutoResetEvent(false);
            IR<IData> result=null;
            lock (callBacks)
            {
                // Add would throw on a duplicate key, and a new 32-hex-digit GUID per call keeps
                // ids distinct.
                callBacks.Add(id, (response) =>
                {
                    result = response.AsRV();
                    evt.Set();
                    return Task.CompletedTask;
                });

            }
            var full = factory.Create().Set("action", action).Set("request", request).Set("id",id);
            try
            {
                WriteData(full);

                // Without an answer in time (the link dropped, the answer was lost) the call fails.
                if (!evt.WaitOne(ExecuteTimeout))
                    return RVHelper.AsRV<IData>(null, MsgType.Error, $"No response to {action} within {ExecuteTimeout}");
            }
            finally
            {
                // The entry is removed on every way out, including timeouts and write failures, so
                // an answer arriving late is ignored.
                lock (callBacks)
                    callBacks.Remove(id);
            }

            // An "error" answer carries the message of the exception the other end caught while
            // handling the request. Otherwise the "response" member is returned.
            if (result.Value.Contains("error"))
                return RVHelper.AsRV<IData>(null, MsgType.Error, result.Value.Str("error"));
            return result.Value.Data("response").AsRV();
        }

        private void WriteData( IData full)
        {
            // The whole message goes out as one block, so its UTF-8 size, not its character count,
            // must stay within 65535 bytes.
            string line = formatter.Serialize(full, new FormatterOptions());

            byte[] bytes = Encoding.UTF8.GetBytes(line);
            WriteBlock(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The low byte is written first, then the high byte; for example, 300 goes out as 0x2C
        /// 0x01. This matches BitConverter.ToUInt16 on a little-endian reader.
        /// </summary>
        protected void WriteBlock(byte[] buffer, int offset, int len)
        {
            // The length goes out in two bytes, so a longer block would break the peer's framing.
            if (len > ushort.MaxValue)
                throw new InvalidDataException($"Block length {len} exceeds {ushort.MaxValue}");
            lock (_writeLock)
            {
                this.stream.WriteByte((byte)(len & 0xFF));
                this.stream.WriteByte((byte)(len >> 8));
                this.stream.Write(buffer, offset, len);
            }
        }
    }

    /// <summary>
    /// A local bidi server
    /// </summary>
    public class BidiServer
    {
        private int port;
        private TcpListener listener;
        private IConfigurationFactory factory;
        private IFormatter formatter;
        private IRequestDispatcher dispatcher;

        public int ConnectionCount
        {
            get { lock (connections) return connections.Count;  }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while connections come and go.
        /// </summary>
        public List<string> ConnectionIDs
        {
            get { lock (connections) return connections.Keys.ToList(); }
        }

        /// <summary>
        /// Get a client connection by its id
        /// </summary>
        /// <param name="id">The id</param>
        /// <returns>The connection</returns>
        public BidiServerConnection GetConnection(string id)
        {
            // Returns null for an id that never connected or whose connection has already failed
            // and been removed.
            lock (connections)
            {
                if (connections.TryGetValue(id, out var conn))
                    return conn;
                return null;
            }
        }

        /// <summary>
        /// Maps instance id to live connection. It is also the lock for every access, from this
        /// class and from BidiServerConnection's Init and its error callback.
        /// </summary>
        private Dictionary<string, BidiServerConnection> connections= new Dictionary<string, BidiServerConnection>();

        public BidiServer(IConfigurationFactory factory, IFormatter formatter, IRequestDispatcher dispatcher)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// TcpListener(port) listens on every interface. Run is async void, so Start returns at the
        /// first pending accept.
        /// </summary>
        public void Start(int port)
        {
            this.port = port;
            listener = new TcpListener(port);
            listener.Start();
            Run();
        }

        /// <summary>
        /// A server side connection to a bidi client
        /// </summary>
        public class BidiServerConnection : BidiConnection
        {
            public string InstanceID { get; private set; }

            private TcpClient client;
            private BidiServer server;

            /// <summary>
            /// Runs from the constructor without being awaited. The client's first block is its
            /// instance id; only after it is read is the connection registered and ProcessClient
            /// started, with a callback that unregisters it on failure.
            /// </summary>
            private async void Init()
            {
                try
                {
                    stream = client.GetStream();
                    byte[] buffer = new byte[1024];
                    int len = await ReadBlock(buffer);
                    this.InstanceID = Encoding.UTF8.GetString(buffer, 0, len);
                    lock (this.server.connections)
                        this.server.connections.Add(this.InstanceID, this);
                    var tmpID = this.InstanceID;
                    ProcessClient(client, () =>
                    {
                        lock (server.connections)
                            this.server.connections.Remove(tmpID);
                    });
                }
                catch
                {
                    lock (this.server.connections)
                    {
                        // A duplicate id is refused; the live connection registered under it stays.
                        if (this.InstanceID != null && this.server.connections.TryGetValue(this.InstanceID, out var conn) && conn == this)
                            this.server.connections.Remove(this.InstanceID);
                    }
                    client.Close();
                }
            }
            public BidiServerConnection(IConfigurationFactory factory, IFormatter formatter, IRequestDispatcher dispatcher, TcpClient client, BidiServer server) : base(factory, formatter, dispatcher)
            {
                this.client = client ?? throw new ArgumentNullException(nameof(client));
                this.server = server ?? throw new ArgumentNullException(nameof(server));
                Init();
            }
        }

        /// <summary>
        /// Accepts forever. Each BidiServerConnection starts its own handshake in its constructor,
        /// so the server holds it only once its id has been registered.
        /// </summary>
        private async void Run()
        {
            while (true)
            {
                var tcpClient = await listener.AcceptTcpClientAsync();
                var conn = new BidiServerConnection(this.factory, this.formatter, this.dispatcher, tcpClient, this);
            }
        }
    }

    /// <summary>
    /// This class allows a bi-directional connection to a remote bidi server
    /// </summary>
    public class BidiClient : BidiConnection
    {
        public string InstanceID { get; private set; }
        /// <summary>
        /// volatile because the reconnect thread reads it, while ProcessClient's error callback
        /// clears it from another thread.
        /// </summary>
        private volatile bool connected = false;
        private Action onConnect;

        /// <summary>
        /// Create a bidi client with an automatically allocated instanceID
        /// </summary>
        /// <param name="instanceID">Optional instance ID</param>
        public BidiClient(IConfigurationFactory factory, IFormatter formatter, IRequestDispatcher dispatcher, string instanceID= null): base(factory, formatter, dispatcher)
        {
            // Without an id, a new hyphen-free GUID is used, so every client is a distinct key on
            // the server.
            this.InstanceID = instanceID?? Guid.NewGuid().ToString("n");
        }

        /// <summary>
        /// Runs forever on a background thread and checks once a second. While connected it only
        /// sleeps; after ProcessClient reports a failure it dials again with a new TcpClient and
        /// stream. The first block sent is the instance id, and a server already holding that id
        /// refuses the later connection.
        /// </summary>
        private void TryConnect(string hostname, int port)
        {
            while (true)
            {
                if (!connected)
                {
                    TcpClient client = null;
                    try
                    {
                        client = new TcpClient();
                        client.Connect(hostname, port);
                        this.stream = client.GetStream();

                        byte[] bytes = Encoding.UTF8.GetBytes(this.InstanceID);
                        WriteBlock(bytes, 0, bytes.Length);
                        // Set before ProcessClient starts, so a failure reported at once leaves
                        // connected false rather than being overwritten.
                        connected = true;

                        ProcessClient(client, () => connected = false);

                        try
                        {
                            // onConnect runs after every successful connect, reconnects included.
                            // Its exceptions are ignored so they cannot tear down the link.
                            onConnect?.Invoke();
                        }
                        catch
                        {
                        }

                    }
                    catch
                    {
                        // A failed connect or id write leaves connected false, so the next pass a
                        // second later tries again.
                        connected = false;
                        client?.Close();
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Connect to a remote instance
        /// </summary>
        /// <param name="hostname">The hostname</param>
        /// <param name="port">The port</param>
        /// <param name="onConnect">The action to execute when connected</param>
        public void Connect(string hostname, int port, Action onConnect= null)
        {
            this.onConnect = onConnect;
            // Connect returns at once. Connecting and reconnecting happen on a background thread,
            // which does not keep the process alive.
            new Thread(() => TryConnect(hostname, port)) { IsBackground = true }.Start();
        }
    }
}
