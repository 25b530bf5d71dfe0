// Stand-in for the maker's KUploadBase library: which models want more after an upload. The model
// names are stand-in data; the maker's lists are not to be had.
using System;
using System.Linq;

namespace KUploadBase
{
    public static class Utl
    {
        private static readonly string[] HandshakeAfterUploadingModels = { "HS-100", "HU-300" };
        private static readonly string[] UpgradeOKAfterUploadingModels = { "UG-200", "HU-300" };

        public static bool IsWaitAndHandshakeAfterUploadingDevice(string modelName)
        {
            return HandshakeAfterUploadingModels.Contains(modelName, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsWaitToUpgradeOKAfterUploadingDevice(string modelName)
        {
            return UpgradeOKAfterUploadingModels.Contains(modelName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
