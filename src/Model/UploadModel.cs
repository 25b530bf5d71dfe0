/*
 * Wraps one KUploadBase uploader and turns its event-driven upload into a blocking call that
 * returns success. The uploader is created and subscribed once, in the constructor. SetModelName,
 * SetConnection and SetFilePath configure it before Upload is called. Upload starts the uploader
 * on a background task and waits on an AutoResetEvent. The status handler sets that event when the
 * run ends and writes _uploadResult, which the waiting call then returns.
 */
using KUploadBase;
using KUploadConsole.Model.Components;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace KUploadConsole.Model
{
    class UploadModel
    {
        #region vars
        private AutoResetEvent _autoReset;
        private KUploadBase.KUploadBase _kUploadBase;
        /// <summary>
        /// Written by the status handler on the uploader's thread and read by Upload after the wait
        /// is released.
        /// </summary>
        bool _uploadResult;
        #endregion
        #region events

        public event EventHandler<EventArgsString> UploadingFileNameChanged;
        #endregion
        #region ctor
        public UploadModel()
        {
            _autoReset = new AutoResetEvent(false);
            InitKUploadBase();
        }
        #endregion
        private void InitKUploadBase()
        {
            _kUploadBase = new KUploadBase.KUploadBase();
            _kUploadBase.e_eventHasOcurred += KUpdateCtlEventHasOcurred;
        }
        public void SetModelName(string modelName)
        {
            _kUploadBase.connectedModelName = modelName;
            // Both wait flags are chosen per model name through Utl, so SetModelName must run
            // before Upload for them to take effect.
            _kUploadBase.WaitAndHandshakeAfterUploadingByModel = Utl.IsWaitAndHandshakeAfterUploadingDevice(modelName);
            _kUploadBase.WaitToUpgradeOKAfterUploading = Utl.IsWaitToUpgradeOKAfterUploadingDevice(modelName);
        }

        public void SetConnection(KComm.Connections.Connection connection)
        {
            _kUploadBase.SetConnection(connection);
        }

        public void SetFilePath(string filePath)
        {
            _kUploadBase.FileName = filePath;
        }

        public bool Upload()
        {
            // Reset before each run, since only FINISHED_COMPLETELY sets it to true.
            _uploadResult = false;
            try
            {
                // An exception thrown inside the task stays on that task and is not caught by this
                // try.
                Task.Factory.StartNew(() => _kUploadBase.Upload());
                // Waits with no timeout, so Upload returns only after a status that sets the
                // event.
                _autoReset.WaitOne();
            }
            catch (Exception)
            {
            }
            return _uploadResult;
        }

        /// <summary>
        /// Every case except STARTED and the file-name notice releases the waiting Upload call.
        /// Only FINISHED_COMPLETELY counts as success.
        /// </summary>
        private void KUpdateCtlEventHasOcurred(
            KUploadBase.KUploadBase.EVENT_STATUS status, string message)
        {
            switch (status)
            {
                case KUploadBase.KUploadBase.EVENT_STATUS.SEND_ERROR:
                case KUploadBase.KUploadBase.EVENT_STATUS.FILE_ERROR:
                    _autoReset.Set();
                    break;
                case KUploadBase.KUploadBase.EVENT_STATUS.FINISHED_COMPLETELY:
                    _uploadResult = true;
                    _autoReset.Set();
                    break;
                case KUploadBase.KUploadBase.EVENT_STATUS.INTERRUPTED:
                    _autoReset.Set();
                    break;
                case KUploadBase.KUploadBase.EVENT_STATUS.MD5IMG_ERROR:
                    _autoReset.Set();
                    break;
                case KUploadBase.KUploadBase.EVENT_STATUS.SET_INDEX_BAD_FLAG_ERROR:
                    _autoReset.Set();
                    break;
                case KUploadBase.KUploadBase.EVENT_STATUS.STARTED:
                    break;
                case KUploadBase.KUploadBase.EVENT_STATUS.UPDATE_FILECURRENTUPLOAD_STARTED:
                    // Passes the uploader's message on as the name of the file being uploaded; the
                    // waiting Upload call is not released.
                    UploadingFileNameChanged?.Invoke(this, new EventArgsString(message));
                    break;
                default:
                    break;
            }
        }
    }
}
