// Stand-in for the maker's KComm library: an open link to the device that sends commands and
// reads reply lines.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace KComm.Connections
{
    public class Connection
    {
        private readonly IDisposable _link;
        private readonly Stream _stream;
        private readonly Stream _reader;
        private readonly UdpClient _udp;

        /// <summary>
        /// TCP and serial links read from the stream, through a buffer since a serial port is slow
        /// to read a byte at a time; UDP links read from the client. The link is disposed on
        /// Disconnect.
        /// </summary>
        public Connection(IDisposable link, Stream stream, UdpClient udp)
        {
            _link = link;
            _stream = stream;
            _reader = stream == null ? null : new BufferedStream(stream);
            _udp = udp;
        }

        /// <summary>
        /// Sends the text as given; returns the next reply line without its line end, or null
        /// when none comes in time or the link is closed or fails.
        /// </summary>
        public string SendWaitResponse(string text)
        {
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                if (_udp != null)
                {
                    _udp.Send(bytes, bytes.Length);
                    IPEndPoint from = null;
                    return Encoding.ASCII.GetString(_udp.Receive(ref from)).TrimEnd('\r', '\n');
                }
                _stream.Write(bytes, 0, bytes.Length);
                var line = new StringBuilder();
                int b;
                while ((b = _reader.ReadByte()) != '\n')
                {
                    if (b < 0)
                        return null;
                    line.Append((char)b);
                }
                return line.ToString().TrimEnd('\r');
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends "#name" (with "?" for a query); with valueOnly returns what follows the echoed
        /// name in the reply, or null when the reply does not echo it.
        /// </summary>
        public string SendCommandWaitResponse(string name, bool isQuery, bool valueOnly)
        {
            string reply = SendWaitResponse("#" + name + (isQuery ? "?" : "") + "\r");
            if (!valueOnly || reply == null)
                return reply;
            return reply == name || reply.StartsWith(name + " ") ? reply.Substring(name.Length) : null;
        }

        public void Disconnect()
        {
            _link.Dispose();
        }
    }
}
