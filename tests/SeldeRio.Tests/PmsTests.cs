/*
 * Checks PMS framing. PmsMessage.AddChar builds a frame one character at a time and returns true
 * once it is complete. EnhancedPmsMessage writes and reads the UWS number, the sequence and the
 * fields. Command takes the name and the JSON data from the first two fields. The last test runs a
 * PmsChannel client against a plain TcpListener to see the idle ping and a receive that times out.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using GALVOTO.WELVAVIO.PMS;
using Xunit;

namespace SeldeRio.Tests
{
    public class PmsTests
    {
        /// <summary>
        /// Feeds a stream to PmsMessage.AddChar until a frame is complete; null at its end.
        /// </summary>
        public static PmsMessage Read(Stream s)
        {
            PmsMessage msg = new PmsMessage();
            // ReadByte gives -1 at the end of the stream; the cast maps each byte to the char of
            // the same value, through no code page.
            for (int b = s.ReadByte(); b >= 0; b = s.ReadByte())
                if (msg.AddChar((char)b)) return msg;
            return null;
        }

        static PmsMessage Feed(string frame)
        {
            PmsMessage msg = new PmsMessage();
            foreach (char ch in frame)
                if (msg.AddChar(ch)) return msg;
            return null;
        }

        [Fact]
        public void FrameComesBackWithItsUwsSequenceAndFields()
        {
            string[] fields = { "Insert", "{\"excisecode\":\"22N\"}" };
            // A round trip: the frame that ToString writes is fed back in and parsed.
            EnhancedPmsMessage back = new EnhancedPmsMessage(Feed(new EnhancedPmsMessage(123, "", 42, fields).ToString()));
            Assert.Equal(123, back.Uws);
            Assert.Equal(42, back.Seq);
            Assert.Equal(fields, back.Fields);
        }

        [Fact]
        public void PingFrameIsPingAndNotEnhanced()
        {
            PmsMessage msg = Feed(new PmsEventArgs().ToString());
            Assert.True(msg.IsPing);
            Assert.False(msg.IsEnhanced);
        }

        [Fact]
        public void HeaderNotFollowedByStxDropsTheFrame()
        {
            string frame = new EnhancedPmsMessage(1, "", 1, new string[] { "Test", "{}" }).ToString();
            // SOH, nine UWS digits and sixteen header characters come before STX.
            Assert.Equal('\x02', frame[26]);
            // With X in place of STX, AddChar never completes the frame, so Feed reaches the end
            // and returns null.
            Assert.Null(Feed(frame.Remove(26, 1).Insert(26, "X")));
        }

        [Fact]
        public void CommandNameAndDataAreFieldsZeroAndOne()
        {
            Command cmd = new Command(null, new EnhancedPmsMessage(1, "", 1, new string[] { "Insert", "{}" }));
            Assert.Equal("Insert", cmd.Name);
            Assert.Equal("{}", cmd.Data);
            Assert.True(cmd.IsValid);
            Assert.False(new Command(null, new EnhancedPmsMessage(1, "", 1, new string[] { "", "{}" })).IsValid);
        }

        [Fact]
        public void DataOnAOneFieldMessageKeepsTheName()
        {
            Command cmd = new Command(null, new EnhancedPmsMessage(1, "", 1, new string[] { "Test" }));
            // On a message holding only the name, setting Data adds a second field rather than
            // replacing the name.
            cmd.Data = "{}";
            Assert.Equal(new string[] { "Test", "{}" }, cmd.Message.Fields);
        }

        [Fact]
        public void IdleClientPingsItsServerAndReceiveTimesOut()
        {
            int port = ServiceTests.SparePort();
            TcpListener server = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            PmsChannel client = new PmsChannel("127.0.0.1:" + port) { PingInterval = 1 };
            client.Start();
            try
            {
                using (TcpClient peer = server.AcceptTcpClient())
                {
                    // Nothing has been sent by the server, so Receive returns null once its wait
                    // ends.
                    Assert.Null(client.Receive(200));
                    peer.ReceiveTimeout = 5000;
                    Assert.True(Read(peer.GetStream()).IsPing);
                    // Zero turns pinging off.
                    client.PingInterval = 0;
                    peer.ReceiveTimeout = 1500;
                    // With pings off and nothing else sent, the peer's read outlasts its 1.5 s
                    // timeout, which the socket stream reports as IOException.
                    Assert.Throws<IOException>(() => peer.GetStream().ReadByte());
                }
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }
    }
}
