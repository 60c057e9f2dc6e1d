
namespace cytevio.Tests;

public class BidiTests
{
    [Fact]
    public void BidiExecutesFromClientToServerAndBack() => Within(() =>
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

        // A failing handler or an unknown action is answered with its error; an answer that never
        // comes (a text result is not sent) fails after the timeout; an oversized message is
        // refused and the link stays usable.
        Assert.Contains("handler failed", client.Execute("fail", F.Create(), null).Info());
        Assert.Equal("Error: unknown action nothing", client.Execute("nothing", F.Create(), null).Info());
        client.ExecuteTimeout = TimeSpan.FromSeconds(1);
        Assert.True(client.Execute("raw", F.Create(), null).Failure);
        Assert.Throws<InvalidDataException>(() => client.Execute("hello", F.Create().Set("name", new string('x', 70000)), null));
        Assert.Equal("again", client.Execute("hello", F.Create().Set("name", "again"), null).Value.Str("hello"));

        // A second client under a live id is refused; the first one stays registered.
        var twin = new BidiClient(F, Json, new RequestDispatcher(), "client-1");
        var twinConnected = new ManualResetEventSlim();
        twin.Connect("127.0.0.1", port, twinConnected.Set);
        Assert.True(twinConnected.Wait(10000));
        Thread.Sleep(500);
        Assert.Equal("to client", server.GetConnection("client-1").Execute("ask", F.Create().Set("__meta", "qx-hello").Set("name", "to client"), null).Value.Str("hello"));
    });
}
