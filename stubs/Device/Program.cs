// Stand-in for the device that KUploadConsole uploads to: answers the line protocol on TCP and UDP
// ports of 127.0.0.1 and on serial ports, writes each uploaded file into its folder and prints
// each command it gets.
// Usage: Device <model name> <folder> <endpoint>...   each endpoint tcp:PORT, udp:PORT or serial:PATH
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Device
{
    class Program
    {
        private static string _model;
        private static string _folder;
        private string _fileName;
        private long _fileSize;
        private MemoryStream _data;

        static void Main(string[] args)
        {
            _model = args[0];
            _folder = Directory.CreateDirectory(args[1]).FullName;
            for (int i = 2; i < args.Length; i++)
            {
                string[] endpoint = args[i].Split(':', 2);
                if (endpoint[0] == "tcp")
                {
                    var listener = new TcpListener(IPAddress.Loopback, int.Parse(endpoint[1]));
                    listener.Start();
                    Task.Run(() => AcceptTcp(listener));
                }
                else if (endpoint[0] == "udp")
                {
                    var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(endpoint[1])));
                    Task.Run(() => ServeUdp(udp));
                }
                else
                {
                    var serialPort = new SerialPort(endpoint[1], 115200);
                    serialPort.Open();
                    Task.Run(() => new Program().Serve(serialPort.BaseStream));
                }
            }
            Console.WriteLine($"ready: {_model} in {_folder}");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void AcceptTcp(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    using (client)
                        new Program().Serve(client.GetStream());
                    Console.WriteLine("tcp link closed");
                });
            }
        }

        private static void ServeUdp(UdpClient udp)
        {
            var device = new Program();
            while (true)
            {
                IPEndPoint from = null;
                string command = Encoding.ASCII.GetString(udp.Receive(ref from)).TrimEnd('\r');
                byte[] reply = Encoding.ASCII.GetBytes(device.Answer(command) + "\r\n");
                udp.Send(reply, reply.Length, from);
            }
        }

        /// <summary>
        /// Answers each command, read up to its "\r", until the stream ends or fails.
        /// </summary>
        private void Serve(Stream stream)
        {
            try
            {
                var reader = new BufferedStream(stream);
                var command = new StringBuilder();
                int b;
                while ((b = reader.ReadByte()) >= 0)
                {
                    if (b == '\n')
                        continue;
                    if (b != '\r')
                    {
                        command.Append((char)b);
                        continue;
                    }
                    byte[] reply = Encoding.ASCII.GetBytes(Answer(command.ToString()) + "\r\n");
                    stream.Write(reply, 0, reply.Length);
                    command.Clear();
                }
            }
            catch (Exception)
            {
            }
        }

        private string Answer(string command)
        {
            Console.WriteLine(command.Length > 40 ? command.Substring(0, 40) + "..." : command);
            int space = command.IndexOf(' ');
            string argument = space < 0 ? "" : command.Substring(space + 1);
            try
            {
                switch (space < 0 ? command : command.Substring(0, space))
                {
                    case "#":
                        return "OK";
                    case "#MODEL_NAME?":
                        return "MODEL_NAME " + _model;
                    case "#RESET":
                        return "RESET OK";
                    case "#UPGRADE?":
                        return "UPGRADE OK";
                    case "#UPLOAD":
                        int comma = argument.LastIndexOf(',');
                        _fileSize = long.Parse(argument.Substring(comma + 1));
                        _fileName = Path.GetFileName(argument.Substring(0, comma));
                        _data = new MemoryStream();
                        return "UPLOAD OK";
                    case "#DATA" when _data != null:
                        _data.Write(Convert.FromBase64String(argument));
                        return "DATA OK";
                    case "#END" when _data != null:
                        byte[] file = _data.ToArray();
                        _data = null;
                        if (file.Length != _fileSize || Convert.ToHexStringLower(MD5.HashData(file)) != argument.ToLowerInvariant())
                            return "END ERR";
                        File.WriteAllBytes(Path.Combine(_folder, _fileName), file);
                        return "END OK";
                }
            }
            catch (Exception)
            {
            }
            return "ERR";
        }
    }
}
