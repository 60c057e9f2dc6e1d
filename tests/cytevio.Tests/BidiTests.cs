
namespace cytevio.Tests;

public class BidiTests
{
    [Fact]
    public void Job12_BidiExecutesFromClientToServerAndBack() => Within(() =>
    {
        var port = FreePort();
        var server = new BidiServer(F, Json, new RequestDispatcher().AddRequestHandler(new Echo()));
        server.Start(port);
        var client = new BidiClient(F, Json, new RequestDispatcher().AddRequestHandler(new Meta("ask")), "client-1");
        var connected = new ManualResetEventSlim();
        client.Connect("127.0.0.1", port, connected.Set);
        Assert.True(connected.Wait(10000));

        Assert.Equal("to server", client.Execute("hello", F.Create().Set("name", "to server"), null).Value.Str("hello"));
        Assert.Equal("where", client.Execute("where", F.Create(), null).Value.Str("path"));

        Assert.True(SpinWait.SpinUntil(() => server.GetConnection("client-1") != null, 10000));
        Assert.Equal((1, "client-1"), (server.ConnectionCount, server.ConnectionIDs[0]));
        Assert.Null(server.GetConnection("other"));
        var back = server.GetConnection("client-1").Execute("ask", F.Create().Set("__meta", "qx-hello").Set("name", "to client"), null);
        Assert.Equal("to client", back.Value.Str("hello"));
    });
}
