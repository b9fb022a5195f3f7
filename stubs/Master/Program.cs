// Stand-in for the master service. It listens on UDP 3021, prints each datagram it receives (the
// heartbeat) and remembers each sender. Each line read on standard input is sent to every sender
// as {"cmd":"scales_debug+service","param":LINE}, the line being the param string.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var server = new UdpClient(3021);
var senders = new ConcurrentDictionary<IPEndPoint, bool>();

new Thread(() =>
{
    while (true)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        byte[] data = server.Receive(ref from);
        senders[from] = true;
        Console.WriteLine(from + ": " + Encoding.UTF8.GetString(data));
    }
}) { IsBackground = true }.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    byte[] command = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { cmd = "scales_debug+service", param = line }));
    foreach (var sender in senders.Keys)
    {
        server.Send(command, command.Length, sender);
    }
}
