using System.Runtime.InteropServices;

namespace Telvorix.Core;

/// <summary>
/// Bildwiederholrate des Hauptbildschirms über user32 (EnumDisplaySettings /
/// ChangeDisplaySettingsEx). Nur in einer Sitzung mit Bildschirm sinnvoll.
/// </summary>
public static class Display
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const uint DM_DISPLAYFREQUENCY = 0x400000;
    private const uint CDS_UPDATEREGISTRY = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr lParam);

    private static DEVMODE Mode(int modeNum, out bool found)
    {
        // EnumDisplaySettings reads dmSize to learn which DEVMODE layout it was handed, so it has
        // to hold the marshalled size before every call.
        var dm = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
        found = EnumDisplaySettings(null, modeNum, ref dm);
        return dm;
    }

    private static DEVMODE Current()
    {
        var dm = Mode(ENUM_CURRENT_SETTINGS, out var found);
        if (!found) throw new InvalidOperationException("Bildschirmmodus nicht lesbar");
        return dm;
    }

    public static int CurrentRefreshRate() => (int)Current().dmDisplayFrequency;

    /// <summary>Höchste Rate, die der Bildschirm bei der aktuellen Auflösung anbietet.</summary>
    public static int MaxRefreshRate()
    {
        var current = Current();
        // Starting from the current rate means the result is never below it, even when no listed
        // mode matches the resolution.
        var max = (int)current.dmDisplayFrequency;
        // Mode numbers count up from 0, and the first index EnumDisplaySettings rejects ends the
        // list, so the loop always stops there.
        for (var i = 0; ; i++)
        {
            var dm = Mode(i, out var found);
            if (!found) break;
            // Only width and height are compared; a mode with the same size but another colour
            // depth still counts.
            if (dm.dmPelsWidth == current.dmPelsWidth && dm.dmPelsHeight == current.dmPelsHeight)
                max = Math.Max(max, (int)dm.dmDisplayFrequency);
        }
        return max;
    }

    public static void SetRefreshRate(int hz)
    {
        var dm = Current();
        dm.dmDisplayFrequency = (uint)hz;
        // dmFields is replaced rather than OR-ed, so only the frequency is marked as changed and
        // the other copied fields are not requested.
        dm.dmFields = DM_DISPLAYFREQUENCY;
        // CDS_UPDATEREGISTRY also stores the new rate, so it persists past this session; any
        // result other than 0 is treated as a failure.
        var rc = ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
        if (rc != 0) throw new InvalidOperationException($"{hz} Hz nicht einstellbar (Code {rc})");
    }

    /// <summary>Stellt die höchste Rate ein; gibt den Grund zurück, wenn es nichts Höheres gibt.</summary>
    public static string? SetMaxRefreshRate()
    {
        var current = CurrentRefreshRate();
        var max = MaxRefreshRate();
        // Null means the rate was raised; a string explains why nothing was changed.
        if (max <= current) return $"Läuft bereits auf {current} Hz";
        SetRefreshRate(max);
        return null;
    }
}
