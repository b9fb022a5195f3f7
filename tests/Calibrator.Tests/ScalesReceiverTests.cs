/*
 * Sends built packets over loopback to ScalesReceiver and collects what it raises through
 * onParseComplete. A packet is a header byte, then two-byte values in the machine's byte order,
 * then a checksum byte that is the sum of the others modulo 256. The true constructor argument
 * goes with 12-byte standard packets: header, temperature and four weights. The false argument
 * goes with 5-byte fast packets: header, one weight and a temperature byte. The tests cover
 * packets split over datagrams, stray and bad bytes, loss counting from wrapped headers and
 * temperature conversion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calibrator;
using Xunit;

// Receivers, the master link and the loaded config are static state and fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calibrator.Tests
{
    public class ScalesReceiverTests
    {
        /// <summary>
        /// Byte addition wraps, so the checksum is the body sum modulo 256; for 8, 0x39, 0x30, 25
        /// it is 138.
        /// </summary>
        static byte[] Packet(params byte[] body)
        {
            byte sum = 0;
            foreach (byte b in body) sum += b;
            return body.Append(sum).ToArray();
        }

        static byte[] Normal(byte header, ushort temp, ushort w0, ushort w1, ushort w2, ushort w3)
        {
            var body = new List<byte> { header };
            foreach (ushort v in new[] { temp, w0, w1, w2, w3 }) body.AddRange(BitConverter.GetBytes(v));
            return Packet(body.ToArray());
        }

        /// <summary>
        /// Collects up to count messages, waiting up to two seconds for each, then expects nothing
        /// more within 200 ms. End in finally frees the fixed port for the next test.
        /// </summary>
        static List<(ushort id, ScalesReceiver.normalMsg msg, uint counter)> Receive(ScalesReceiver receiver, int count, Action send)
        {
            var got = new BlockingCollection<(ushort, ScalesReceiver.normalMsg, uint)>();
            receiver.onParseComplete += (id, msg, counter, lost) => got.Add((id, msg, counter));
            try
            {
                send();
                var list = new List<(ushort, ScalesReceiver.normalMsg, uint)>();
                while (list.Count < count && got.TryTake(out var item, 2000)) list.Add(item);
                Assert.False(got.TryTake(out _, 200), "an extra message arrived");
                return list;
            }
            finally
            {
                receiver.End();
            }
        }

        [Fact]
        public void StandardMessagesAreParsedAcrossDatagrams()
        {
            ushort port = ScalesConfigLoader.PORT_BASE + 3;
            ushort sourcePort = ScalesConfigLoader.PORT_BASE + 4;
            // The leading 0x55 matches no packet, so the receiver must skip it before the first
            // 12-byte packet.
            byte[] stream = new byte[] { 0x55 }
                .Concat(Normal(1, 500, 1000, 2000, 3000, 4000))
                .Concat(Normal(2, 501, 1001, 2001, 3001, 4001))
                .Concat(Normal(3, 502, 1002, 2002, 3002, 4002)).ToArray();
            var receiver = new ScalesReceiver(port, true);
            // The expected id 4 equals this sender's port minus PORT_BASE, while the fast test's
            // id 5 equals the receiver's own port minus PORT_BASE.
            using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, sourcePort));
            var got = Receive(receiver, 3, () =>
            {
                // 19 bytes are the stray byte, one full packet and 6 bytes of the second, so the
                // second packet is split across datagrams; the pause keeps the two reads apart.
                sender.Send(stream.Take(19).ToArray(), 19, "127.0.0.1", port);
                System.Threading.Thread.Sleep(100);
                sender.Send(stream.Skip(19).ToArray(), stream.Length - 19, "127.0.0.1", port);
            });

            Assert.Equal(3, got.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(4, got[i].id);
                // The counter runs 1, 2, 3 with the messages parsed, whatever the headers were.
                Assert.Equal((uint)(i + 1), got[i].counter);
                Assert.Equal(500 + i, got[i].msg.Temp0);
                Assert.Equal(new[] { 1000 + i, 2000 + i, 3000 + i, 4000 + i },
                    new int[] { got[i].msg.Tenzo0, got[i].msg.Tenzo1, got[i].msg.Tenzo2, got[i].msg.Tenzo3 });
            }
            Assert.Equal(0u, receiver.GetLostPktCount());
        }

        [Fact]
        public void LostPacketsAreTheHeadersSkipped()
        {
            // Headers 254, 255, 2: after 255 comes 0, so 0 and 1 are missing and two losses are
            // expected; starting at 254 counts no loss.
            ushort port = ScalesConfigLoader.PORT_BASE + 6;
            // The sender's header starts anywhere and wraps at 256; here 0 and 1 never arrive.
            byte[] stream = Normal(254, 500, 1000, 0, 0, 0)
                .Concat(Normal(255, 500, 1000, 0, 0, 0))
                .Concat(Normal(2, 500, 1000, 0, 0, 0)).ToArray();
            var receiver = new ScalesReceiver(port, true);
            using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Receive(receiver, 3, () => sender.Send(stream, stream.Length, "127.0.0.1", port));

            Assert.Equal(2u, receiver.GetLostPktCount());
        }

        [Fact]
        public void FastMessageSkipsBadChecksumAndUsesOwnPort()
        {
            ushort port = ScalesConfigLoader.PORT_BASE + 5;
            // The body bytes 7, 0x10, 0x27, 30 sum to 92, so a checksum of 0 is wrong. The
            // receiver must drop this packet and find the good one in the same datagram.
            byte[] bad = { 7, 0x10, 0x27, 30, 0 };
            byte[] good = Packet(8, 0x39, 0x30, 25);
            var receiver = new ScalesReceiver(port, false);
            using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] datagram = bad.Concat(good).ToArray();
            var got = Receive(receiver, 1, () => sender.Send(datagram, datagram.Length, "127.0.0.1", port));

            Assert.Single(got);
            Assert.Equal(5, got[0].id);
            // 0x39 then 0x30 read low byte first give 0x3039, 12345; the test expects the raw
            // temperature byte 25 to give Temp0 100.
            Assert.Equal(12345, got[0].msg.Tenzo0);
            Assert.Equal(100, got[0].msg.Temp0);
            Assert.Equal(0, got[0].msg.Tenzo1 + got[0].msg.Tenzo2 + got[0].msg.Tenzo3);
        }

        [Fact]
        public void ConvertTempGivesCelsiusOrTheFailureValue()
        {
            // A raw 511 gives 25.0 °C to one decimal, while a raw 2000 gives -273.15, absolute
            // zero, which the test name calls the failure value.
            Assert.Equal(25.0f, ScalesReceiver.convertTemp(511), 1);
            Assert.Equal(-273.15f, ScalesReceiver.convertTemp(2000));
        }
    }
}
