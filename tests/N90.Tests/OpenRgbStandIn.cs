using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace N90.Tests
{
    /// <summary>
    /// Starts the OpenRGB stand-in that the build puts beside the tests, and sets or reads its
    /// first LED over the SDK protocol as another OpenRGB client would.
    /// </summary>
    internal static class OpenRgbStandIn
    {
        public static Process Start(int port)
        {
            var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "OpenRGB", "OpenRGB"), $"--server --server-port {port}")
            {
                RedirectStandardOutput = true
            })!;
            process.StandardOutput.ReadLine();
            return process;
        }

        public static void Stop(Process process)
        {
            process.Kill(true);
            process.WaitForExit();
        }

        /// <summary>
        /// The SDK has no replies to writes, so a write is seen once a later read shows it.
        /// </summary>
        public static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
            Xunit.Assert.True(condition());
        }

        public static void SetColor(int port, byte r, byte g, byte b)
        {
            var payload = new byte[6 + 16];
            BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)payload.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), 4);
            for (int led = 0; led < 4; led++) { payload[6 + 4 * led] = r; payload[7 + 4 * led] = g; payload[8 + 4 * led] = b; }
            using var client = new TcpClient("127.0.0.1", port);
            Send(client.GetStream(), 1050, payload);
        }

        /// <summary>
        /// The stand-in's block ends with its four LEDs' colours.
        /// </summary>
        public static (byte R, byte G, byte B) ReadFirstColor(int port)
        {
            using var client = new TcpClient("127.0.0.1", port);
            Send(client.GetStream(), 1, Array.Empty<byte>());
            var block = ReadReply(client.GetStream());
            int first = block.Length - 16;
            return (block[first], block[first + 1], block[first + 2]);
        }

        private static void Send(NetworkStream stream, uint id, byte[] payload)
        {
            var packet = new byte[16 + payload.Length];
            Encoding.ASCII.GetBytes("ORGB").CopyTo(packet, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), id);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)payload.Length);
            payload.CopyTo(packet, 16);
            stream.Write(packet);
        }

        private static byte[] ReadReply(NetworkStream stream)
        {
            var header = new byte[16];
            stream.ReadExactly(header);
            var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
            stream.ReadExactly(payload);
            return payload;
        }
    }
}
