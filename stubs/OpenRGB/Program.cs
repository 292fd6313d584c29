/*
 * Stand-in for OpenRGB (a host program these machines lack): a small OpenRGB SDK server at protocol
 * version 0 on 127.0.0.1, at the port given with OpenRGB's own "--server-port N" (6742 by
 * default). It serves one controller with a few LEDs: it answers the controller count and data,
 * takes a client name, and keeps the colours of UPDATELEDS so that later data requests return them.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = 6742;
int portIndex = Array.IndexOf(args, "--server-port");
if (portIndex >= 0 && portIndex + 1 < args.Length) port = int.Parse(args[portIndex + 1]);

var controller = new Controller();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"OpenRGB stand-in: SDK server on 127.0.0.1:{port}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client, controller));
}

static async Task Serve(TcpClient client, Controller controller)
{
    using (client)
    {
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                if (Encoding.ASCII.GetString(header, 0, 4) != "ORGB") return;
                uint device = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                uint id = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                await stream.ReadExactlyAsync(payload);

                byte[]? reply = id switch
                {
                    0 => BitConverter.GetBytes(1u),
                    1 when device == 0 => controller.Data(),
                    40 => BitConverter.GetBytes(0u),
                    _ => null
                };
                if (id == 50) Console.WriteLine("Client: " + Encoding.UTF8.GetString(payload).TrimEnd('\0'));
                if (id == 1050 && device == 0) controller.UpdateLeds(payload);
                if (reply == null) continue;

                var packet = new byte[16 + reply.Length];
                header.AsSpan(0, 12).CopyTo(packet);
                BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)reply.Length);
                reply.CopyTo(packet, 16);
                await stream.WriteAsync(packet);
            }
        }
        catch (Exception)
        {
            // The client went away.
        }
    }
}

class Controller
{
    private readonly byte[][] colors = Enumerable.Range(0, 4).Select(_ => new byte[4]).ToArray();

    public void UpdateLeds(byte[] payload)
    {
        int count = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(4));
        lock (colors)
        {
            for (int i = 0; i < Math.Min(count, colors.Length); i++)
                colors[i] = payload.AsSpan(6 + 4 * i, 4).ToArray();
            Console.WriteLine($"LEDs set: first R={colors[0][0]} G={colors[0][1]} B={colors[0][2]}");
        }
    }

    /// <summary>
    /// The controller data block at protocol version 0.
    /// </summary>
    public byte[] Data()
    {
        var block = new MemoryStream();
        var w = new BinaryWriter(block);
        void Text(string s) { w.Write((ushort)(s.Length + 1)); w.Write(Encoding.ASCII.GetBytes(s + "\0")); }

        w.Write(0u);                      // block size, filled in below
        w.Write(0);                       // device type
        foreach (var s in new[] { "N90 Stand-in RGB", "OpenRGB stand-in controller", "1.0", "0001", "stand-in" }) Text(s);
        w.Write((ushort)1);               // one mode
        w.Write(0);                       // active mode
        Text("Direct");
        w.Write(0);                       // mode value
        for (int i = 0; i < 8; i++) w.Write(0u); // flags, speeds, colour limits, speed, direction, colour mode
        w.Write((ushort)0);               // mode colours
        w.Write((ushort)1);               // one zone
        Text("Strip");
        w.Write(1);                       // linear zone
        w.Write((uint)colors.Length); w.Write((uint)colors.Length); w.Write((uint)colors.Length);
        w.Write((ushort)0);               // no matrix
        w.Write((ushort)colors.Length);
        for (int i = 0; i < colors.Length; i++) { Text($"LED {i + 1}"); w.Write((uint)i); }
        w.Write((ushort)colors.Length);
        lock (colors) foreach (var c in colors) w.Write(c);
        w.Flush();
        var data = block.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)data.Length);
        return data;
    }
}
