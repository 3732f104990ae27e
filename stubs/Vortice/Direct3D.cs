// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
namespace Vortice.Direct3D;

public enum DriverType
{
    Unknown = 0,
    Hardware = 1,
    Reference = 2,
    Null = 3,
    Software = 4,
    Warp = 5,
}

public enum FeatureLevel
{
    Level_10_0 = 0xA000,
    Level_10_1 = 0xA100,
    Level_11_0 = 0xB000,
    Level_11_1 = 0xB100,
}
