/*
 * Wraps the ntdll timer-resolution calls, whose values are in 100-nanosecond units. CurrentMs
 * reads the system resolution. Set requests a resolution and keeps the reported value in the
 * shared static field. Release passes that value back with setResolution false and clears it, so
 * it does nothing unless a Set succeeded earlier.
 */
using System.Runtime.InteropServices;

namespace Telvorix.Service;

internal static class TimerResolution
{
    private static uint _previous;

    [DllImport("ntdll.dll", SetLastError = true)]
    private static extern int NtSetTimerResolution(uint desiredResolution, bool setResolution, out uint currentResolution);

    [DllImport("ntdll.dll", SetLastError = true)]
    private static extern int NtQueryTimerResolution(out uint minimum, out uint maximum, out uint current);

    /// <summary>Aktuelle Auflösung in Millisekunden aus dem System.</summary>
    public static double CurrentMs()
    {
        int st = NtQueryTimerResolution(out _, out _, out uint cur);
        if (st != 0)
        {
            throw new InvalidOperationException("Timer-Auflösung nicht lesbar");
        }

        // Converts 100 ns units to milliseconds, so 5000 becomes 0.5 ms.
        return cur / 10000.0;
    }

    public static void Set(double milliseconds)
    {
        // Converts milliseconds to 100 ns units, so 0.5 ms gives 5000, and the cast drops any
        // remaining fraction.
        uint desired = (uint)(milliseconds * 10_000);
        int status = NtSetTimerResolution(desired, true, out uint current);
        if (status != 0)
        {
            throw new InvalidOperationException($"NtSetTimerResolution schlug fehl (Status {status})");
        }

        _previous = current;
    }

    public static void Release()
    {
        if (_previous == 0)
        {
            return;
        }

        NtSetTimerResolution(_previous, false, out _);
        _previous = 0;
    }
}
