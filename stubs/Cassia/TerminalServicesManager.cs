// Stand-in for the Cassia library (not served by the package registry): the current terminal
// services session with the members this project reads, queried from the Windows WTS API
// (wtsapi32.dll). Elsewhere the calls throw, and the callers catch that.
using System.Runtime.InteropServices;

namespace Cassia;

public enum ConnectionState
{
    Active,
    Connected,
    ConnectQuery,
    Shadow,
    Disconnected,
    Idle,
    Listening,
    Reset,
    Down,
    Initializing
}

public class TerminalServicesManager
{
    public TerminalServicesSession CurrentSession { get; } = new();
}

/// <summary>
/// Each property asks the WTS API on every read, so it reflects the session as it is now.
/// </summary>
public class TerminalServicesSession
{
    private const int CurrentSession = -1;

    // WTS_INFO_CLASS values.
    private const int WTSSessionId = 4;
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private const int WTSConnectState = 8;
    private const int WTSClientName = 10;

    public int SessionId => Query(WTSSessionId, Marshal.ReadInt32);

    public ConnectionState ConnectionState => (ConnectionState)Query(WTSConnectState, Marshal.ReadInt32);

    public string UserName => Query(WTSUserName, buffer => Marshal.PtrToStringUni(buffer) ?? string.Empty);

    public string DomainName => Query(WTSDomainName, buffer => Marshal.PtrToStringUni(buffer) ?? string.Empty);

    public string ClientName => Query(WTSClientName, buffer => Marshal.PtrToStringUni(buffer) ?? string.Empty);

    private static T Query<T>(int infoClass, Func<IntPtr, T> read)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, CurrentSession, infoClass, out var buffer, out _))
        {
            throw new InvalidOperationException($"WTSQuerySessionInformation failed ({Marshal.GetLastWin32Error()}).");
        }

        try
        {
            return read(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
