// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
using System;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D11;

public static class D3D11
{
    /// <summary>No adapter can be enumerated here, so no device can be created.</summary>
    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[]? featureLevels, out ID3D11Device? device, out ID3D11DeviceContext? immediateContext)
        => throw StandIn.NoDirect3D();
}

public class ID3D11Device : ComObject
{
    private ID3D11Device() { }

    public FeatureLevel FeatureLevel => throw StandIn.NoDirect3D();

    public ID3D11Texture2D CreateTexture2D(in Texture2DDescription description) => throw StandIn.NoDirect3D();
}

public class ID3D11DeviceContext : ComObject
{
    private ID3D11DeviceContext() { }

    public void CopyResource(ID3D11Resource destination, ID3D11Resource source) => throw StandIn.NoDirect3D();

    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags)
        => throw StandIn.NoDirect3D();

    public void Unmap(ID3D11Resource resource, uint subresource) => throw StandIn.NoDirect3D();
}

public class ID3D11Resource : ComObject
{
    private protected ID3D11Resource() { }
}

public class ID3D11Texture2D : ID3D11Resource
{
    private ID3D11Texture2D() { }

    public Texture2DDescription Description => throw StandIn.NoDirect3D();
}

[Flags]
public enum DeviceCreationFlags
{
    BgraSupport = 0x20,
}

public struct Texture2DDescription
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
    public ResourceOptionFlags MiscFlags;
}

public enum ResourceUsage
{
    Staging = 3,
}

[Flags]
public enum BindFlags
{
    None = 0,
}

[Flags]
public enum CpuAccessFlags
{
    Read = 0x20000,
}

[Flags]
public enum ResourceOptionFlags
{
    None = 0,
}

public enum MapMode
{
    Read = 1,
}

[Flags]
public enum MapFlags
{
    None = 0,
}

public struct MappedSubresource
{
    public nint DataPointer;
    public uint RowPitch;
}
