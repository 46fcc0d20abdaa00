// Stand-in for SSMS's automation model: the add-in interface of the Extensibility library.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_Startup }
    public enum ext_DisconnectMode { ext_dm_HostShutdown, ext_dm_UserClosed }

    public interface IDTExtensibility2
    {
        void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom);
    }
}
