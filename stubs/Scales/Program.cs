// Stand-in for a scales device. Usage: Scales PORT [normal|fast_1ch]
// Each line read on standard input ("temp w0 w1 w2 w3", or "temp w" for fast_1ch) is sent as one
// packet to 127.0.0.1:PORT from a source port above 40000: header (running count mod 256), the
// values, then the byte-sum checksum.
using System.Net.Sockets;

int port = int.Parse(args[0]);
bool fast = args.Length > 1 && args[1] == "fast_1ch";

UdpClient client = null;
for (int sourcePort = 40001; client == null; sourcePort++)
{
    try { client = new UdpClient(sourcePort); }
    catch (SocketException) { }
}

int count = 0;
string line;
while ((line = Console.ReadLine()) != null)
{
    var values = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ushort.Parse).ToArray();
    count++;
    var packet = new List<byte> { (byte)(count % 256) };
    if (fast)
    {
        packet.AddRange(BitConverter.GetBytes(values[1]));
        packet.Add((byte)values[0]);
    }
    else
    {
        foreach (ushort value in values.Take(5)) packet.AddRange(BitConverter.GetBytes(value));
    }
    packet.Add((byte)packet.Sum(b => b));
    client.Send(packet.ToArray(), packet.Count, "127.0.0.1", port);
}
