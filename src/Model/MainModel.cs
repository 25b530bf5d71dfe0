/*
 * Drives one upload run from command-line arguments through a single shared instance. SetParams
 * stores the transport, address and file path, and Connect opens the device link through
 * ConnectionModel. GetDeviceModelName queries the device and gives the trimmed name to
 * UploadModel. Upload then hands the open connection and file path to UploadModel and returns its
 * result. These steps report success as a bool and swallow exceptions, so callers run them in that
 * order and stop at the first false. UploadModel's file-name notices are re-raised through
 * UploadingFileNameChanged.
 */
using KComm.Connections;
using KComm.Parameters;
using KUploadBase;
using KUploadConsole.Model.Components;
using System;
using System.Diagnostics;
using System.Linq;

namespace KUploadConsole.Model
{
    public class MainModel
    {        
        #region selecting connection type to upload data

        public const string UDP  = "UDP";
        public const string TCP = "TCP";
        public const string SERIAL = "SERIAL";
        public const string USB = "USB";
        #endregion
        #region define singleton
        /// <summary>
        /// Created once, on the first access to Instance.
        /// </summary>
        private static readonly Lazy<MainModel> lazy
        = new Lazy<MainModel>(() => new MainModel());
        public static MainModel Instance { get { return lazy.Value; } }
        #endregion
        #region vars
        private ConnectionModel _conModel;
        private UploadModel _uploadModel;
        string _uploadFilePath;
        #endregion
        #region events

        #endregion
        #region ctor
        public MainModel()
        {
            _conModel = new ConnectionModel();
            _uploadModel = new UploadModel();
            // Re-raises with the original sender, so subscribers see UploadModel as the sender.
            _uploadModel.UploadingFileNameChanged += (o, e) =>
             {
                 UploadingFileNameChanged?.Invoke(o, e);
             };
        }
        #endregion

        public event EventHandler<EventArgsString> UploadingFileNameChanged;

        /// <summary>
        /// Expects at least four arguments: a case-insensitive transport name, the IP or port name,
        /// the port number or baud rate, and the upload file path; any extra arguments are ignored.
        /// For example, "serial COM3 115200 fw.bin" sets SERIAL, SerialPort COM3 and BaudRate
        /// 115200, then returns true. An unknown transport or fewer than four arguments returns
        /// false.
        /// </summary>
        public bool SetParams(string[] args)
        {
            bool rs = false;
            try
            {
                if (args != null && args.Count() > 3)
                {
                    if (args[0].ToUpper() == UDP.ToUpper() || args[0].ToUpper() == TCP.ToUpper())
                    {
                        _conModel.ConType = args[0].ToUpper() == UDP.ToUpper() ?
                            CONNECTION_TYPE.UDP : CONNECTION_TYPE.TCP;
                        _conModel.Ip = args[1];
                        // Convert.ToInt32 throws on non-numeric text and the catch turns that into
                        // false, but ConType and Ip may already have been set.
                        _conModel.Port = Convert.ToInt32(args[2]);
                        _uploadFilePath = args[3];
                        rs = true;
                    }
                    else if (args[0].ToUpper() == SERIAL.ToUpper() || args[0].ToUpper() == USB.ToUpper())
                    {
                        _conModel.ConType = args[0].ToUpper() == SERIAL.ToUpper() ?
                            CONNECTION_TYPE.SERIAL : CONNECTION_TYPE.USB;
                        if (_conModel.ConType == CONNECTION_TYPE.SERIAL)
                        {
                            _conModel.SerialPort = args[1];
                            _conModel.BaudRate = Convert.ToInt32(args[2]);
                        }
                        else
                        {
                            _conModel.UsbPort = args[1];
                            _conModel.UsbBaudRate = Convert.ToInt32(args[2]);
                        }
                        _uploadFilePath = args[3];
                        rs = true;
                    }
                }
            }
            catch (Exception)
            {
                
            }
            return rs;
        }
        public bool Connect()
        {
            bool rs = false;
            try
            {
               rs = _conModel.Connect();
            }
            catch (Exception )
            {
            }
            return rs;
        }
        /// <summary>
        /// Needs a prior successful Connect. A blank or whitespace reply returns false and leaves
        /// the model name in UploadModel unchanged.
        /// </summary>
        public bool GetDeviceModelName()
        {
            bool rs = false;

            try
            {
                if (_conModel.IsConnected)
                {
                    string modelName = _conModel.CurrentConnection.
                        SendCommandWaitResponse("MODEL_NAME", true, true);
                    if (!string.IsNullOrWhiteSpace(modelName))
                    {
                        // The model name selects UploadModel's post-upload wait and handshake
                        // settings, so it has to be set before Upload.
                        _uploadModel.SetModelName(modelName.Trim());
                        rs = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return rs;
        }

        public bool Upload()
        {
            bool rs = false;

            try
            {                
                //If connect successfully
                if (_conModel.IsConnected)
                {
                    //Upload fw script
                    _uploadModel.SetConnection(_conModel.CurrentConnection);
                    // Connection and file path are pushed to UploadModel on every call, so the
                    // values from the latest SetParams and Connect are the ones used.
                    _uploadModel.SetFilePath(_uploadFilePath);
                    rs = _uploadModel.Upload();
                }
            }
            catch (Exception)
            {
            }
            return rs;
        }

        public void Reset()
        {
            try
            {
                // The reply is only printed to the debug output. A null CurrentConnection throws
                // here, and the exception is swallowed.
                string s = _conModel.CurrentConnection.SendWaitResponse("#RESET\r");
                Debug.Print($"Reset result = {s}");
            }
            catch (Exception)
            {

            }
        }

        public void Disconnect()
        {
            try
            {
                // After a failed Connect, CurrentConnection may be null; the resulting exception
                // is swallowed.
                _conModel.CurrentConnection.Disconnect();
            }
            catch (Exception)
            {

            }
        }
    }
}
