// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
namespace Vortice.Mathematics;

/// <summary>A point of two ints (a POINT).</summary>
public struct Int2
{
    public int X;
    public int Y;
}
