// Stand-in for Office's Extensibility interop assembly: the interface through which the host
// program (stubs/Outlook here, Outlook on Windows) loads and unloads an add-in.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_Startup }

    public enum ext_DisconnectMode { ext_dm_HostShutdown }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
