using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteMarkerStandIn;
using SampleExtendedProtocolApplication;
using Xunit;

// the form runs on one thread at a time under Mono's Windows Forms
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SampleExtendedProtocol.Tests
{
    public class SampleExtendedProtocolFormTests
    {
        [Fact]
        public void FormOpensWithItsTitleAndIcon()
        {
            using (var form = new SampleExtendedProtocolForm())
            {
                form.Show();

                Assert.True(form.Visible);
                Assert.Equal("Sample Extended Protocol", form.Text);
                Assert.Equal(16, form.Icon.Width);
                Assert.Equal("COM Test", form.Controls.Find("COMTestButton", true)[0].Text);
            }
        }

        // The marker stand-in, serving on a free loopback port of its own
        static int StartMarker()
        {
            // Port 0 gives each test its own marker on a free port, starting with no settings and
            // no message files, which is why the expected replies show "0 message file(s)".
            var marker = new RemoteMarker(0);
            // A background thread keeps Serve's endless accept loop from holding the test process
            // open.
            new Thread(marker.Serve) { IsBackground = true }.Start();
            return marker.Port;
        }

        // Opens the form as Program does, types into its boxes (the IP Address first), presses the button,
        // and returns the COM Status and Reply Message boxes
        static string[] Press(string button, string ip_address, int port, params string[] box_and_text)
        {
            using (var form = new SampleExtendedProtocolForm())
            {
                form.Show();
                // The IP and port boxes are filled before the pairs, so a pair naming
                // RemotePortNumberTextBox overrides the port, as the invalid-port test does with
                // "" and "70000".
                form.Controls.Find("RemoteIPAddressTextBox", true)[0].Text = ip_address;
                form.Controls.Find("RemotePortNumberTextBox", true)[0].Text = port.ToString();
                // The params come as name, text pairs; an odd count would index past the end.
                for (int i = 0; i < box_and_text.Length; i += 2)
                {
                    form.Controls.Find(box_and_text[i], true)[0].Text = box_and_text[i + 1];
                }
                ((Button)form.Controls.Find(button, true)[0]).PerformClick();
                return new[] { form.Controls.Find("StatusMessageTextBox", true)[0].Text,
                               form.Controls.Find("ReplyMessageTextBox", true)[0].Text };
            }
        }

        [Fact]
        public void COMTestShowsTheMarkersReply()
        {
            string[] shown = Press("COMTestButton", "127.0.0.1", StartMarker());

            Assert.Equal(new[] { "COM OK", "Remote marker stand-in: 0 message file(s)" }, shown);
        }

        [Fact]
        public void SendOnTimeSetsTheMarkersOnTime()
        {
            int port = StartMarker();

            string[] shown = Press("SendOnTimeButton", "127.0.0.1", port, "OnTimeTextBox", "12");

            Assert.Equal(new[] { "COM OK", "MKR\tO1=12" }, shown);
            // The second Press opens a fresh form against the same marker, so the O1=12 it lists
            // shows that settings outlive the connection that set them.
            Assert.Equal("Remote marker stand-in: O1=12; 0 message file(s)", Press("COMTestButton", "127.0.0.1", port)[1]);
        }

        [Fact]
        public void SendMessagesStoresTheMessageFileAndIsRefusedWithoutAName()
        {
            int port = StartMarker();

            // With no name typed, the marker's case 48 NAKs because the first field is empty. MSG1
            // then comes back as 4 lines, meaning the form sent four tab-separated lines after the
            // name.
            Assert.Equal(new[] { "NAK received.", "" }, Press("SendMessagesButton", "127.0.0.1", port));
            Assert.Equal(new[] { "COM OK", "MSG1: 4 lines" },
                Press("SendMessagesButton", "127.0.0.1", port, "MessageFileNameTextBox", "MSG1"));
        }

        [Fact]
        public void NothingListeningOrAnAddressThatDoesNotParseShowsTheException()
        {
            // Takes a free port and stops listening on it at once, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closed_port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.StartsWith("Socket Exception", Press("COMTestButton", "127.0.0.1", closed_port)[0]);
            // "127.0.0.1.x" has a fifth part, so it fails to parse before any connection is tried.
            Assert.StartsWith("System.FormatException", Press("COMTestButton", "127.0.0.1.x", closed_port)[0]);
        }

        [Fact]
        public void APortOrOnTimeThatIsNotANumberShowsAnErrorStatus()
        {
            int port = StartMarker();

            Assert.Equal(new[] { "Invalid port number.", "" }, Press("COMTestButton", "127.0.0.1", port, "RemotePortNumberTextBox", ""));
            // 70000 is above 65535, the largest TCP port.
            Assert.Equal(new[] { "Invalid port number.", "" }, Press("SendMessagesButton", "127.0.0.1", port, "RemotePortNumberTextBox", "70000"));
            Assert.Equal(new[] { "Invalid on time.", "" }, Press("SendOnTimeButton", "127.0.0.1", port, "OnTimeTextBox", "-1"));
        }

        // A bare loopback listener on a free port that takes one message up to the CR, answers it with
        // the reply given, and hands back the bytes it was sent
        static Task<byte[]> AnswerOnce(byte[] reply, out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] message = RemoteMarker.ReadMessage(stream);
                    stream.Write(reply, 0, reply.Length);
                    // Stopping after one reply makes each listener single-use.
                    listener.Stop();
                    return message;
                }
            });
        }

        /// <summary>
        /// Each reply is sent to a COM Test, which is type 86. The first is a well-framed ACK for
        /// type 80, with checksum "080" for its empty body. The second has 9 where STX (2) belongs.
        /// The third stops after ETX, with no checksum or CR.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 1, 80, 6, 2, 3, 48, 56, 48, 13 }, "Reply message type mismatch.")]
        [InlineData(new byte[] { 1, 86, 6, 9, 3, 48, 56, 54, 13 }, "Invalid reply message format.")]
        [InlineData(new byte[] { 1, 86, 6, 2, 3 }, "Invalid number of characters in the reply message.")]
        public void AReplyThatIsNotAnACKForTheTypeSentShowsWhatIsWrong(byte[] reply, string status)
        {
            int port;
            // The task is left unobserved; only the form's status matters here.
            AnswerOnce(reply, out port);

            Assert.Equal(status, Press("COMTestButton", "127.0.0.1", port)[0]);
        }

        [Fact]
        public void AMessageIsFramedWithItsChecksum()
        {
            int port;
            // An ACK for type 80 with an empty body, so the form accepts the reply and the test
            // can check the bytes it sent.
            Task<byte[]> sent = AnswerOnce(new byte[] { 1, 80, 6, 2, 3, 48, 56, 48, 13 }, out port);

            Press("SendOnTimeButton", "127.0.0.1", port, "OnTimeTextBox", "6");

            // 80 + the bytes of "MKR\tO1=6" = 566, which is 54 mod 256
            byte[] expected = new byte[] { 1, 80, 2 }.Concat(Encoding.ASCII.GetBytes("MKR\tO1=6"))
                                                    .Concat(new byte[] { 3, 48, 53, 52, 13 }).ToArray();
            // waited for, not awaited: an await would resume on the form's synchronization context, which no loop runs
            Assert.Equal(expected, sent.Result);
        }
    }
}
