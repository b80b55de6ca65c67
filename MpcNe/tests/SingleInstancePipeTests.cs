/*
 * Starts the single-instance pipe server with a callback that queues each received path, then
 * sends paths the way a second instance would and checks what arrives, including empty input and a
 * trailing carriage return.
 */
using System.Collections.Concurrent;

namespace MpcNe.Tests;

public class SingleInstancePipeTests
{
    [Fact]
    public void ServerReceivesWhatASecondInstanceSends()
    {
        // Lets the test thread block until the server's callback, running on another thread, hands
        // over a path.
        var received = new BlockingCollection<string?>();
        using var cts = new CancellationTokenSource();
        SingleInstancePipe.StartServer(path => received.Add(path), cts.Token);

        string? Send(string path)
        {
            // The server loop starts on a worker thread; give it a moment to listen.
            Assert.True(SpinWait.SpinUntil(() => SingleInstancePipe.TrySendPath(path), TimeSpan.FromSeconds(10)));
            Assert.True(received.TryTake(out var got, TimeSpan.FromSeconds(5)));
            return got;
        }

        Assert.Equal("/media/a b.mkv", Send("/media/a b.mkv"));
        // An empty path arrives as null rather than as an empty string.
        Assert.Null(Send(""));
        // A trailing carriage return is trimmed before the callback sees the path.
        Assert.Equal("C:\\x.mp3", Send("C:\\x.mp3\r"));
        cts.Cancel();
    }
}
