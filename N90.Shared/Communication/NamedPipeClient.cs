/*
 * The client's end of the pipe: connects to the service's NamedPipeServer, raises MessageReceived
 * for every message the service sends, and sends messages to it, one JSON message a line.
 */
using System.IO.Pipes;

namespace N90.Shared.Communication
{
    public class NamedPipeClient
    {
        private readonly string _pipeName;
        private PipeConnection? _connection;

        public event Action<IpcMessage>? MessageReceived;

        public NamedPipeClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        public bool IsConnected => _connection?.IsConnected == true;

        /// <summary>
        /// False when no server answers within the timeout.
        /// </summary>
        public async Task<bool> ConnectAsync(int timeoutMs)
        {
            var stream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await stream.ConnectAsync(timeoutMs);
            }
            catch (Exception)
            {
                stream.Dispose();
                return false;
            }

            var connection = new PipeConnection(stream);
            _connection = connection;
            _ = Task.Run(() => ReadLoopAsync(connection));
            return true;
        }

        private async Task ReadLoopAsync(PipeConnection connection)
        {
            try
            {
                await foreach (var message in connection.ReadMessagesAsync(CancellationToken.None))
                {
                    MessageReceived?.Invoke(message);
                }
            }
            catch (Exception)
            {
                // The service went away; IsConnected now reads false.
            }
        }

        public async Task SendMessageAsync(IpcMessage message)
        {
            if (_connection != null)
            {
                await _connection.WriteAsync(message);
            }
        }
    }
}
