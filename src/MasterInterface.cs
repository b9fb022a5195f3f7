using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using Newtonsoft.Json;

public class SlaveCommand
{
    /// <summary>
    /// Newtonsoft.Json maps these public fields by name. Members missing from incoming JSON keep
    /// their default values.
    /// </summary>
    public string cmd = "";
    public string name = "";
    public int id = 0;
    public string version = "";
    public string param = "";
    public int paramInt = 0;
    public string param2 = "";
    public int paramInt2 = 0;
    public List<string> values = new List<string>();
    public List<int> valuesInt = new List<int>();
};

public static class MasterInterface
{
    public static int server_port = 3021;

    static UDPClient udpClient;

    public delegate void MethodOnCommand(SlaveCommand command, string host, int rport, int lport);
    public static event MethodOnCommand onCommand;

    public static void Init()
    {
        udpClient = new UDPClient();
        udpClient.onReceive += UdpClient_onReceive;
        // Port 0 lets the OS choose a free local port. Replies from the server arrive on that
        // port.
        udpClient.Init(0);
        // Without Start, UDPClient.Send drops every message silently.
        udpClient.Start();
    }

    public static void End()
    {
        Log.Show("killing MasterInterface UDPClient");
        if (udpClient != null)
        {
            udpClient.Stop();
            udpClient.onReceive -= UdpClient_onReceive;
            udpClient.Close();
            udpClient = null;
        }
    }

    public static void Send(SlaveCommand command)
    {
        udpClient?.Send(JsonConvert.SerializeObject(command), "127.0.0.1", server_port);
    }

    public static void Send(string commandStr)
    {
        udpClient?.Send(commandStr, "127.0.0.1", server_port);
    }

    private static void UdpClient_onReceive(byte[] message, string host, int rport, int lport)
    {
        string text = Encoding.UTF8.GetString(message);
        try
        {
            // The handlers run on UDPClient's receive thread. Malformed JSON and exceptions thrown
            // by handlers are both swallowed.
            SlaveCommand command = JsonConvert.DeserializeObject<SlaveCommand>(text);
            if (onCommand != null)
            {
                onCommand(command, host, rport, lport);
            }
        }
        catch { }
    }
}
