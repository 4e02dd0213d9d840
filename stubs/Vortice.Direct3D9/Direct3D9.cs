// Stand-in for the package Vortice.Direct3D9 (not served here). A D3D9Ex device cannot be made here, so
// D3D9.Direct3DCreate9Ex answers D3DERR_NOTAVAILABLE with no object, as D3D9 does on a machine without it;
// the callers then take their D3D11/CPU path. The interface types exist only so the callers compile:
// no instance of them is ever created.
using SharpGen.Runtime;

namespace Vortice.Direct3D9;

public static class D3D9
{
    /// <summary>D3DERR_NOTAVAILABLE.</summary>
    public static readonly Result NotAvailable = unchecked((int)0x8876086A);

    public static Result Direct3DCreate9Ex(out IDirect3D9Ex? direct3D)
    {
        direct3D = null;
        return NotAvailable;
    }
}

public abstract class Direct3D9Object : IDisposable
{
    private protected Direct3D9Object() { }

    public IntPtr NativePointer { get; private protected set; }

    public void Dispose() => NativePointer = IntPtr.Zero;
}

public sealed class IDirect3D9Ex : Direct3D9Object
{
    private IDirect3D9Ex() { }

    public IDirect3DDevice9Ex CreateDeviceEx(int adapter, DeviceType deviceType, IntPtr focusWindow,
        CreateFlags behaviorFlags, PresentParameters[] presentationParameters)
        => throw new SharpGenException(D3D9.NotAvailable);
}

public sealed class IDirect3DDevice9Ex : Direct3D9Object
{
    private IDirect3DDevice9Ex() { }

    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format,
        Pool pool, ref IntPtr sharedHandle)
        => throw new SharpGenException(D3D9.NotAvailable);
}

public sealed class IDirect3DTexture9 : Direct3D9Object
{
    private IDirect3DTexture9() { }

    public IDirect3DSurface9 GetSurfaceLevel(uint level) => throw new SharpGenException(D3D9.NotAvailable);
}

public sealed class IDirect3DSurface9 : Direct3D9Object
{
    private IDirect3DSurface9() { }
}

public struct PresentParameters
{
    public uint BackBufferWidth;
    public uint BackBufferHeight;
    public Format BackBufferFormat;
    public SwapEffect SwapEffect;
    public IntPtr DeviceWindowHandle;
    public bool Windowed;
    public bool EnableAutoDepthStencil;
    public PresentInterval PresentationInterval;
}

public enum DeviceType { Hardware = 1, Reference = 2, Software = 3, NullReference = 4 }

[Flags]
public enum CreateFlags
{
    None = 0,
    FpuPreserve = 0x2,
    Multithreaded = 0x4,
    HardwareVertexProcessing = 0x40,
}

public enum Format { Unknown = 0, A8R8G8B8 = 21 }

public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

public enum PresentInterval { Default = 0, One = 1, Immediate = unchecked((int)0x80000000) }

[Flags]
public enum Usage { None = 0, RenderTarget = 0x1 }

public enum Pool { Default = 0, Managed = 1, SystemMemory = 2 }
