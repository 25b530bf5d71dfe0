// Stand-in for the maker's KUploadBase library: uploads a file over a KComm connection in
// 512-byte base64 chunks, checked by MD5, and reports the outcome through e_eventHasOcurred.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using KComm.Connections;

namespace KUploadBase
{
    public class KUploadBase
    {
        public enum EVENT_STATUS
        {
            STARTED,
            UPDATE_FILECURRENTUPLOAD_STARTED,
            SEND_ERROR,
            FILE_ERROR,
            MD5IMG_ERROR,
            SET_INDEX_BAD_FLAG_ERROR,
            INTERRUPTED,
            FINISHED_COMPLETELY
        }

        public delegate void EventHasOcurred(EVENT_STATUS status, string message);
        public event EventHasOcurred e_eventHasOcurred;

        private const int ChunkSize = 512;
        private Connection _connection;

        public string connectedModelName;
        public bool WaitAndHandshakeAfterUploadingByModel { get; set; }
        public bool WaitToUpgradeOKAfterUploading { get; set; }
        public string FileName { get; set; }

        public void SetConnection(Connection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Ends in exactly one of FILE_ERROR, SEND_ERROR, MD5IMG_ERROR, INTERRUPTED (no reply once
        /// the transfer has begun) and FINISHED_COMPLETELY.
        /// </summary>
        public void Upload()
        {
            byte[] data;
            string name;
            try
            {
                data = File.ReadAllBytes(FileName);
                name = Path.GetFileName(FileName);
            }
            catch (Exception)
            {
                e_eventHasOcurred?.Invoke(EVENT_STATUS.FILE_ERROR, FileName);
                return;
            }
            var steps = new List<(string Command, string Reply)> { ($"#UPLOAD {name},{data.Length}", "UPLOAD OK") };
            for (int i = 0; i < data.Length; i += ChunkSize)
                steps.Add(("#DATA " + Convert.ToBase64String(data, i, Math.Min(ChunkSize, data.Length - i)), "DATA OK"));
            steps.Add(("#END " + Convert.ToHexStringLower(MD5.HashData(data)), "END OK"));
            if (WaitToUpgradeOKAfterUploading)
                steps.Add(("#UPGRADE?", "UPGRADE OK"));
            if (WaitAndHandshakeAfterUploadingByModel)
                steps.Add(("#", "OK"));

            e_eventHasOcurred?.Invoke(EVENT_STATUS.STARTED, name);
            e_eventHasOcurred?.Invoke(EVENT_STATUS.UPDATE_FILECURRENTUPLOAD_STARTED, name);
            foreach (var step in steps)
            {
                string reply = _connection.SendWaitResponse(step.Command + "\r");
                if (reply != step.Reply)
                {
                    e_eventHasOcurred?.Invoke(reply == null ? EVENT_STATUS.INTERRUPTED
                        : reply == "END ERR" ? EVENT_STATUS.MD5IMG_ERROR : EVENT_STATUS.SEND_ERROR, reply);
                    return;
                }
            }
            e_eventHasOcurred?.Invoke(EVENT_STATUS.FINISHED_COMPLETELY, name);
        }
    }
}
