/*
 * Runs a request loop that accepts incoming calls over a pluggable transport, turns each one into
 * a request body and a Context, hands them to a dispatcher and writes the result back. ApiServer
 * chooses an HTTP, named-pipe or WebSocket transport from the address scheme and arms a fixed
 * number of pending accepts. Each ListenerCallback re-arms one accept after closing its response,
 * so the number waiting stays constant until Stop sets the listener to null. The transport
 * interfaces follow the HttpListener request and response shape, so one callback serves all three.
 * ApiServerOld performs the same dispatch directly on HttpListener and re-arms before it processes
 * each call.
 */
using System;
using System.Net;
using cytevio.interfaces;
using cytevio.data.common;
using cytevio.util.common;
using System.IO;
using System.Text;
using System.IO.Pipes;
using System.Net.WebSockets;

namespace cytevio.communication.server
{
    /// <summary>
    /// ApiServer calls these in the order Address, Start, then BeginGetContext once per wanted
    /// pending accept; each completed accept is collected with EndGetContext inside the callback,
    /// and Stop calls Close and then Dispose.
    /// </summary>
    public interface IHttpServerTransport: IDisposable
    {
        void Address(string address);
        void Start();
        void BeginGetContext(Action<IAsyncResult> callback, object state);
        void Close();
        IHttpServerTransportContext EndGetContext(IAsyncResult result);
    }

    public interface IHttpServerTransportContext
    {
        IHttpServerTransportRequest Request { get; }
        IHttpServerTransportResponse Response { get; }
    }

    public interface IHttpServerTransportResponse
    {
        Encoding ContentEncoding { get; set; }
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
        string ContentType { get; set; }
        Stream OutputStream { get; }
        void AddHeader(string name, string value);
        void Close();
    }

    public interface IHttpServerTransportRequest
    {
        string HttpMethod { get; }
        Uri Url { get; }
        System.Collections.Specialized.NameValueCollection Headers { get; }
        CookieCollection Cookies { get; }
        string RawUrl { get; }
        Encoding ContentEncoding { get; }
        Stream InputStream { get; }
        /// <summary>
        /// Unlike headers and cookies, which ApiServer copies itself, the query string is supplied
        /// already converted to data and is used as is.
        /// </summary>
        IData Query {get;}
    }

    public class ApiServer
    {
        private readonly IConfigurationFactory factory;
        private readonly IFormatter formatter;
        protected readonly IRequestDispatcher dispatcher;

        /// <summary>
        /// listenAddress always ends with a slash; prefixLength is the length of its local path and
        /// is cut from the front of each request path.
        /// </summary>
        private string listenAddress;
        private int prefixLength;
        private IHttpServerTransport listener;
        /// <summary>
        /// started blocks a second Start and freezes EnableCors, because the CORS flag is handed to
        /// the HTTP transport when that transport is created.
        /// </summary>
        private bool started = false;
        private bool enableCors = false;

        public bool EnableCors { get { return this.enableCors; } set { if (this.started) throw new ApplicationException("EnableCors must be set before the server is started"); else this.enableCors = value; } }
        /// <summary>
        /// Thrown only to reach the catch in ListenerCallback, which turns it into a 500 response
        /// carrying the dispatcher's error text.
        /// </summary>
        class ProcessingException: Exception
        {
            public ProcessingException(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// Create and Api Server with a single handler
        /// </summary>
        /// <param name="factory">The data factory</param>
        /// <param name="handler">The handler that will be registered to listen for requests</param>
        public static ApiServer Create(IConfigurationFactory factory, IRequestHandler handler)
        {
            return new ApiServer(factory, 
                new JsonFormatter(factory),
                new RequestDispatcher().AddRequestHandler(handler)
            );
        }

        public ApiServer(IConfigurationFactory factory, IFormatter formatter, IRequestDispatcher dispatcher)
        {
            if (formatter == null)
                throw new ArgumentNullException("formatter");
            if (dispatcher == null)
                throw new ArgumentNullException("dispatcher");
            if (factory == null)
                throw new ArgumentNullException("factory");

            this.formatter = formatter;
            this.dispatcher = dispatcher;
            this.factory = factory;
        }

        /// <summary>
        /// queueSize is how many accepts are outstanding at once and must be at least 1, but pipe
        /// and WebSocket transports always use 1 whatever is passed; certName is given only to the
        /// WebSocket transport.
        /// </summary>
        public ApiServer Start(string address, int queueSize = 5, string certName = null)
        {
            if (this.started)
                throw new ApplicationException("server already started");
            if (queueSize < 1)
                throw new ArgumentException("queueSize must be at least 1");

            if (address.StartsWith("http"))
                this.listener = new HttpListenerTransport(this.factory, this.EnableCors);
            else if (address.StartsWith("pipe"))
            {
                queueSize = 1;
                this.listener = new NamedPipeTransport(this.factory);
            }
            else if (address.StartsWith("ws"))
            {
                queueSize = 1;
                this.listener = new WebSocketTransport(this.factory, certName);
            }
            else
                throw new ArgumentException("address must start with http, pipe or ws");

            this.started = true;

            this.listenAddress = TextUtil.Trail(address, '/');
            this.listener.Address(this.listenAddress);
            this.prefixLength = new Uri(this.listenAddress).LocalPath.Length;
            this.listener.Start();

            // Each pending accept is replaced by ListenerCallback once its request is done,
            // keeping queueSize accepts waiting.
            for (int i = 0; i < queueSize; i++)
                this.listener.BeginGetContext(this.ListenerCallback, this.listener);

            return this;
        }

        /// <summary>
        /// Nulling listener is what ends the loop, because callbacks re-arm through listener?. and
        /// issue nothing once it is null; clearing started lets Start be called again.
        /// </summary>
        public void Stop()
        {
            if (this.listener != null)
            {
                this.listener.Close();
                this.listener.Dispose();
                this.listener = null;
                this.started = false;
            }
        }

        private void ListenerCallback(IAsyncResult asyncResult)
        {
            IHttpServerTransportContext context = listener.EndGetContext(asyncResult);

            // The reply uses the request's encoding, and the catch below encodes its error text
            // with this value, so it is set before the try.
            context.Response.ContentEncoding = context.Request.ContentEncoding;

            try
            {
                var msg = context.Request;
                var rsp = context.Response;

                // A preflight OPTIONS request is not dispatched; it gets CORS headers only when
                // enabled, echoing the requested headers, and then falls through to the common
                // Close and re-arm at the end.
                if (msg.HttpMethod == "OPTIONS")
                {
                    if (enableCors)
                    {
                        rsp.AddHeader("Access-Control-Allow-Origin", "*");
                        rsp.AddHeader("Access-Control-Allow-Credentials", "true");
                        rsp.AddHeader("Access-Control-Allow-Headers", msg.Headers["Access-Control-Request-Headers"]);
                        rsp.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, PATCH");
                    }

                }
                else
                {
                    string jsonString = new StreamReader(msg.InputStream, msg.ContentEncoding).ReadToEnd();
                    // If Deserialize yields anything other than an IData, an empty data object is
                    // used, so the dispatcher always receives a request body.
                    IData requestBody = this.formatter.Deserialize(jsonString, null, false) as IData ?? this.factory.Create();
                    // The local path is preferred, then the raw URL, then an empty string; the
                    // prefix is cut only when the path is longer than it, so a request for exactly
                    // "/api/" keeps the whole path.
                    string path = msg.Url?.LocalPath ?? msg.RawUrl ?? "";

                    if (path.Length > this.prefixLength)
                        path = path.Substring(this.prefixLength);

                    // These two flags from the request body later control serialization whenever
                    // the handler supplies no format options of its own.
                    requestBody.GetOptions(out bool funcs, out bool quoted);

                    IData headersDict = this.factory.Create();
                    foreach (var key in msg.Headers.AllKeys)
                        headersDict[key] = msg.Headers[key];

                    var cookieDict = this.factory.Create();
                    foreach (Cookie cookie in msg.Cookies)
                        cookieDict[cookie.Name] = this.factory.From(cookie);

                    IData queryDict = msg.Query;

                    // The context starts at 200 OK; handlers may change ResponseCode,
                    // ResponseDescription and ResponseContentType, which are copied to the
                    // response after dispatch.
                    var ctx = new Context(msg.HttpMethod, path, msg.RawUrl, headersDict, queryDict, cookieDict);
                    ctx.ResponseCode = 200;
                    ctx.ResponseDescription = "OK";
                    if (msg.HttpMethod == "HEAD")
                    {
                        // head is an abbreviated http get which just returns a success or failure return code depending
                        // on the return value of the api: 200 on success, 404 for an unknown action, else 500.
                        var headResult = this.dispatcher.ProcessRequest(requestBody, ctx);
                        // Success returns the handler's ResponseCode (200 unless changed), a
                        // failure whose text begins "Error: unknown action" gives 404, and any
                        // other failure gives 500; no body is written.
                        rsp.StatusCode = !headResult.Failure ? ctx.ResponseCode : headResult.Info().StartsWith("Error: unknown action") ? 404 : 500;
                        context.Response.Close();
                        // HEAD returns early, so it closes the response and re-arms an accept here
                        // instead of at the end of the method.
                        this.listener?.BeginGetContext(this.ListenerCallback, this.listener);
                        return;
                    }


                    ctx.ResponseContentType = "application/json";

                    var result = this.dispatcher.ProcessRequest(requestBody, ctx);
                    if (result.Failure)
                    {
                        string str = result.Info();
                        // The unknown-action text is the only failure mapped to 404; every other
                        // failure is thrown so that the catch writes it as a 500 with the message
                        // as the body.
                        if (str.StartsWith("Error: unknown action"))
                        {
                            rsp.StatusCode = 404;
                            rsp.StatusDescription = "Not Found";
                            context.Response.Close();
                            this.listener?.BeginGetContext(this.ListenerCallback, this.listener);
                            return;
                        }
                        else
                            throw new ProcessingException(str);
                    }

                    object output;
                    string jsonResult;
                    // The response text is chosen in order: a "__body" string in the result data
                    // is sent verbatim, then any StringData, and otherwise the data or list is
                    // serialized, with the handler's FormatOptions taking precedence over the
                    // request's flags.
                    var resultData = result.Value.AsData ?? this.factory.Create();
                    if (resultData.Contains("__body"))
                    {
                        jsonResult = resultData.Str("__body");
                    }

                    else if (result.Value.StringData != null)
                        jsonResult = result.Value.StringData;
                    else
                    {
                        output = result.Value.AsData ?? result.Value.AsList;
                        if (result.Value.FormatOptions != null)
                        {
                            jsonResult = this.formatter.Serialize(output, result.Value.FormatOptions);
                        }
                        else
                            jsonResult = this.formatter.Serialize(output, functions: funcs, indent: quoted);
                    }


                    // Subclasses can rewrite the finished text here before it is encoded; the base
                    // method leaves it unchanged.
                    this.PostProcessResult(ref jsonResult);

                    rsp.StatusCode = ctx.ResponseCode;
                    rsp.StatusDescription = ctx.ResponseDescription;
                    rsp.ContentType = ctx.ResponseContentType;

                    // The text is encoded with the request's encoding, matching the
                    // ContentEncoding set on the response at the start.
                    byte[] responseData = msg.ContentEncoding.GetBytes(jsonResult);
                    rsp.OutputStream.Write(responseData, 0, responseData.Length);
                }
            }
            catch (Exception e)
            {
                // Any exception from dispatch, serialization or a handler becomes a 500 whose body
                // is "Server error:" followed by the exception's full text.
                string eMsg = "Server error:" + e.ToString();
                var rsp = context.Response;
                byte[] responseData = rsp.ContentEncoding.GetBytes(eMsg);
                rsp.StatusCode = 500;
                rsp.StatusDescription = "Internal Server Error";
                rsp.OutputStream.Write(responseData, 0, responseData.Length);
            }

            context.Response.Close();
            // After the response is closed add back another item to the input queue so the client can re-connect again
            this.listener?.BeginGetContext(this.ListenerCallback, this.listener);
        }

        protected virtual void PostProcessResult(ref string input)
        {
        }
    }

    /// <summary>
    /// Serves the same request flow as ApiServer but only over HttpListener, with no HEAD or
    /// OPTIONS handling, no format options, no post-processing hook and no started flag.
    /// </summary>
    public class ApiServerOld
    {
        private readonly IConfigurationFactory factory;
        private readonly IFormatter formatter;
        protected readonly IRequestDispatcher dispatcher;

        private string listenAddress;
        private int prefixLength;
        private HttpListener listener;

        class ProcessingException: Exception
        {
            public ProcessingException(string msg) : base(msg)
            {       
            }
        }

        /// <summary>
        /// Create and Api Server with a single handler
        /// </summary>
        /// <param name="factory">The data factory</param>
        /// <param name="handler">The handler that will be registered to listen for requests</param>
        public static ApiServerOld Create(IConfigurationFactory factory, IRequestHandler handler)
        {
            return new ApiServerOld(factory, 
                new JsonFormatter(factory),
                new RequestDispatcher().AddRequestHandler(handler)
            );
        }

        public ApiServerOld(IConfigurationFactory factory, IFormatter formatter, IRequestDispatcher dispatcher)
        {
            if (formatter == null)
                throw new ArgumentNullException("formatter");
            if (dispatcher == null)
                throw new ArgumentNullException("dispatcher");
            if (factory == null)
                throw new ArgumentNullException("factory");

            this.formatter = formatter;
            this.dispatcher = dispatcher;
            this.factory = factory;
        }
        public ApiServerOld Start(string address, int queueSize = 5)
        {
            if (queueSize < 1)
                throw new ArgumentException("queueSize must be at least 1");


            // IgnoreWriteExceptions keeps failures while writing a response to a disconnected
            // client from raising exceptions, and only anonymous access is accepted.
            this.listener = new HttpListener
            {
                IgnoreWriteExceptions = true,
                AuthenticationSchemes = AuthenticationSchemes.Anonymous
            };

            this.listenAddress = TextUtil.Trail(address, '/');
            this.listener.Prefixes.Add(this.listenAddress);
            this.prefixLength = new Uri(this.listenAddress).LocalPath.Length;

            this.listener.Start();

            for (int i = 0; i < queueSize; i++)
                this.listener.BeginGetContext(this.ListenerCallback, this.listener);

            return this;
        }

        public void Stop()
        {
            if (this.listener != null)
            {
                this.listener.Close();
                ((IDisposable)this.listener).Dispose();
                this.listener = null;
            }
        }

        private void ListenerCallback(IAsyncResult asyncResult)
        {
            // hand this thread off so any queued call can use it while we're working on the current call
            HttpListenerContext context;
            try
            {
                // A new accept is issued as soon as this one completes and before any work is
                // done, so queueSize accepts stay waiting while this request runs; if either call
                // throws, the callback ends without writing a response.
                context = listener.EndGetContext(asyncResult);
                listener.BeginGetContext(this.ListenerCallback, listener);
            }
            catch (Exception)
            {
                return; // the server was stopped
            }

            context.Response.ContentEncoding = context.Request.ContentEncoding;

            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                string jsonString = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
                IData requestBody = this.formatter.Deserialize(jsonString, null, false) as IData ?? this.factory.Create();
                string path = request.Url.LocalPath;

                if (path.Length > this.prefixLength)
                    path = path.Substring(this.prefixLength);

                requestBody.GetOptions(out bool funcs, out bool quoted);

                // store header data in a config so it can be accessed
                IData headersDict = this.factory.Create();
                foreach( var key in request.Headers.AllKeys)
                    headersDict[key] = request.Headers[key];

                var cookieDict = this.factory.Create();
                foreach (Cookie cookie in request.Cookies)
                    cookieDict[cookie.Name] = this.factory.From(cookie);

                // Query parameters are copied one by one; a parameter with no name, such as the
                // bare "flag" in "?flag&a=1", comes back with a null key and is stored under "&".
                var queryDict = this.factory.Create();
                if (request.QueryString != null)
                {
                    foreach (var key in request.QueryString.AllKeys)
                    {
                        var value = request.QueryString[key];
                        var fkey = key == null ? "&" : key;
                        queryDict.Set(fkey, value);
                    }
                }

                var ctx = new Context(request.HttpMethod, path, request.RawUrl, headersDict, queryDict, cookieDict);
                ctx.ResponseCode = 200;
                ctx.ResponseDescription = "OK";
                ctx.ResponseContentType = "application/json";

                var result = this.dispatcher.ProcessRequest(requestBody, ctx);
                if (result.Failure)
                {
                    string str = result.Info();
                    if (str.StartsWith("Error: unknown action"))
                    {
                        response.StatusCode = 404;
                        response.StatusDescription = "Not Found";
                        // This 404 path returns without issuing another accept, because one was
                        // already issued on entry.
                        context.Response.Close();
                        return;
                    }
                    else
                        throw new ProcessingException(str);
                }

                object output;
                string jsonResult = null;
                var resultData = result.Value.AsData ?? this.factory.Create();
                if (resultData.Contains("__body"))
                {
                    jsonResult = resultData.Str("__body");
                }

                else if (result.Value.StringData != null)
                    jsonResult = result.Value.StringData;
                else
                {
                    output = result.Value.AsData ?? result.Value.AsList;
                    // With no FormatOptions branch, the flags read from the request always drive
                    // serialization here.
                    jsonResult = this.formatter.Serialize(output, functions: funcs, indent: quoted);
                }

                response.StatusCode = ctx.ResponseCode;
                response.StatusDescription = ctx.ResponseDescription;
                response.ContentType = ctx.ResponseContentType;

                byte[] responseData = request.ContentEncoding.GetBytes(jsonResult);
                response.OutputStream.Write(responseData, 0, responseData.Length);

            }
            catch (Exception e)
            {
                string eMsg = "Server error:" + e.ToString();
                var response = context.Response;
                byte[] responseData = response.ContentEncoding.GetBytes(eMsg);
                response.StatusCode = 500;
                response.StatusDescription = "Internal Server Error";
                response.OutputStream.Write(responseData, 0, responseData.Length);
            }

            // Close is reached on both success and error; no further accept follows, because one
            // was issued on entry.
            context.Response.Close();
        }
    }
}
