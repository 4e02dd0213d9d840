using System.Runtime.InteropServices;

namespace WelroVex.Studio.Services;

/// <summary>
/// The audio capture devices (microphones, line-in) Windows offers, listed through the
/// multimedia API (winmm). Each entry carries the device's endpoint id, the id the media
/// runtime's audio input takes, and its name. Elsewhere, or if the API fails, the list is empty
/// and only the default device remains to choose.
/// </summary>
public static class AudioCaptureDevices
{
    private const uint DrvQueryFunctionInstanceId = 0x0811;
    private const uint DrvQueryFunctionInstanceIdSize = 0x0812;

    public static IReadOnlyList<AudioCaptureDevice> List()
    {
        var list = new List<AudioCaptureDevice>();
        if (!OperatingSystem.IsWindows())
            return list;
        try
        {
            var count = waveInGetNumDevs();
            for (uint i = 0; i < count; i++)
            {
                var caps = new WaveInCaps();
                if (waveInGetDevCapsW(i, ref caps, (uint)Marshal.SizeOf<WaveInCaps>()) != 0)
                    continue;
                var id = EndpointId(i);
                if (string.IsNullOrEmpty(id))
                    continue;
                list.Add(new AudioCaptureDevice(id, string.IsNullOrWhiteSpace(caps.szPname) ? id : caps.szPname.Trim()));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return list;
    }

    private static string? EndpointId(uint device)
    {
        uint size = 0;
        var sizePtr = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            if (waveInMessage((nint)device, DrvQueryFunctionInstanceIdSize, sizePtr, 0) != 0)
                return null;
            size = (uint)Marshal.ReadInt32(sizePtr);
        }
        finally
        {
            Marshal.FreeHGlobal(sizePtr);
        }
        if (size == 0)
            return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (waveInMessage((nint)device, DrvQueryFunctionInstanceId, buffer, (nint)size) != 0)
                return null;
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveInCaps
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    [DllImport("winmm.dll")]
    private static extern uint waveInGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCapsW(nuint deviceId, ref WaveInCaps caps, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveInMessage(nint handle, uint message, nint param1, nint param2);
}
