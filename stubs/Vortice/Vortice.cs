// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
namespace Vortice;

/// <summary>A Win32 RECT.</summary>
public struct RawRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>A Win32 BOOL (4 bytes).</summary>
public readonly struct RawBool
{
    private readonly int _value;

    public static implicit operator bool(RawBool value) => value._value != 0;
}
