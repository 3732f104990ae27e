/*
 * Checks whether Desktop Duplication can work on this machine and logs each step. Run lists every
 * adapter and its outputs, then creates a D3D11 device on each adapter that has outputs and passes
 * each of its outputs to ProbeOutput, which duplicates the output and tries to acquire one frame.
 * Failures of single devices or outputs are only logged, so Run still returns 0. It returns 1 only
 * when no adapter enumerates or an exception escapes.
 */
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ResultCode = Vortice.DXGI.ResultCode;

namespace RemoteDesk.Agent.Capture;

public static class DxgiProbe
{
    public static int Run(Action<string> log)
    {
        try
        {
            log("dxgiprobe: CreateDXGIFactory1...");
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            log("  OK");
            // Adapters stay in this list after the first loop because the device loop reuses them;
            // the finally disposes all of them, including on the early return.
            var adapters = new List<IDXGIAdapter1>();
            try
            {
                for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
                {
                    adapters.Add(a);
                    var d = a.Description1;
                    log($"adapter #{i}: '{d.Description}' vendor=0x{d.VendorId:X4} flags={d.Flags}");
                    // Each output is wrapped in a using, so it is released after its description
                    // is logged.
                    for (uint j = 0; a.EnumOutputs(j, out var o).Success; j++)
                    {
                        using var output = o;
                        var od = output.Description;
                        var c = od.DesktopCoordinates;
                        log($"  output #{j}: '{od.DeviceName}' desktop=({c.Left},{c.Top})-({c.Right},{c.Bottom}) attached={(bool)od.AttachedToDesktop} rotation={od.Rotation}");
                    }
                }
                if (adapters.Count == 0) { log("no DXGI adapters enumerated"); return 1; }

                bool anyUsable = false;
                for (int i = 0; i < adapters.Count; i++)
                {
                    var a = adapters[i];
                    // Adapters with no outputs cannot host a duplication, so they are skipped;
                    // anyUsable records whether any adapter was tried.
                    if (!HasOutputs(a)) continue;
                    anyUsable = true;
                    log($"D3D11CreateDevice on adapter #{i} ('{a.Description1.Description}')...");
                    var hr = D3D11.D3D11CreateDevice(a, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null,
                        out var device, out var context);
                    // A failed device creation is logged and the next adapter is tried; the result
                    // code stays 0.
                    if (hr.Failure || device is null) { log("  FAILED: " + DxgiCapturer.DxgiErrorName(hr)); continue; }
                    // These usings end with each loop iteration, so every adapter's device and
                    // context are released before the next adapter is probed.
                    using var dev = device;
                    using var ctx = context;
                    log($"  OK (feature level {dev.FeatureLevel})");
                    // Outputs of this adapter + best-effort duplication proof.
                    for (uint j = 0; a.EnumOutputs(j, out var oraw).Success; j++)
                    {
                        using var o = oraw;
                        // DuplicateOutput is available only on IDXGIOutput1, so each enumerated
                        // output is queried for that interface.
                        using var o1 = o.QueryInterface<IDXGIOutput1>();
                        ProbeOutput(log, dev, o1, o.Description.DeviceName);
                    }
                }
                if (!anyUsable) log("no adapter had desktop outputs — Desktop Duplication impossible (GDI fallback applies)");
            }
            finally
            {
                foreach (var adapter in adapters) adapter.Dispose();
            }
            log("dxgiprobe: done");
            return 0;
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps nested exceptions so the log shows the innermost type and
            // message.
            log("dxgiprobe: threw " + ex.GetBaseException().GetType().Name + ": " + ex.GetBaseException().Message);
            return 1;
        }
    }

    private static void ProbeOutput(Action<string> log, ID3D11Device device, IDXGIOutput1 output1, string name)
    {
        log($"DuplicateOutput on '{name}'...");
        IDXGIOutputDuplication dupe;
        try
        {
            dupe = output1.DuplicateOutput(device);
        }
        catch (SharpGenException ex)
        {
            log("  FAILED: " + DxgiCapturer.DxgiErrorName(ex.ResultCode));
            return;
        }
        using (dupe)
        {
            log("  OK — AcquireNextFrame (up to 8 tries x 250 ms)...");
            // Eight 250 ms waits give about 2 s. A timeout only means nothing was presented yet,
            // so it retries; any other result ends the probe.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Result r;
                OutduplFrameInfo info = default;
                IDXGIResource? res = null;
                try { r = dupe.AcquireNextFrame(250, out info, out res); }
                catch (SharpGenException ex) { r = ex.ResultCode; }
                if (r.Success)
                {
                    log($"  frame acquired: accumulated={info.AccumulatedFrames} metadataBytes={info.TotalMetadataBufferSize} lastPresent={info.LastPresentTime}");
                    res?.Dispose();
                    // ReleaseFrame errors are ignored because the frame has already been logged as
                    // proof.
                    try { dupe.ReleaseFrame(); } catch { }
                    return;
                }
                res?.Dispose();
                if (r != ResultCode.WaitTimeout)
                {
                    log("  AcquireNextFrame FAILED: " + DxgiCapturer.DxgiErrorName(r));
                    return;
                }
            }
            log("  no frame in ~2 s (DXGI_ERROR_WAIT_TIMEOUT every try — desktop idle or not rendering)");
        }
    }

    private static bool HasOutputs(IDXGIAdapter1 adapter)
    {
        // A successful enumeration at index 0 means the adapter has at least one output.
        if (adapter.EnumOutputs(0, out var o).Success) { o.Dispose(); return true; }
        return false;
    }
}
