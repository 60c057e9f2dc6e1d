/*
 * Starts servers on local endpoints and calls them over HTTP, named pipes and WebSockets. The
 * calls check request dispatch, status codes, CORS headers, response shapes, a store served as RPC
 * actions and a proxy that forwards to a second server. Every server test runs inside Within and
 * stops its server in a finally block, so a failed assertion still releases the endpoint. The
 * static dispatcher and Req drive RequestDispatcher directly, without any network. MemStore keeps
 * versioned configurations in memory so StoreServer can be driven end to end.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;

namespace cytevio.Tests;

public class ServerTests
{
    /// <summary>
    /// Claims only the "refuse" path and answers with a Fail result. This checks that a handler's
    /// failed result turns into a 500 whose body carries the message.
    /// </summary>
    class Refusing : IRequestHandler
    {
        public bool CanHandle(IData data, string path) => path == "refuse";
        public IR<QxResponse> HandleRequest(IData request, Context ctx) => QxResponse.Empty.AsRV(MsgType.Fail, "refused");
    }

    [Fact]
    public void HttpApiServerCallsHandlerMethods() => Within(() =>
    {
        var url = Url();
        // Start returns the running server, which the finally block stops.
        var server = ApiServer.Create(F, new Echo()).Start(url);
        try
        {
            var r = Post(url + "hello", "{\"name\":\"http\"}");
            Assert.Equal((200, "{\"hello\":\"http\"}"), (r.Code, r.Body));
            Assert.Equal("application/json", r.Rsp.Content.Headers.ContentType.MediaType);
        }
        finally { server.Stop(); }
    });

    [Fact]
    public void ApiServer_Answers404_500_Options_Head_Query_ListsAndText() => Within(() =>
    {
        var url = Url();
        // Handlers are added in order, Refusing first. CORS is switched on before Start.
        var server = new ApiServer(F, Json, new RequestDispatcher().AddRequestHandler(new Refusing()).AddRequestHandler(new Echo())) { EnableCors = true }.Start(url);
        try
        {
            // Once the server has started, changing EnableCors throws, so CORS must be set before
            // Start.
            Assert.Throws<ApplicationException>(() => server.EnableCors = false);
            // Paths that no handler claims get 404.
            Assert.Equal(404, Post(url + "nothing").Code);
            Assert.Equal(404, Post(url + "not-marked").Code);
            // A handler that throws and a handler that returns a Fail result both give 500. The
            // body carries the exception message or the "Fail: refused" text.
            var (thrown, refused) = (Post(url + "fail"), Post(url + "refuse"));
            Assert.Equal((500, 500), (thrown.Code, refused.Code));
            Assert.Contains("handler failed", thrown.Body);
            Assert.Contains("Fail: refused", refused.Body);

            // The preflight answer is an empty 200, and the X-Test header passed to Call comes
            // back in Access-Control-Allow-Headers.
            var options = Call(HttpMethod.Options, url + "hello", header: "X-Test");
            Assert.Equal((200, ""), (options.Code, options.Body));
            Assert.Equal("*", options.Rsp.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("X-Test", options.Rsp.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Contains("DELETE", options.Rsp.Headers.GetValues("Access-Control-Allow-Methods").Single());
            // With CORS on, ordinary responses carry the allow-origin header as well.
            Assert.Equal("*", Post(url + "hello").Rsp.Headers.GetValues("Access-Control-Allow-Origin").Single());

            // HEAD gets 200 with no body.
            var head = Call(HttpMethod.Head, url + "hello");
            Assert.Equal((200, ""), (head.Code, head.Body));
            // A GET reports its path without the leading slash, the method and the x query value.
            Assert.Equal("{\"path\":\"where\",\"method\":\"GET\",\"q\":\"7\"}", Call(HttpMethod.Get, url + "where?x=7").Body);
            // A list answer is written as a JSON array.
            Assert.Equal("[{\"n\":1},{\"n\":2}]", Post(url + "many").Body);
            // Text and markup answers are returned as they are, not wrapped in JSON.
            Assert.Equal("raw text", Post(url + "raw").Body);
            Assert.Equal("<p>body</p>", Post(url + "body").Body);
            // With "__functions" true in the request, the name is written into the output
            // unquoted.
            Assert.Equal("{\"hello\":function(){}}", Post(url + "hello", "{\"name\":\"function(){}\",\"__functions\":true}").Body);
        }
        finally { server.Stop(); }
    });

    [Fact]
    public void ApiServerOld_AnswersHandlersQueryAndErrors() => Within(() =>
    {
        var url = Url();
        // ApiServerOld is held to the same basic answers as ApiServer: handlers, query, 404, 500
        // and text bodies.
        var server = ApiServerOld.Create(F, new Echo()).Start(url);
        try
        {
            Assert.Equal("{\"hello\":\"old\"}", Post(url + "hello", "{\"name\":\"old\"}").Body);
            Assert.Equal("{\"path\":\"where\",\"method\":\"GET\",\"q\":\"1\"}", Call(HttpMethod.Get, url + "where?x=1").Body);
            Assert.Equal(404, Post(url + "nothing").Code);
            Assert.Equal(500, Post(url + "fail").Code);
            Assert.Equal("<p>body</p>", Post(url + "body").Body);
        }
        finally { server.Stop(); }
    });

    /// <summary>
    /// Frames each message as a two-byte little-endian length followed by the UTF-8 bytes, and
    /// reads the reply framed the same way. A 300-byte body is sent as 0x2C, 0x01. Only two bytes
    /// are written, so lengths must stay below 65536.
    /// </summary>
    static string PipeCall(Stream s, string body)
    {
        var b = Encoding.UTF8.GetBytes(body);
        s.Write(new[] { (byte)(b.Length & 0xFF), (byte)(b.Length >> 8) });
        s.Write(b);
        var head = new byte[2];
        s.ReadExactly(head);
        // << binds tighter than |, so the length is the low byte plus the high byte times 256.
        var answer = new byte[head[0] | head[1] << 8];
        s.ReadExactly(answer);
        return Encoding.UTF8.GetString(answer);
    }

    [Fact]
    public void ApiOverNamedPipe() => Within(() =>
    {
        // A GUID in the pipe name keeps concurrent runs from colliding.
        var name = "cytevio-" + Guid.NewGuid().ToString("n");
        // Requests name their action in "__meta", and the qx-get-info answer reports the "/" path
        // given to Meta.
        var server = ApiServer.Create(F, new Meta("/")).Start("pipe://" + name);
        try
        {
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            using (var other = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                Assert.Equal("{\"hello\":\"pipe\"}", PipeCall(pipe, "{\"__meta\":\"qx-hello\",\"name\":\"pipe\"}"));
                // a second client is served while the first stays connected, then the first again
                other.Connect(10000);
                Assert.Equal("{\"hello\":\"other\"}", PipeCall(other, "{\"__meta\":\"qx-hello\",\"name\":\"other\"}"));
                // An action no handler takes comes back as an empty reply rather than an error
                // body.
                Assert.Equal("", PipeCall(pipe, "{\"__meta\":\"qx-nothing\"}"));
            }
            // the next client is served once the first has gone
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                Assert.Equal("{\"path\":\"/\"}", PipeCall(pipe, "{\"__meta\":\"qx-get-info\"}"));
            }
        }
        finally { server.Stop(); }
    });

    /// <summary>
    /// Sends one text frame and reads a single receive into an 8192-byte buffer. Replies are
    /// expected to fit there and to arrive in one frame.
    /// </summary>
    static string WsCall(ClientWebSocket ws, string body)
    {
        ws.SendAsync(Encoding.UTF8.GetBytes(body), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        var buffer = new byte[8192];
        var r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
        return Encoding.UTF8.GetString(buffer, 0, r.Count);
    }

    [Fact]
    public void ApiOverWebSocket() => Within(() =>
    {
        var port = FreePort();
        // The listener prefix ends at /api/, and the rest of each connection URL picks the
        // handler.
        var server = ApiServer.Create(F, new Echo()).Start($"ws://127.0.0.1:{port}/api/");
        try
        {
            using (var ws = new ClientWebSocket())
            using (var other = new ClientWebSocket())
            {
                // The path is fixed at connect time, so every message on this socket goes to
                // hello.
                ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/api/hello"), CancellationToken.None).Wait();
                Assert.Equal("{\"hello\":\"ws\"}", WsCall(ws, "{\"name\":\"ws\"}"));
                // a second client is served while the first stays connected, then the first again
                other.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/api/where?x=5"), CancellationToken.None).Wait();
                // Messages over a WebSocket are reported as POST, with the query taken from the
                // connection URL.
                Assert.Equal("{\"path\":\"where\",\"method\":\"POST\",\"q\":\"5\"}", WsCall(other, "{}"));
                Assert.Equal("{\"hello\":\"again\"}", WsCall(ws, "{\"name\":\"again\"}"));
                // Closing the first client first shows that a later client on the same prefix is
                // still served.
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
            }
            using (var ws = new ClientWebSocket())
            {
                ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/api/where?x=3"), CancellationToken.None).Wait();
                Assert.Equal("{\"path\":\"where\",\"method\":\"POST\",\"q\":\"3\"}", WsCall(ws, "{}"));
            }
        }
        finally { server.Stop(); }
    });

    /// <summary>
    /// Meta("items") is registered ahead of Echo. Requests on other paths reach Echo.
    /// </summary>
    static readonly RequestDispatcher dispatcher = new RequestDispatcher().AddRequestHandler(new Meta("items")).AddRequestHandler(new Echo());
    static IData Req(string meta) => F.Create().Set("__meta", meta).Set("name", "m");

    [Fact]
    public void MetaTypeDispatch()
    {
        // The path "Items" still reaches Meta("items"), and the info answer keeps the request's
        // own casing.
        Assert.Equal("Items", dispatcher.ProcessRequest(Req("qx-get-info"), new Context("POST", "Items")).Value.AsData.Str("path"));
        Assert.Equal("m", dispatcher.ProcessRequest(Req("qx-hello"), new Context("POST", "items")).Value.AsData.Str("hello"));
    }

    [Fact]
    public void MetaType_DeclinesOtherPathsAndUnknownOrMissingTypes()
    {
        // On the "items" path, an unknown or missing __meta ends in an "unknown action" error that
        // names the path.
        Assert.Equal("Error: unknown action items", dispatcher.ProcessRequest(Req("qx-nothing"), new Context("POST", "items")).Info());
        Assert.Equal("Error: unknown action items", dispatcher.ProcessRequest(F.Create(), new Context("POST", "items")).Info());
        // On another path, the meta value is ignored and Echo answers.
        Assert.Equal("m", dispatcher.ProcessRequest(Req("qx-get-info"), new Context("POST", "hello")).Value.AsData.Str("hello"));
        // Called directly for a path it does not own, Meta returns the shared QxResponse.EmptyRV
        // instance.
        Assert.Same(QxResponse.EmptyRV, new Meta("items").HandleRequest(Req("qx-hello"), new Context("POST", "other")));
    }

    /// <summary>
    /// Keeps each (type, id) pair as a list of versions, where version n sits at index n-1.
    /// CurrentVersion is the list length, and List matches on the newest version's "link" value.
    /// </summary>
    class MemStore : IStoreRead<IConfiguration>, IStoreList<IConfiguration>, IStoreWrite<IConfiguration>
    {
        readonly Dictionary<(string, string), List<IConfiguration>> items = new();
        public IR<IEnumerable<string>> Types => items.Keys.Select(k => k.Item1).Distinct().AsRV();
        public IR<int> CurrentVersion(string type, string id) => (items.TryGetValue((type, id), out var v) ? v.Count : 0).AsRV();
        /// <summary>
        /// Versions are 1-based: Get with version 1 reads index 0.
        /// </summary>
        public IR<IConfiguration> Get(string type, string id, int version) => items[(type, id)][version - 1].AsRV();
        public IR<bool> Contains(string type, string id, int version) => (items.TryGetValue((type, id), out var v) && version <= v.Count).AsRV();
        public IR<IEnumerable<string>> IDs(string type) => items.Keys.Where(k => k.Item1 == type).Select(k => k.Item2).AsRV();
        public IR<IEnumerable<IConfiguration>> List(string type, string linkId) =>
            items.Where(p => p.Key.Item1 == type && p.Value.Last().Root.Str("link") == linkId).Select(p => p.Value.Last()).AsRV();
        /// <summary>
        /// With stores an empty history under the new id before the id is returned.
        /// </summary>
        public IR<string> Create(string type) => Guid.NewGuid().ToString("n").With(id => items[(type, id)] = new()).AsRV();
        public IR<bool> Delete(string type, string id) => items.Remove((type, id)).AsRV();
        /// <summary>
        /// Keeps only the newest entry and reports whether one is left.
        /// </summary>
        public IR<bool> PurgeHistory(string type, string id) => items[(type, id)].With(v => v.RemoveRange(0, v.Count - 1)).Any().AsRV();
        /// <summary>
        /// Stamps the caller's version plus one into the data before appending. A put with version
        /// 0 therefore answers 1 and becomes index 0.
        /// </summary>
        public IR<IConfiguration> Put(string type, string id, int version, IConfiguration data) =>
            data.With(d => d.Root.Set("version", version + 1)).With(items[(type, id)].Add).AsRV();
    }

    [Fact]
    public void StoreServerOverHttp() => Within(() =>
    {
        var url = Url();
        var store = new MemStore();
        var server = ApiServer.Create(F, new StoreServer(F, store, store, store)).Start(url);
        try
        {
            // Posts the request as JSON to the action path and parses the reply body.
            IData Rpc(string action, object request) => Data(Post(url + action, Json.Serialize(request)).Body);
            var id = Rpc("create", new { type = "doc" }).Str("result");
            // A put with version 0 and then one with version 1 yield versions 1 and 2.
            Assert.Equal(1, Rpc("put", new { type = "doc", id, version = 0, data = new { title = "t1", link = "L" } }).Int("version"));
            Assert.Equal(2, Rpc("put", new { type = "doc", id, version = 1, data = new { title = "t2", link = "L" } }).Int("version"));
            Assert.Equal(2, Rpc("current-version", new { type = "doc", id }).Int("result"));
            // Version 1 still holds the first title after the second put.
            Assert.Equal("t1", Rpc("get", new { type = "doc", id, version = 1 }).Data("result").Str("title"));
            Assert.True(Rpc("contains", new { type = "doc", id, version = 2 }).Bool("result"));
            // The types answer uses a "types" key, where the other actions use "result".
            Assert.Equal(new object[] { "doc" }, (List<object>)Rpc("types", new { })["types"]);
            Assert.Equal(new object[] { id }, (List<object>)Rpc("ids", new { type = "doc" })["result"]);
            // List matches on the newest version's link, so the title is "t2".
            Assert.Equal("t2", Rpc("list", new { type = "doc", linkId = "L" }).List("result").Single().Str("title"));
            Assert.True(Rpc("purge-history", new { type = "doc", id }).Bool("result"));
            Assert.True(Rpc("delete", new { type = "doc", id }).Bool("result"));
            // The camelCase spelling is accepted as well. After delete, the version count is 0.
            Assert.Equal(0, Rpc("currentVersion", new { type = "doc", id }).Int("result"));
        }
        finally { server.Stop(); }
    });

    [Fact]
    public void RestProxyForwardsToAnotherServer() => Within(() =>
    {
        var backUrl = Url();
        var frontUrl = Url();
        var back = ApiServer.Create(F, new Echo()).Start(backUrl);
        // The back server's URL is passed without its trailing slash.
        var front = ApiServer.Create(F, new RestProxy(backUrl.TrimEnd('/'), F, Json)).Start(frontUrl);
        try
        {
            Assert.Equal("{\"hello\":\"proxy\"}", Post(frontUrl + "hello", "{\"name\":\"proxy\"}").Body);
            // The echoed answer keeps POST and the path but has no "q", so the query string is not
            // forwarded.
            Assert.Equal("{\"path\":\"where\",\"method\":\"POST\"}", Post(frontUrl + "where?x=1").Body);
            var missing = Post(frontUrl + "nothing");
            // A 404 from the back server becomes a 500 at the front, and the body mentions 404.
            Assert.Equal(500, missing.Code);
            Assert.Contains("404", missing.Body);
        }
        finally { front.Stop(); back.Stop(); }
    });
}
