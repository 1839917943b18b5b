/*
 * Picks the directory context for account lookups: on Windows it tries the domain first and falls
 * back to the local machine store if the domain is unreachable; on other platforms it stays null.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;

namespace ZaldeTec.UserAuth;

/// <summary>
/// Default ActiveDirectoryProvider class.
/// </summary>
public sealed class ActiveDirectoryProvider
{
    private PrincipalContext principalContext;

    /// <summary>
    /// Default class constructor.
    /// </summary>
    public ActiveDirectoryProvider()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        ContextType contextType = ContextType.Domain;
        bool isConnected = false;
        try
        {
            principalContext = new PrincipalContext(contextType);
            // Reading the server name forces a connection, so an unreachable domain throws here.
            _ = principalContext.ConnectedServer;
            isConnected = true;
        }
        catch
        {
            contextType = ContextType.Machine;
        }

        if (!isConnected)
        {
            principalContext = new PrincipalContext(contextType);
        }
    }
}
