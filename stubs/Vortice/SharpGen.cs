// Plain stand-in for the DXGI/Direct3D11 API (Vortice's net8+-only packages cannot load in this net48
// build). It does no real work: this machine has no Direct3D, and the DXGI factory enumerates no adapters.
using System;

namespace SharpGen.Runtime;

/// <summary>An HRESULT. Negative codes are failures.</summary>
public readonly struct Result
{
    public Result(int code) => Code = code;

    public int Code { get; }
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;

    public override bool Equals(object? obj) => obj is Result other && Code == other.Code;
    public override int GetHashCode() => Code;
    public override string ToString() => $"HRESULT: [0x{Code:X8}]";

    public static bool operator ==(Result left, Result right) => left.Code == right.Code;
    public static bool operator !=(Result left, Result right) => left.Code != right.Code;
}

/// <summary>A failed call, carrying its HRESULT.</summary>
public class SharpGenException : Exception
{
    public Result ResultCode { get; }
}

/// <summary>A COM object reference (what DuplicateOutput takes as its device).</summary>
public interface IUnknown
{
}

/// <summary>Base of every interface wrapper. The stand-in holds no native reference.</summary>
public class ComObject : IUnknown, IDisposable
{
    private protected ComObject() { }

    /// <summary>No object other than the factory exists here, so no interface can be obtained.</summary>
    public T QueryInterface<T>() where T : ComObject => throw StandIn.NoDirect3D();

    public void Dispose() { }
}

internal static class StandIn
{
    public static NotSupportedException NoDirect3D() => new("no Direct3D on this machine (stand-in)");
}
