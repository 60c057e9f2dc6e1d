/*
 * Supplies the server's request transports behind one interface, where BeginGetContext and
 * EndGetContext yield a context holding an HTTP-like request and response. HttpListenerTransport
 * wraps HttpListener directly. MessageTransport gives message links the same shape: an accept loop
 * serves each client on its own task, and every received message is queued in one channel with its
 * client. BeginGetContext takes the next message, and closing its Response sends the collected
 * output back to that client. NamedPipeTransport and WebSocketTransport supply the accepting and
 * framing for pipes and sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using cytevio.interfaces;

namespace cytevio.communication.server
{
    internal class TransportContext : IHttpServerTransportContext
    {
        public IHttpServerTransportRequest Request { get; set; }
        public IHttpServerTransportResponse Response { get; set; }

        /// <summary>The URL query as IData; a value without a key is stored under "&amp;"</summary>
        internal static IData Query(IConfigurationFactory factory, NameValueCollection query)
        {
            var data = factory.Create();
            // AllKeys holds null for a bare value such as "?abc", hence the "&" key. A repeated
            // key comes back from the indexer joined by commas, so "?x=1&x=2" stores x as "1,2".
            foreach (var key in query.AllKeys)
                data.Set(key ?? "&", query[key]);
            return data;
        }
    }

    /// <summary>
    /// HTTP through HttpListener
    /// </summary>
    public class HttpListenerTransport : IHttpServerTransport
    {
        private readonly IConfigurationFactory factory;
        private readonly bool enableCors;
        /// <summary>
        /// IgnoreWriteExceptions stops a client that disconnects mid-response from throwing out of
        /// writes. Only anonymous requests are accepted.
        /// </summary>
        private readonly HttpListener listener = new HttpListener { IgnoreWriteExceptions = true, AuthenticationSchemes = AuthenticationSchemes.Anonymous };
        private volatile bool closed;

        public HttpListenerTransport(IConfigurationFactory factory, bool enableCors)
        {
            this.factory = factory;
            this.enableCors = enableCors;
        }

        public void Address(string address) => listener.Prefixes.Add(address);

        public void Start() => listener.Start();

        /// <summary>
        /// The closed check means no callback runs after Close, so the caller is never asked to end
        /// a context on a closed listener.
        /// </summary>
        public void BeginGetContext(Action<IAsyncResult> callback, object state)
        {
            listener.BeginGetContext(ar => { if (!closed) callback(ar); }, state);
        }

        public IHttpServerTransportContext EndGetContext(IAsyncResult result)
        {
            var ctx = listener.EndGetContext(result);
            // With CORS on, every answer except one to an OPTIONS request allows any origin.
            if (enableCors && ctx.Request.HttpMethod != "OPTIONS")
                ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            return new TransportContext { Request = new Request(ctx.Request, TransportContext.Query(factory, ctx.Request.QueryString)), Response = new Response(ctx.Response) };
        }

        public void Close()
        {
            closed = true;
            listener.Close();
        }

        public void Dispose()
        {
            closed = true;
            ((IDisposable)listener).Dispose();
        }

        private class Request : IHttpServerTransportRequest
        {
            private readonly HttpListenerRequest r;

            public Request(HttpListenerRequest r, IData query)
            {
                this.r = r;
                Query = query;
            }

            public string HttpMethod => r.HttpMethod;
            public Uri Url => r.Url;
            public NameValueCollection Headers => r.Headers;
            public CookieCollection Cookies => r.Cookies;
            public string RawUrl => r.RawUrl;
            public Encoding ContentEncoding => r.ContentEncoding;
            public Stream InputStream => r.InputStream;
            public IData Query { get; private set; }
        }

        private class Response : IHttpServerTransportResponse
        {
            private readonly HttpListenerResponse r;

            public Response(HttpListenerResponse r) => this.r = r;

            public Encoding ContentEncoding { get => r.ContentEncoding; set => r.ContentEncoding = value; }
            public int StatusCode { get => r.StatusCode; set => r.StatusCode = value; }
            public string StatusDescription { get => r.StatusDescription; set => r.StatusDescription = value; }
            public string ContentType { get => r.ContentType; set => r.ContentType = value; }
            public Stream OutputStream => r.OutputStream;
            public void AddHeader(string name, string value) => r.AddHeader(name, value);
            public void Close() => r.Close();
        }
    }

    /// <summary>
    /// A transport that carries one request body per message and answers each with one message;
    /// every request is a POST to the transport's URL. Every client that connects is served: its
    /// messages are taken as they come, and each answer goes back to the client it answers.
    /// </summary>
    public abstract class MessageTransport : IHttpServerTransport
    {
        protected readonly IConfigurationFactory factory;
        protected Uri url;
        protected volatile bool closed;
        /// <summary>
        /// One unbounded queue for all clients, in arrival order. Each body keeps its client so the
        /// answer can be routed back, and being unbounded, a fast client is never held up by a slow
        /// consumer.
        /// </summary>
        private readonly Channel<(Client client, byte[] body)> messages = Channel.CreateUnbounded<(Client, byte[])>();
        /// <summary>
        /// Used as a set of live clients so that Close can dispose them all.
        /// </summary>
        private readonly ConcurrentDictionary<Client, Client> clients = new ConcurrentDictionary<Client, Client>();

        protected MessageTransport(IConfigurationFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>A connected client, with the URL and headers it connected with</summary>
        protected abstract class Client : IDisposable
        {
            public Uri Url;
            public NameValueCollection Headers = new NameValueCollection();

            /// <summary>The client's next message; null (or an exception) once it has gone</summary>
            public abstract Task<byte[]> Receive();

            public abstract Task Send(byte[] message);

            public abstract void Dispose();
        }

        /// <summary>The next client to connect</summary>
        protected abstract Task<Client> Accept();

        public virtual void Address(string address) => url = new Uri(address);

        /// <summary>
        /// The accept loop runs on the thread pool. Errors from Accept are swallowed and it accepts
        /// again until Close sets closed, and each client is then served on a task of its own.
        /// </summary>
        public virtual void Start()
        {
            Task.Run(async () =>
            {
                while (!closed)
                {
                    try
                    {
                        var client = await Accept();
                        _ = Task.Run(() => Serve(client));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Reads until the client returns null, throws, or the transport closes, then unregisters
        /// and disposes it. TryWrite on an unbounded channel fails only once Close has completed
        /// the writer, so bodies arriving after that are dropped.
        /// </summary>
        private async Task Serve(Client client)
        {
            clients[client] = client;
            try
            {
                for (byte[] body; !closed && (body = await client.Receive()) != null;)
                    messages.Writer.TryWrite((client, body));
            }
            catch (Exception)
            {
            }
            // the client went away
            clients.TryRemove(client, out _);
            client.Dispose();
        }

        /// <summary>
        /// Each call yields one message. It waits on the shared queue on the thread pool, wraps the
        /// message in an already completed task whose AsyncState is state, and passes that task to
        /// callback as its IAsyncResult. Once Close has run, ReadAsync throws
        /// ChannelClosedException or the closed check catches messages still queued, and callback
        /// is not called.
        /// </summary>
        public void BeginGetContext(Action<IAsyncResult> callback, object state)
        {
            Task.Run(async () =>
            {
                (Client client, byte[] body) message;
                try { message = await messages.Reader.ReadAsync(); }
                catch (ChannelClosedException) { return; }
                if (closed)
                    return;
                var tcs = new TaskCompletionSource<IHttpServerTransportContext>(state);
                tcs.SetResult(new TransportContext
                {
                    Request = new Request(this, message.client, message.body),
                    Response = new Response(message.client)
                });
                callback(tcs.Task);
            });
        }

        public IHttpServerTransportContext EndGetContext(IAsyncResult result)
        {
            // The task is always completed before callback sees it, so Result never blocks.
            return ((Task<IHttpServerTransportContext>)result).Result;
        }

        /// <summary>
        /// Completing the writer ends waiting BeginGetContext calls. Disposing each client ends its
        /// link.
        /// </summary>
        public virtual void Close()
        {
            closed = true;
            messages.Writer.TryComplete();
            foreach (var client in clients.Keys)
                client.Dispose();
        }

        public void Dispose() => Close();

        private class Request : IHttpServerTransportRequest
        {
            /// <summary>
            /// Every message reuses the URL and headers its client connected with. The query is
            /// parsed from that URL, so all requests from one client see the same query.
            /// </summary>
            public Request(MessageTransport t, Client c, byte[] body)
            {
                Url = c.Url;
                Headers = c.Headers;
                InputStream = new MemoryStream(body);
                Query = TransportContext.Query(t.factory, System.Web.HttpUtility.ParseQueryString(c.Url.Query));
            }

            public string HttpMethod => "POST";
            public Uri Url { get; private set; }
            public NameValueCollection Headers { get; private set; }
            public CookieCollection Cookies { get; } = new CookieCollection();
            public string RawUrl => Url.PathAndQuery;
            public Encoding ContentEncoding => Encoding.UTF8;
            public Stream InputStream { get; private set; }
            public IData Query { get; private set; }
        }

        private class Response : IHttpServerTransportResponse
        {
            private readonly Client c;
            /// <summary>
            /// Output is buffered in memory and sent as one message on Close. StatusCode,
            /// ContentType and added headers are never sent, so the client gets the body alone.
            /// </summary>
            private readonly MemoryStream output = new MemoryStream();

            public Response(Client c) => this.c = c;

            public Encoding ContentEncoding { get; set; }
            public int StatusCode { get; set; }
            public string StatusDescription { get; set; }
            public string ContentType { get; set; }
            public Stream OutputStream => output;
            public void AddHeader(string name, string value) { }

            public void Close()
            {
                // Wait blocks the closing thread until the send completes.
                try { c.Send(output.ToArray()).Wait(); }
                catch (Exception) { } // the client has gone; the others are still served
            }
        }
    }

    /// <summary>
    /// A named pipe, "pipe://name"; each message is framed as BidiConnection frames its blocks:
    /// a 16-bit little-endian length, then the UTF-8 text. Each client has a pipe instance of its own.
    /// </summary>
    public class NamedPipeTransport : MessageTransport
    {
        private NamedPipeServerStream pipe;

        public NamedPipeTransport(IConfigurationFactory factory) : base(factory)
        {
        }

        protected override async Task<Client> Accept()
        {
            var name = (url.Host + url.AbsolutePath).Trim('/');
            // A new server instance is created on each accept, so after each connection another
            // instance waits for the next client. Only the newest is kept in the field for Close;
            // earlier ones are disposed with their clients.
            pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            return new PipeClient(pipe) { Url = url };
        }

        private class PipeClient : Client
        {
            private readonly NamedPipeServerStream pipe;

            public PipeClient(NamedPipeServerStream pipe) => this.pipe = pipe;

            public override async Task<byte[]> Receive()
            {
                // Reads two length bytes, then that many body bytes; a length of 0 gives an empty
                // message that is still queued. This never returns null, so a closed pipe ends the
                // client through EndOfStreamException.
                var len = BitConverter.ToUInt16(await Read(2), 0);
                return await Read(len);
            }

            private async Task<byte[]> Read(int len)
            {
                var buffer = new byte[len];
                for (int idx = 0; idx < len;)
                {
                    var cnt = await pipe.ReadAsync(buffer, idx, len - idx);
                    if (cnt == 0)
                        throw new EndOfStreamException();
                    idx += cnt;
                }
                return buffer;
            }

            public override async Task Send(byte[] message)
            {
                // Writes the length low byte first, then the body, and flushes so the reply
                // reaches the client at once.
                await pipe.WriteAsync(new[] { (byte)(message.Length & 0xFF), (byte)(message.Length >> 8) }, 0, 2);
                await pipe.WriteAsync(message, 0, message.Length);
                await pipe.FlushAsync();
            }

            public override void Dispose() => pipe.Dispose();
        }

        public override void Close()
        {
            base.Close();
            pipe?.Dispose();
        }
    }

    /// <summary>
    /// A web socket server, "ws://host:port/path"; with a certificate name (looked up by subject
    /// in the user's, then the machine's, personal store) the socket is secure. The request path
    /// is the one the client connected to; each text message is one request body.
    /// </summary>
    public class WebSocketTransport : MessageTransport
    {
        private readonly string certName;
        private TcpListener tcp;
        /// <summary>
        /// The listening address. Each WsClient resolves the path it asked for against it.
        /// </summary>
        private Uri address;

        public WebSocketTransport(IConfigurationFactory factory, string certName) : base(factory)
        {
            this.certName = certName;
        }

        public override void Address(string address)
        {
            base.Address(address);
            this.address = url;
        }

        public override void Start()
        {
            // A literal IP listens on that address, "localhost" on loopback only, and any other
            // host name on all interfaces. Address must be called before Start.
            var ip = IPAddress.TryParse(address.Host, out var parsed) ? parsed : address.Host == "localhost" ? IPAddress.Loopback : IPAddress.Any;
            tcp = new TcpListener(ip, address.Port);
            tcp.Start();
            base.Start();
        }

        /// <summary>
        /// Accept only takes the TCP connection. TLS and the WebSocket handshake happen in the
        /// client's first Receive on its own serving task, so a slow handshake does not hold up the
        /// accept loop.
        /// </summary>
        protected override async Task<Client> Accept() => new WsClient(this, await tcp.AcceptTcpClientAsync());

        private class WsClient : Client
        {
            private readonly WebSocketTransport t;
            private readonly TcpClient client;
            private WebSocket socket;

            public WsClient(WebSocketTransport t, TcpClient client)
            {
                this.t = t;
                this.client = client;
            }

            /// <summary>
            /// Joins frames until EndOfMessage, so a message larger than the 8192-byte buffer
            /// arrives whole. A Close message is answered with a close of its own and ends the
            /// client with null. Binary messages are returned just as text ones are.
            /// </summary>
            public override async Task<byte[]> Receive()
            {
                if (socket == null)
                    socket = await Upgrade();
                var message = new MemoryStream();
                var buffer = new byte[8192];
                WebSocketReceiveResult res;
                do
                {
                    res = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, res.Count);
                } while (!res.EndOfMessage);
                if (res.MessageType != WebSocketMessageType.Close)
                    return message.ToArray();
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }

            /// <summary>
            /// The TLS handshake, when there is one, must finish first because the HTTP upgrade
            /// request itself travels inside TLS.
            /// </summary>
            private async Task<WebSocket> Upgrade()
            {
                Stream stream = client.GetStream();
                if (t.certName != null)
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(FindCertificate(t.certName));
                    stream = ssl;
                }

                // the HTTP upgrade request: request line, then headers up to an empty line
                var head = new StringBuilder();
                // Reads one byte at a time so nothing past the blank line is consumed; those bytes
                // belong to the frames that CreateFromStream reads next.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = stream.ReadByte();
                    if (b < 0)
                        throw new EndOfStreamException();
                    head.Append((char)b);
                }
                // Each header line is split at its first colon. NameValueCollection lookups ignore
                // case, so "sec-websocket-key" is found as well.
                var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines.Skip(1))
                {
                    var i = line.IndexOf(':');
                    if (i > 0)
                        Headers.Add(line.Substring(0, i).Trim(), line.Substring(i + 1).Trim());
                }
                // The request line is "GET <target> HTTP/1.1". Its second word, resolved against
                // the listening address, becomes this client's Url, so a target of "/api?x=1"
                // gives every request path /api and query x=1.
                Url = new Uri(t.address, lines[0].Split(' ')[1]);

                // The accept value is the WebSocket handshake answer: the client's key followed by
                // the protocol's fixed GUID, hashed with SHA-1 and Base64-encoded. A client
                // refuses the upgrade if it does not match.
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                await stream.WriteAsync(answer, 0, answer.Length);
                await stream.FlushAsync();
                // With isServer true, frames from the client are expected masked and ours go out
                // unmasked. A keep-alive ping is sent every 30 seconds.
                return WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            }

            public override Task Send(byte[] message)
            {
                // Every answer goes out as one final text frame.
                return socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }

            /// <summary>
            /// Abort drops the socket without a close handshake, and disposing the TcpClient closes
            /// the underlying connection.
            /// </summary>
            public override void Dispose()
            {
                socket?.Abort();
                client.Dispose();
            }
        }

        /// <summary>
        /// Searches the current user's personal store before the machine's and takes the first
        /// match that has a private key. FindBySubjectName matches any subject containing name, and
        /// with validOnly false, expired or untrusted certificates are not skipped.
        /// </summary>
        private static X509Certificate2 FindCertificate(string name)
        {
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                using (var store = new X509Store(StoreName.My, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var cert = store.Certificates.Find(X509FindType.FindBySubjectName, name, false).OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
                    if (cert != null)
                        return cert;
                }
            }
            throw new ArgumentException($"No certificate with a private key named '{name}'");
        }

        /// <summary>
        /// base.Close sets closed first. Stopping the listener then makes the pending accept fail;
        /// the loop swallows that failure, sees closed and ends.
        /// </summary>
        public override void Close()
        {
            base.Close();
            tcp?.Stop();
        }
    }
}
