/*
 * Plays the master side of MasterInterface on loopback. The slave's Send must reach the socket
 * bound on server_port as JSON carrying cmd, name and version. The reply goes back to the endpoint
 * the heartbeat came from, and the slave must parse it and raise onCommand with cmd and param. The
 * handler and the link are removed in the finally block, since both are static and would carry
 * into other tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calibrator.Tests
{
    public class MasterInterfaceTests
    {
        [Fact]
        public void HeartbeatReachesMasterAndCommandsComeBack()
        {
            // The master socket is bound before Init and Send, or the heartbeat would have no
            // receiver.
            using var master = new UdpClient(new IPEndPoint(IPAddress.Loopback, MasterInterface.server_port));
            // With the timeout, Receive throws after two seconds instead of blocking the test run.
            master.Client.ReceiveTimeout = 2000;
            SlaveCommand received = null;
            var arrived = new ManualResetEventSlim();
            MasterInterface.MethodOnCommand handler = (command, host, rport, lport) => { received = command; arrived.Set(); };
            MasterInterface.onCommand += handler;
            MasterInterface.Init();
            try
            {
                MasterInterface.Send(new SlaveCommand { cmd = "slave_status", name = "ScalesServiceUtil", version = "1.2.3.4" });
                var from = new IPEndPoint(IPAddress.Any, 0);
                JObject heartbeat = JObject.Parse(Encoding.UTF8.GetString(master.Receive(ref from)));
                Assert.Equal("slave_status", (string)heartbeat["cmd"]);
                Assert.Equal("ScalesServiceUtil", (string)heartbeat["name"]);
                Assert.Equal("1.2.3.4", (string)heartbeat["version"]);

                byte[] reply = Encoding.ASCII.GetBytes("{\"cmd\":\"train_info\",\"param\":\"42\"}");
                // Sending to from, the slave's own sending endpoint, is what lets its receive loop
                // see the command.
                master.Send(reply, reply.Length, from);
                Assert.True(arrived.Wait(2000));
                Assert.Equal("train_info", received.cmd);
                Assert.Equal("42", received.param);
            }
            finally
            {
                MasterInterface.onCommand -= handler;
                MasterInterface.End();
            }
        }
    }
}
