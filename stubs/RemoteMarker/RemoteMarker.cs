// Stand-in for the remote marker, the network device that SampleExtendedProtocol talks to.
// It is not the marker: it only speaks the same framing on 127.0.0.1 and answers ACK or NAK,
// keeping what it was told while it runs, so that the program's jobs can be run and tested.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteMarkerStandIn
{
    public class RemoteMarker
    {
        readonly TcpListener listener;
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly Dictionary<string, string[]> message_files = new Dictionary<string, string[]>();

        // Listens on 127.0.0.1 at the port given, or at a free one for port 0
        public RemoteMarker(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        static void Main(string[] args)
        {
            var marker = new RemoteMarker(args.Length > 0 ? int.Parse(args[0]) : 5001);
            Console.WriteLine("Remote marker stand-in listening on 127.0.0.1:" + marker.Port);
            marker.Serve();
        }

        // Answers one message a connection, for as long as it runs
        public void Serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] reply = Answer(ReadMessage(stream));
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        // Reads one message up to the <CR>
        public static byte[] ReadMessage(NetworkStream stream)
        {
            var message = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                message.Add((byte)b);
                if (b == 13) break;
            }
            return message.ToArray();
        }

        // Decodes STX + type + EOH + <msg> + ETX + checksum + CR, and frames an ACK with the reply text,
        // or a NAK when the framing or checksum is wrong or the body doesn't fit its type
        byte[] Answer(byte[] message)
        {
            int n = message.Length;
            byte msg_type = n > 1 ? message[1] : (byte)0;
            string reply_text = null;
            if (n >= 8 && message[0] == 1 && message[2] == 2 && message[n - 5] == 3 && message[n - 1] == 13)
            {
                byte[] body = message.Skip(3).Take(n - 8).ToArray();
                if (Encoding.ASCII.GetString(message, n - 4, 3) == Checksum(msg_type, body))
                {
                    reply_text = Reply(msg_type, Encoding.ASCII.GetString(body));
                }
            }
            byte[] text = Encoding.ASCII.GetBytes(reply_text ?? "");
            var reply = new List<byte> { 1, msg_type, (byte)(reply_text == null ? 21 : 6), 2 };
            reply.AddRange(text);
            reply.Add(3);
            reply.AddRange(Encoding.ASCII.GetBytes(Checksum(msg_type, text)));
            reply.Add(13);
            return reply.ToArray();
        }

        // The type plus the body's bytes, mod 256, as three ASCII digits
        static string Checksum(byte msg_type, byte[] body)
        {
            return ((msg_type + body.Sum(b => b)) % 256).ToString("000");
        }

        // The reply text for a good message, or null for a NAK
        string Reply(byte msg_type, string body)
        {
            string[] fields = body.Split('\t');
            IEnumerable<string> held_settings = settings.Select(s => s.Key + "=" + s.Value);
            switch (msg_type)
            {
                case 86: // COM Test: names itself and what it holds
                    if (body != "") return null;
                    return "Remote marker stand-in: " + string.Join("; ",
                        held_settings.Concat(new[] { message_files.Count + " message file(s)" }));

                case 80: // settings: MKR, then NAME=VALUE after each tab
                    if (fields[0] != "MKR" || fields.Skip(1).Any(f => f.IndexOf('=') < 1)) return null;
                    foreach (string f in fields.Skip(1))
                    {
                        settings[f.Substring(0, f.IndexOf('='))] = f.Substring(f.IndexOf('=') + 1);
                    }
                    return "MKR" + string.Concat(held_settings.Select(s => "\t" + s));

                case 48: // print message file: its name, then its lines
                    if (fields[0] == "") return null;
                    message_files[fields[0]] = fields.Skip(1).ToArray();
                    return fields[0] + ": " + (fields.Length - 1) + " lines";
            }
            return null;
        }
    }
}
