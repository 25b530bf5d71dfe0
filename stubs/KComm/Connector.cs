// Stand-in for the maker's KComm library: opens a TCP, UDP or serial link and shakes hands with
// the device ("#" answered by "OK").
using System;
using System.IO.Ports;
using System.Net.Sockets;
using KComm.Parameters;
using KComm.Protocols;

namespace KComm.Connections
{
    public class Connector
    {
        private const int ReplyTimeout = 5000;
        private CONNECTION_TYPE _type;
        private string _address;
        private int _number;

        public bool ConnectionResult { get; private set; }
        public Connection CurrentConnection { get; private set; }
        public event EventHandler ConnectedEvent;
        public event EventHandler ShowTimeOutMessage;
        public event EventHandler ShowErrorMessage;

        /// <summary>
        /// False unless exactly one type is chosen and its own fields are usable: an address and
        /// a port from 1 to 65535, or a port name and a baud rate above 0.
        /// </summary>
        public bool PopulateData(bool udp, bool tcp, bool serial, bool usb, ProtocolName protocol,
            string ip, int port, string serialPort, int baudRate, string usbPort, int usbBaudRate)
        {
            if ((udp ? 1 : 0) + (tcp ? 1 : 0) + (serial ? 1 : 0) + (usb ? 1 : 0) != 1)
                return false;
            _type = udp ? CONNECTION_TYPE.UDP : tcp ? CONNECTION_TYPE.TCP : serial ? CONNECTION_TYPE.SERIAL : CONNECTION_TYPE.USB;
            _address = udp || tcp ? ip : serial ? serialPort : usbPort;
            _number = udp || tcp ? port : serial ? baudRate : usbBaudRate;
            return !string.IsNullOrEmpty(_address) && _number > 0 && (serial || usb || _number <= 65535);
        }

        /// <summary>
        /// Raises ConnectedEvent when the device answers the handshake (ConnectionResult tells
        /// whether it answered OK), ShowTimeOutMessage when it does not answer, ShowErrorMessage
        /// when the link cannot be opened. Never throws.
        /// </summary>
        public void Connect()
        {
            Connection connection;
            try
            {
                connection = Open();
            }
            catch (Exception)
            {
                ShowErrorMessage?.Invoke(this, EventArgs.Empty);
                return;
            }
            string reply = connection.SendWaitResponse("#\r");
            ConnectionResult = reply == "OK";
            if (ConnectionResult)
                CurrentConnection = connection;
            else
                connection.Disconnect();
            (reply == null ? ShowTimeOutMessage : ConnectedEvent)?.Invoke(this, EventArgs.Empty);
        }

        private Connection Open()
        {
            if (_type == CONNECTION_TYPE.TCP)
            {
                var tcp = new TcpClient();
                tcp.Connect(_address, _number);
                tcp.GetStream().ReadTimeout = ReplyTimeout;
                return new Connection(tcp, tcp.GetStream(), null);
            }
            if (_type == CONNECTION_TYPE.UDP)
            {
                var udp = new UdpClient(_address, _number);
                udp.Client.ReceiveTimeout = ReplyTimeout;
                return new Connection(udp, null, udp);
            }
            // SERIAL, and USB as a USB virtual serial port.
            var serialPort = new SerialPort(_address, _number) { ReadTimeout = ReplyTimeout };
            serialPort.Open();
            return new Connection(serialPort, serialPort.BaseStream, null);
        }
    }
}
