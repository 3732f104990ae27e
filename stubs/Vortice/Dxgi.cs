// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
using System;
using SharpGen.Runtime;

namespace Vortice.DXGI;

/// <summary>
/// Only T = IDXGIFactory1 works here: a derived T fails the cast with InvalidCastException, where
/// Vortice creates the asked interface.
/// </summary>
public static class DXGI
{
    /// <summary>The factory exists, but it enumerates no adapters.</summary>
    public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => (T)new IDXGIFactory1();
}

/// <summary>The DXGI_ERROR_* HRESULTs.</summary>
public static class ResultCode
{
    public static readonly Result NotFound = new(unchecked((int)0x887A0002));
    public static readonly Result MoreData = new(unchecked((int)0x887A0003));
    public static readonly Result Unsupported = new(unchecked((int)0x887A0004));
    public static readonly Result NotCurrentlyAvailable = new(unchecked((int)0x887A0022));
    public static readonly Result AccessLost = new(unchecked((int)0x887A0026));
    public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
    public static readonly Result SessionDisconnected = new(unchecked((int)0x887A0028));
    public static readonly Result AccessDenied = new(unchecked((int)0x887A002B));
}

public class IDXGIFactory1 : ComObject
{
    internal IDXGIFactory1() { }

    /// <summary>No adapter exists on this machine: every index is DXGI_ERROR_NOT_FOUND.</summary>
    public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
    {
        adapter = null!;
        return ResultCode.NotFound;
    }
}

public class IDXGIAdapter : ComObject
{
    private protected IDXGIAdapter() { }

    public Result EnumOutputs(uint index, out IDXGIOutput output) => throw StandIn.NoDirect3D();
}

public class IDXGIAdapter1 : IDXGIAdapter
{
    private IDXGIAdapter1() { }

    public AdapterDescription1 Description1 => throw StandIn.NoDirect3D();
}

public class IDXGIOutput : ComObject
{
    private protected IDXGIOutput() { }

    public OutputDescription Description => throw StandIn.NoDirect3D();
}

public class IDXGIOutput1 : IDXGIOutput
{
    private IDXGIOutput1() { }

    public IDXGIOutputDuplication DuplicateOutput(IUnknown device) => throw StandIn.NoDirect3D();
}

public class IDXGIOutputDuplication : ComObject
{
    private IDXGIOutputDuplication() { }

    public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource)
        => throw StandIn.NoDirect3D();

    public Result ReleaseFrame() => throw StandIn.NoDirect3D();

    public Result GetFrameMoveRects(uint bufferSizeInBytes, OutduplMoveRect[] buffer, out uint bufferSizeRequired)
        => throw StandIn.NoDirect3D();

    public Result GetFrameDirtyRects(uint bufferSizeInBytes, RawRect[] buffer, out uint bufferSizeRequired)
        => throw StandIn.NoDirect3D();
}

public class IDXGIResource : ComObject
{
    private IDXGIResource() { }
}

public struct AdapterDescription1
{
    public string Description;
    public uint VendorId;
    public AdapterFlags Flags;
}

[Flags]
public enum AdapterFlags
{
}

public struct OutputDescription
{
    public string DeviceName;
    public RawRect DesktopCoordinates;
    public RawBool AttachedToDesktop;
    public ModeRotation Rotation;
}

public enum ModeRotation
{
    Unspecified = 0,
    Identity = 1,
}

public struct OutduplFrameInfo
{
    public long LastPresentTime;
    public uint AccumulatedFrames;
    public uint TotalMetadataBufferSize;
}

public struct OutduplMoveRect
{
    public Vortice.Mathematics.Int2 SourcePoint;
    public RawRect DestinationRect;
}

public enum Format
{
    B8G8R8A8_UNorm = 87,
}

public struct SampleDescription
{
    public SampleDescription(uint count, uint quality)
    {
        Count = count;
        Quality = quality;
    }

    public uint Count;
    public uint Quality;
}
