// Stand-in for the maker's KComm library: the types KUploadConsole names.
namespace KComm.Parameters
{
    public enum CONNECTION_TYPE
    {
        UDP,
        TCP,
        SERIAL,
        USB
    }
}

namespace KComm.Protocols
{
    /// <summary>
    /// The stand-in speaks one line protocol, whatever name is chosen.
    /// </summary>
    public enum ProtocolName
    {
        GE_7H
    }
}
