/*
 * The service's end of the pipe. StartAsync accepts clients until the server is disposed, each on
 * its own connection, and raises MessageReceived for every line a client sends. SendMessageAsync
 * writes to every connected client and drops one that went away. The pipe is in byte mode with
 * one JSON message a line; on Windows it lets local users in, since the service runs under
 * another account than the client.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace N90.Shared.Communication
{
    public class NamedPipeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly CancellationTokenSource _cancellation = new();
        /// <summary>
        /// The accept loop, every read loop, SendMessageAsync and Dispose can run on different
        /// threads and all touch this list, so each access holds its lock.
        /// </summary>
        private readonly List<PipeConnection> _connections = new();

        public event Action<IpcMessage>? MessageReceived;

        public NamedPipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// A cancellation from Dispose ends the returned task normally; any other failure while
        /// waiting is rethrown, which stops new clients from being accepted while existing
        /// connections carry on.
        /// </summary>
        public async Task StartAsync()
        {
            var token = _cancellation.Token;
            while (!token.IsCancellationRequested)
            {
                // Each server stream serves one client, so a new instance is made per connection.
                var stream = CreateStream();
                try
                {
                    await stream.WaitForConnectionAsync(token);
                }
                catch (Exception)
                {
                    stream.Dispose();
                    if (token.IsCancellationRequested) break;
                    throw;
                }

                var connection = new PipeConnection(stream);
                // The connection is added before its read loop starts; otherwise a loop that ended
                // at once could run Drop first and leave a dead connection in the list.
                lock (_connections) _connections.Add(connection);
                // Not awaited, so the loop goes straight back to waiting for the next client.
                _ = Task.Run(() => ReadLoopAsync(connection, token));
            }
        }

        private NamedPipeServerStream CreateStream()
        {
            if (OperatingSystem.IsWindows())
            {
                var security = new PipeSecurity();
                // Any authenticated user may read and write, and LocalSystem gets full control.
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            }
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task ReadLoopAsync(PipeConnection connection, CancellationToken token)
        {
            try
            {
                await foreach (var message in connection.ReadMessagesAsync(token))
                {
                    MessageReceived?.Invoke(message);
                }
            }
            catch (Exception)
            {
                // A client that went away ends its own connection only.
            }
            finally
            {
                // Runs after the end of the stream, a cancellation, or a line that is not valid
                // JSON, so a finished connection never stays in the list.
                Drop(connection);
            }
        }

        public async Task SendMessageAsync(IpcMessage message)
        {
            PipeConnection[] connections;
            // The snapshot lets writes, which can wait, run outside the lock, and lets Drop take
            // the lock inside the loop.
            lock (_connections) connections = _connections.ToArray();
            foreach (var connection in connections)
            {
                if (!await connection.WriteAsync(message))
                {
                    // A connection can be dropped both here and by its read loop; removing a
                    // missing item just returns false, and disposing a stream twice is harmless.
                    Drop(connection);
                }
            }
        }

        private void Drop(PipeConnection connection)
        {
            lock (_connections) _connections.Remove(connection);
            connection.Dispose();
        }

        public void Dispose()
        {
            // Cancelling first ends the accept loop and every read loop's token; disposing the
            // connections afterwards also ends any read still pending on a stream.
            _cancellation.Cancel();
            PipeConnection[] connections;
            lock (_connections)
            {
                connections = _connections.ToArray();
                _connections.Clear();
            }
            foreach (var connection in connections) connection.Dispose();
        }
    }

    /// <summary>
    /// One connected pipe, either end: reads and writes JSON messages a line each, one write at a
    /// time.
    /// </summary>
    internal sealed class PipeConnection : IDisposable
    {
        private static readonly UTF8Encoding Utf8 = new(false);
        private readonly PipeStream _stream;
        /// <summary>
        /// Lets one write run at a time, so two senders never interleave the bytes of two messages.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public PipeConnection(PipeStream stream)
        {
            _stream = stream;
        }

        public bool IsConnected { get; private set; } = true;

        public async IAsyncEnumerable<IpcMessage> ReadMessagesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
        {
            // leaveOpen keeps the stream usable for writes after the reader is disposed; closing
            // it is left to Dispose.
            using var reader = new StreamReader(_stream, Utf8, false, 4096, leaveOpen: true);
            try
            {
                string? line;
                while ((line = await reader.ReadLineAsync(token)) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // A line holding the literal null deserializes to null and is skipped; invalid
                    // JSON throws to the consumer.
                    var message = JsonSerializer.Deserialize<IpcMessage>(line);
                    if (message != null) yield return message;
                }
            }
            finally
            {
                IsConnected = false;
            }
        }

        /// <summary>
        /// False when the other end is gone.
        /// </summary>
        public async Task<bool> WriteAsync(IpcMessage message)
        {
            // Serialized before taking the lock; the serializer writes no raw line breaks inside
            // the JSON, so the appended newline is the only one and each message stays on one
            // line.
            var bytes = Utf8.GetBytes(JsonSerializer.Serialize(message) + "\n");
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(bytes);
                await _stream.FlushAsync();
                return true;
            }
            catch (Exception)
            {
                IsConnected = false;
                return false;
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public void Dispose()
        {
            IsConnected = false;
            _stream.Dispose();
        }
    }
}
