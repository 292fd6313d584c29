/*
 * Tests NamedPipeServer and NamedPipeClient directly, with a separate pipe name for each test.
 * Receive subscribes a handler that completes a task with the first message that arrives. Within
 * limits each wait to ten seconds, so a lost message fails the test instead of hanging it.
 */
using System.IO.Pipes;
using N90.Shared.Communication;
using Xunit;

namespace N90.Tests
{
    public class PipeMessagingTests
    {
        private static async Task<T> Within<T>(Task<T> task) =>
            await task.WaitAsync(TimeSpan.FromSeconds(10));

        private static TaskCompletionSource<IpcMessage> Receive(Action<Action<IpcMessage>> subscribe)
        {
            var received = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps only the first message; later messages are ignored without
            // throwing.
            subscribe(m => received.TrySetResult(m));
            return received;
        }

        [Fact]
        public async Task MessagesGoEachWayBetweenServerAndClient()
        {
            using var server = new NamedPipeServer("N90_Test_Pipe_1");
            var atServer = Receive(h => server.MessageReceived += h);
            _ = server.StartAsync();

            var client = new NamedPipeClient("N90_Test_Pipe_1");
            var atClient = Receive(h => client.MessageReceived += h);
            Assert.True(await client.ConnectAsync(5000));
            Assert.True(client.IsConnected);

            // The data holds a non-ASCII letter and a newline, and both must arrive unchanged.
            await client.SendMessageAsync(new IpcMessage { Type = MessageType.CustomStringChanged, Data = "héllo\nworld" });
            var up = await Within(atServer.Task);
            Assert.Equal(MessageType.CustomStringChanged, up.Type);
            Assert.Equal("héllo\nworld", up.Data);

            await server.SendMessageAsync(new IpcMessage { Type = MessageType.DataUpdated, Data = "{\"a\":1}" });
            var down = await Within(atClient.Task);
            Assert.Equal(MessageType.DataUpdated, down.Type);
            Assert.Equal("{\"a\":1}", down.Data);
        }

        [Fact]
        public async Task EveryClientReceivesAndOneThatWentAwayDoesNotStopTheOthers()
        {
            using var server = new NamedPipeServer("N90_Test_Pipe_2");
            _ = server.StartAsync();

            var first = new NamedPipeClient("N90_Test_Pipe_2");
            var second = new NamedPipeClient("N90_Test_Pipe_2");
            var atFirst = Receive(h => first.MessageReceived += h);
            var atSecond = Receive(h => second.MessageReceived += h);
            Assert.True(await first.ConnectAsync(5000));
            // A raw pipe stream connects between the two clients and is disposed after a 200 ms
            // pause. The server therefore holds one connection that is already closed when it
            // sends, and both real clients must still get x.
            var gone = new NamedPipeClientStream(".", "N90_Test_Pipe_2", PipeDirection.InOut, PipeOptions.Asynchronous);
            await gone.ConnectAsync(5000);
            Assert.True(await second.ConnectAsync(5000));
            await Task.Delay(200);
            gone.Dispose();

            await server.SendMessageAsync(new IpcMessage { Type = MessageType.OpenRgbStatusReport, Data = "x" });
            // A second send after the first makes the server write again past the closed
            // connection. Each handler has kept only x, the first message.
            await server.SendMessageAsync(new IpcMessage { Type = MessageType.OpenRgbStatusReport, Data = "y" });

            Assert.Equal("x", (await Within(atFirst.Task)).Data);
            Assert.Equal("x", (await Within(atSecond.Task)).Data);
        }
    }
}
