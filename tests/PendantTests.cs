/*
 * Runs the automation plug-in in the pendant stub and checks, through TpuAutomationClient on
 * localhost, that keys, both screen dumps and activations make the round trip. Each test connects
 * its own client, collects what its callbacks get in a BlockingCollection and reads it back
 * through Next. The last test writes frames by hand to check how the server parses them.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using DRAVEVIO.Robotics.Paint.TPU;
using DRAVEVIO.Robotics.Paint.TPU.Automation;
using Xunit;

namespace TpuAutomation.Tests
{
    class Übersicht : TpuWindowBase
    {
    }

    class AlarmPopup : TpuPopupBase
    {
    }

    // Port 5518 opens once per process: all tests share one pendant and run one after another.
    public class PendantTests
    {
        /// <summary>
        /// Loads the plug-in into one pendant stub; a window or popup set by one test through
        /// Activate or Show stays set, and later dumps report it.
        /// </summary>
        static readonly TpuApplication m_Pendant = StartPendant();

        static TpuApplication StartPendant()
        {
            TpuApplication pendant = new TpuApplication();
            pendant.LoadPlugIns(typeof(TpuAutomationServer).Assembly);
            return pendant;
        }

        static TpuAutomationClient Connect()
        {
            TpuAutomationClient client = new TpuAutomationClient("localhost");
            // The server registers the connection asynchronously after connect returns.
            Thread.Sleep(300);
            return client;
        }

        /// <summary>
        /// Items come out in arrival order; if none arrives within five seconds the assertion fails
        /// the test instead of blocking forever.
        /// </summary>
        static T Next<T>(BlockingCollection<T> received)
        {
            T item;
            Assert.True(received.TryTake(out item, 5000), "nothing arrived in time");
            return item;
        }

        [Fact]
        public void KeyComesBackAsDownCharAndUp()
        {
            TpuAutomationClient client = Connect();
            BlockingCollection<string> received = new BlockingCollection<string>();
            client.OnKeyDown += key => received.Add("Down " + key);
            client.OnKeyChar += key => received.Add("Char " + key);
            client.OnKeyUp += key => received.Add("Up " + key);

            // The stub raises key down, char and up in that order, and the client must keep that
            // order.
            client.TpuKey(TpuKeyEventArgs.Enter);

            Assert.Equal("Down Enter", Next(received));
            Assert.Equal("Char Enter", Next(received));
            Assert.Equal("Up Enter", Next(received));
        }

        [Fact]
        public void ScreenDumpXmlNamesTheCurrentWindow()
        {
            TpuAutomationClient client = Connect();
            BlockingCollection<XmlDocument> received = new BlockingCollection<XmlDocument>();
            client.OnTpuScreenDumpXml += received.Add;
            // The stub fills the Window attribute from the window's ToString, which here is the
            // full type name, so the non-ASCII Ü must survive the trip too.
            m_Pendant.Activate(new Übersicht());

            client.RequestScreenDumpXml();

            Assert.Equal(typeof(Übersicht).FullName, Next(received).DocumentElement.GetAttribute("Window"));
        }

        [Fact]
        public void ScreenDumpIsABitmapOfTheScreen()
        {
            TpuAutomationClient client = Connect();
            BlockingCollection<Bitmap> received = new BlockingCollection<Bitmap>();
            client.OnTpuScreenDump += received.Add;

            client.RequestScreenDump();

            // The stub draws a 320 by 240 bitmap, so the image the client decodes must keep that
            // size.
            Assert.Equal(new Size(320, 240), Next(received).Size);
        }

        [Fact]
        public void ActivationReachesEveryClient()
        {
            TpuAutomationClient first = Connect();
            TpuAutomationClient second = Connect();
            BlockingCollection<string> received = new BlockingCollection<string>();
            foreach (TpuAutomationClient client in new[] { first, second })
            {
                client.OnWindowActivated += received.Add;
                client.OnPopupActivated += received.Add;
            }

            m_Pendant.Activate(new Übersicht());
            m_Pendant.Show(new AlarmPopup());

            // Each of the two clients gets both events, giving four names in no fixed order;
            // ordinal sorting puts the AlarmPopup names first, since 'A' is 0x41 and 'Ü' is 0xDC.
            string[] names = { Next(received), Next(received), Next(received), Next(received) };
            System.Array.Sort(names, System.StringComparer.Ordinal);
            string window = typeof(Übersicht).FullName, popup = typeof(AlarmPopup).FullName;
            Assert.Equal(new[] { popup, popup, window, window }, names);
        }

        [Fact]
        public void JunkIsSkippedAndASplitFrameIsRead()
        {
            TpuAutomationClient client = Connect();
            BlockingCollection<enumKeys> received = new BlockingCollection<enumKeys>();
            client.OnKeyDown += received.Add;

            // Function and parameter, each closed by STOP (0x00) and SEPARATOR (0xFF),
            // then zeros, as Call sends the whole buffer of its MemoryStream.
            byte[] data = Encoding.GetEncoding("iso-8859-1").GetBytes("TpuKey\0\u00FFF3\0\u00FF\0\0");
            using (TcpClient raw = new TcpClient("127.0.0.1", 5518))
            {
                Thread.Sleep(300);
                NetworkStream stream = raw.GetStream();
                // A binary frame whose data starts with two zeros.
                byte[] binary = { 0xAE, 0xFD, 1, 0, 0, 0, 7, 0, (byte)'X', 0, 0xFF, 0, 0, 0, 0xFF, 0, 0 };
                stream.Write(binary, 0, binary.Length);
                // Stray bytes between frames; F3 arriving below shows the server skipped them and
                // found the next frame.
                byte[] junk = { 0x01, 0x42, 0xFD, 0x00 };
                stream.Write(junk, 0, junk.Length);
                byte[] header = { 0xAE, 0xFD, 0, 0, 0, 0, (byte)data.Length, 0 };
                stream.Write(header, 0, header.Length);
                // data is 14 bytes, each character one byte in ISO-8859-1; sending 5, pausing,
                // then the other 9 makes the server join a frame split across reads.
                stream.Write(data, 0, 5);
                Thread.Sleep(200);
                stream.Write(data, 5, data.Length - 5);
                stream.Write(new byte[] { 0, 0 }, 0, 2);

                // The key sent on the raw socket comes back on the separate client's OnKeyDown as
                // enumKeys.F3.
                Assert.Equal(enumKeys.F3, Next(received));

                // The frame's length covers the message alone: "OnKeyDown", STOP, SEPARATOR, "F3", STOP, SEPARATOR.
                byte[] frame = new System.IO.BinaryReader(stream).ReadBytes(8);
                // The length sits big-endian in bytes 5 and 6 of the reply header.
                Assert.Equal(15, frame[5] << 8 | frame[6]);

                // The server closes a connection that its peer has closed.
                raw.Client.Shutdown(SocketShutdown.Send);
                // If the server doesn't close its side within five seconds, Read throws and the
                // test fails; a return of 0 means it has closed.
                raw.ReceiveTimeout = 5000;
                while (0 < stream.Read(frame, 0, frame.Length))
                {
                }
            }
        }
    }
}
