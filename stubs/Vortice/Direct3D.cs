// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
namespace Vortice.Direct3D;

public enum DriverType
{
    Unknown = 0,
}

public enum FeatureLevel
{
}
