using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AppGuard.Core.Native;

public static class ProcessNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    /// <summary>
    /// The Windows session of a process; throws when the lookup fails.
    /// </summary>
    public static int GetSessionId(int processId)
    {
        if (!ProcessIdToSessionId((uint)processId, out var sessionId))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return (int)sessionId;
    }
}
