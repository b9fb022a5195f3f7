/*
 * Wraps a UdpClient with one receive thread that raises onReceive for each datagram. Sending is
 * separately gated by Start and Stop. The required order is Init, then Start before any Send, then
 * Close to end the thread.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;

public class UDPClient
{
    Thread childThread;
    UdpClient udpClient;
    public int port;
    /// <summary>
    /// This flag gates only sending. Receiving runs from Init until Close, regardless of it.
    /// </summary>
    bool enabled = false;
    bool threadDone = false;
    public delegate void MethodReceive(byte[] message, string host, int rport, int lport);
    public event MethodReceive onReceive;
    public delegate void MethodLog(string message);
    public event MethodLog onLog;

    public const int SIO_UDP_CONNRESET = -1744830452;

    public void Init()
    {
        int localPort = 0;
        Init(localPort);
    }

    public void Init(int port)
    {
        udpClient = new UdpClient(port);
        // solution to exception when the UDP port is not opened yet
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            udpClient.Client.IOControl((IOControlCode)SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
        // The port field holds the port actually bound, which matters when 0 asked the OS to
        // choose one.
        udpClient.EnableBroadcast = true;
        this.port = GetLocalPort();

        // pokretanje thread-a
        if (childThread == null)
        {
            // The thread is created only once. A second Init replaces the socket, and the existing
            // loop picks up the new one.
            childThread = new Thread(new ThreadStart(ThreadLoop));
            childThread.Priority = ThreadPriority.Normal;
            childThread.Start();
        }
        Log("UDP socket opened on port " + this.port);
    }

    public void Close()
    {
        Stop();
        // threadDone is set before the socket is closed. The blocked Receive then fails, and the
        // loop sees the flag and exits.
        threadDone = true;
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
        Log("UDP socket closed");
    }

    public void Start()
    {
        enabled = true;
    }

    public void Stop()
    {
        enabled = false;
    }

    public bool isStarted()
    {
        return enabled;
    }

    public int GetLocalPort()
    {
        return ((IPEndPoint)udpClient.Client.LocalEndPoint).Port;
    }

    // thead za asinhrono primanje UDP poruka
    void ThreadLoop()
    {
        while (threadDone == false)
        {
            try
            {
                byte[] receiveBytes = null;

                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // Receive errors, including those from a closed or null socket, leave
                    // receiveBytes null. The loop then tries again.
                    receiveBytes = udpClient.Receive(ref endPoint);
                }
                catch (System.Exception)
                {
                }
                if (receiveBytes == null)
                {
                    continue;
                }
                if (endPoint != null)
                {
                    if (onReceive != null)
                    {
                        // Both ports pass through ushort before reaching handlers, so they are
                        // always in the range 0 to 65535.
                        onReceive(receiveBytes, endPoint.Address.ToString(), (ushort)endPoint.Port, (ushort)this.port);
                    }
                    continue;
                }
            }
            catch (System.Exception)
            {
            }
            Thread.Sleep(10);
        }

    }

    public void Send(string msg, string host, int port)
    {
        if (!enabled)
        {
            return;
        }

        if (udpClient == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(host))
        {
            return;
        }

        if (port == 0)
        {
            return;
        }

        Byte[] sendBytes = Encoding.UTF8.GetBytes(msg);
        Send(sendBytes, sendBytes.Length, host, port);
    }

    /// <summary>
    /// Returns the number of bytes sent. It returns 0 when sending is stopped, the socket is gone,
    /// the host is empty, the port is 0, or the send throws.
    /// </summary>
    public int Send(byte[] msg, int len, string host, int port)
    {
        if (!enabled)
        {
            return 0;
        }

        if (udpClient == null)
        {
            return 0;
        }

        if (string.IsNullOrEmpty(host))
        {
            return 0;
        }

        if (port == 0)
        {
            return 0;
        }

        int res = 0;
        try
        {
            res = udpClient.Send(msg, len, host, port);
        }
        catch (System.Exception)
        {
        }
        return res;
    }

    void Log(string message)
    {
        if (onLog != null)
        {
            onLog(message);
        }
    }
}
