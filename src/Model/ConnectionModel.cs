/*
 * Opens a device connection over the chosen transport and blocks the caller until the outcome is
 * known. Connect starts StartConnecting on a background task. That method builds a Connector from
 * the configured properties, closes any previous connection and begins connecting. The connector's
 * connected, timeout and error events all signal the shared AutoResetEvent, after which Connect
 * returns IsConnected. Callers set ConType and the matching address properties before calling
 * Connect.
 */
using System;
using KComm.Connections;
using System.Threading;
using KComm.Parameters;
using KComm.Protocols;
using System.Threading.Tasks;

namespace KUploadConsole.Model
{
    class ConnectionModel
    {
        private Connector _connector;
        private AutoResetEvent _autoReset;

        public CONNECTION_TYPE ConType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string SerialPort { get; set; }
        public int BaudRate { get; set; }
        public string UsbPort { get; set; }
        public int UsbBaudRate { get; set; }
        public Connection CurrentConnection { get; private set; }
        public bool IsConnected { get; set; }
        public ConnectionModel()
        {
            _autoReset = new AutoResetEvent(false);
        }
        public bool Connect()
        {
            try
            {
                Task.Factory.StartNew(() => StartConnecting());
                // Waits at most 30 seconds. If no event arrives in that time, including when the
                // connector could not be built, the existing IsConnected value is returned
                // unchanged.
                _autoReset.WaitOne(TimeSpan.FromSeconds(30));
            }
            catch (Exception)
            {                
            }
            return IsConnected;
        }

        private void StartConnecting()
        {
            _connector = CreateConnector();
            if (_connector != null)
            {
                // Drops any earlier connection and clears IsConnected before the new attempt, so a
                // stale true from a previous run is not returned once connecting starts.
                CloseConnection();
                _connector.Connect();
            }
        }

        private Connector CreateConnector()
        {
            var connector = new Connector();
            // Only the flag matching ConType is true; all address fields are passed, and the
            // protocol is fixed to GE_7H.
            var cp = connector.PopulateData(ConType == CONNECTION_TYPE.UDP,
                ConType == CONNECTION_TYPE.TCP, ConType == CONNECTION_TYPE.SERIAL,
                ConType == CONNECTION_TYPE.USB, ProtocolName.GE_7H, Ip, Port, SerialPort, BaudRate, UsbPort, UsbBaudRate);
            // When PopulateData returns false the connector is discarded, so StartConnecting skips
            // connecting and Connect waits out its timeout.
            if (cp==false)                
                connector = null;
            if (connector != null)
            {
                connector.ConnectedEvent += (o, e) => UpdateConnectionStatus(connector.ConnectionResult);
                connector.ShowTimeOutMessage += (o, e) => ShowConnectingFailed();
                connector.ShowErrorMessage += (o, e) => ShowConnectingFailed();
            }
            return connector;
        }

        private void UpdateConnectionStatus(bool connectionResult)
        {
            // The connector's connection is kept only on success; a failed result clears
            // CurrentConnection.
            CurrentConnection = connectionResult && _connector != null ? _connector.CurrentConnection : null;
            IsConnected = connectionResult;
            // Releases the Connect call waiting on the event.
            _autoReset.Set();
        }

        private void UpdateSecurityActivated(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CurrentConnection = _connector != null ? _connector.CurrentConnection : null;
            _autoReset.Set();
        }

        private void ShowConnectingFailed()
        {
            _autoReset.Set();
        }

        private void CloseConnection()
        {
            if (CurrentConnection != null)
            {
                CurrentConnection.Disconnect();
            }
            CurrentConnection = null;
            IsConnected = false;
        }
    }
}
