/*
 * Wraps the Win32 display and monitor-configuration APIs behind static methods that share no
 * state. EnumerateMonitors lists desktop monitor handles with their bounds and primary flag.
 * EnumeratePaths lists active display paths, naming each path's GDI source and target and flagging
 * internal targets. Acquire or FromTarget turn a monitor handle or a path target into physical
 * monitor handles, which TryReadSignal and TryWriteSignal use: first through the high-level
 * brightness calls, then through a VCP feature. Release passes the handles from Acquire back to
 * DestroyPhysicalMonitors.
 */
using System.Runtime.InteropServices;
using System.Text;
using XtremLight.Models;

namespace XtremLight.Native;

/// <summary>Accès natif aux écrans : moniteurs, chemins d'affichage et luminosité des moniteurs physiques.</summary>
internal static class DisplaySurface
{
    /// <summary>
    /// Flag passed to both GetDisplayConfigBufferSizes and QueryDisplayConfig, so the counts from
    /// the first call size the buffers for the second.
    /// </summary>
    private const uint ActiveOnly = 2;
    /// <summary>
    /// Header Type values that choose whether DisplayConfigGetDeviceInfo fills a SourceName or a
    /// TargetName request.
    /// </summary>
    private const uint SourceKind = 1;
    private const uint TargetKind = 2;
    /// <summary>
    /// Bit tested in MonitorInfo.Flags to mark the primary monitor.
    /// </summary>
    private const uint Primary = 0x1;
    /// <summary>
    /// Compared for exact equality with TargetName.OutputTechnology, not as a bit mask.
    /// </summary>
    private const uint InternalTechnology = 0x80000000;
    private const int Ok = 0;
    /// <summary>
    /// Status from QueryDisplayConfig that triggers the single retry in EnumeratePaths.
    /// </summary>
    private const int BufferTooSmall = 122;
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount,
        [Out] PathInfo[] paths, ref uint modeCount, [Out] ModeInfo[] modes, nint topology);

    /// <summary>
    /// Two overloads of one entry point that differ only in the request struct passed by reference;
    /// the header Size inside each request gives its real length.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SourceName request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref TargetName request);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorProc callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint monitor, out uint count);

    /// <summary>
    /// Returns a status code rather than a bool, and FromTarget only logs it.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = false)]
    private static extern int GetPhysicalMonitorFromTarget(Luid adapter, uint targetId, nint monitor);

    /// <summary>
    /// Writes count fixed-size entries into the unmanaged buffer supplied by the caller.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(nint monitor, uint count, nint monitors);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetMonitorBrightness(nint physical, out uint minimum, out uint current, out uint maximum);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetMonitorCapabilities(nint monitor, out uint capabilities, out uint temperatures);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool SetMonitorBrightness(nint physical, uint brightness);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool DestroyPhysicalMonitors(uint count, nint monitors);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetVCPFeatureAndVCPFeatureReply(nint monitor, byte code, nint type,
        out uint current, out uint maximum);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool SetVCPFeature(nint monitor, byte code, uint value);

    /// <summary>
    /// Collects every desktop monitor in the order EnumDisplayMonitors reports them, with no clip
    /// rectangle and no device context.
    /// </summary>
    public static IReadOnlyList<RawMonitor> EnumerateMonitors()
    {
        var found = new List<RawMonitor>();
        // Returning 1 keeps the enumeration going; a monitor whose GetMonitorInfo call fails is
        // skipped rather than ending the walk.
        MonitorProc callback = (handle, _, _, _) =>
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(handle, ref info))
            {
                var rect = info.Monitor;
                // Width and height come from the edge differences, so Left -1920 and Right 0 give
                // X -1920 and Width 1920; a null DeviceName becomes an empty string.
                found.Add(new RawMonitor(handle, info.DeviceName ?? "", (info.Flags & Primary) != 0,
                    new PixelRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top)));
            }
            return 1;
        };
        AppTrace.Step($"EnumDisplayMonitors taille info={Marshal.SizeOf<MonitorInfo>()}");
        EnumDisplayMonitors(0, 0, callback, 0);
        // The marshalled function pointer does not root the delegate, so this keeps the callback
        // alive until the native enumeration has returned.
        GC.KeepAlive(callback);
        AppTrace.Step($"EnumDisplayMonitors fini {found.Count}");
        return found;
    }

    /// <summary>Chemins d'affichage actifs, avec la technologie de la cible.</summary>
    public static IReadOnlyList<RawPath> EnumeratePaths()
    {
        var paths = new List<RawPath>();
        var pathSize = Marshal.SizeOf<PathInfo>();
        AppTrace.Step($"Tailles chemin={pathSize} source={Marshal.SizeOf<SourceName>()} cible={Marshal.SizeOf<TargetName>()}");
        // If any struct layout differs from the expected native size, the method returns an empty
        // list instead of calling the APIs with mismatched buffers.
        if (pathSize != 72 || Marshal.SizeOf<SourceName>() != 84 || Marshal.SizeOf<TargetName>() != 420)
        {
            return paths;
        }
        // A failed size query or a count of zero also yields an empty list.
        if (GetDisplayConfigBufferSizes(ActiveOnly, out var pathCount, out var modeCount) != Ok || pathCount == 0)
        {
            return paths;
        }
        AppTrace.Step($"QueryDisplayConfig chemins={pathCount} modes={modeCount} tailleMode={Marshal.SizeOf<ModeInfo>()} tailleChemin={Marshal.SizeOf<PathInfo>()}");
        var pathBuffer = new PathInfo[pathCount];
        // At least one element is allocated, so the mode array is never empty even when modeCount
        // is 0.
        var modeBuffer = new ModeInfo[Math.Max(modeCount, 1u)];
        var status = QueryDisplayConfig(ActiveOnly, ref pathCount, pathBuffer, ref modeCount, modeBuffer, 0);
        AppTrace.Step($"QueryDisplayConfig résultat={status}");
        if (status == BufferTooSmall)
        {
            // Le nombre de chemins change entre le dénombrement et l'interrogation : on redemande les tailles et on retente une fois.
            GetDisplayConfigBufferSizes(ActiveOnly, out pathCount, out modeCount);
            pathBuffer = new PathInfo[pathCount];
            modeBuffer = new ModeInfo[Math.Max(modeCount, 1u)];
            status = QueryDisplayConfig(ActiveOnly, ref pathCount, pathBuffer, ref modeCount, modeBuffer, 0);
        }
        // A failure that remains after the retry yields an empty list.
        if (status != Ok)
        {
            return paths;
        }
        // pathCount now holds the number of entries the query actually wrote, which can be lower
        // than the buffer length.
        for (var index = 0; index < pathCount; index++)
        {
            var path = pathBuffer[index];
            var source = new SourceName
            {
                Header = Header(SourceKind, path.Source.AdapterId, path.Source.Id, Marshal.SizeOf<SourceName>()),
            };
            // The source and target lookups are independent; if one fails, its strings become
            // empty, but the path is still added, so the list has one entry per active path.
            var sourceOk = DisplayConfigGetDeviceInfo(ref source) == Ok;
            var target = new TargetName
            {
                Header = Header(TargetKind, path.Target.AdapterId, path.Target.Id, Marshal.SizeOf<TargetName>()),
            };
            var targetOk = DisplayConfigGetDeviceInfo(ref target) == Ok;
            AppTrace.Step($"Chemin cible={path.Target.Id} source={(sourceOk ? source.GdiDeviceName : "échec")} cible={(targetOk ? target.FriendlyName : "échec")}");
            // IsInternal is true only when the target lookup succeeded and the technology matches
            // exactly.
            paths.Add(new RawPath(
                sourceOk ? source.GdiDeviceName ?? "" : "",
                targetOk ? target.FriendlyName?.Trim() ?? "" : "",
                targetOk ? target.DevicePath ?? "" : "",
                targetOk && target.OutputTechnology == InternalTechnology,
                path.Target.Id, path.Target.AdapterId));
        }
        return paths;
    }

    /// <summary>Moniteurs physiques : poignées et descriptions.</summary>
    public static AcquiredMonitor[] Acquire(nint monitor, string deviceName)
    {
        AppTrace.Step($"GetNumberOfPhysicalMonitors {monitor}");
        // A failed call and a count of zero both end here with an empty array, and no buffer is
        // allocated.
        if (!GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out var count) || count == 0)
        {
            AppTrace.Step($"Aucun moniteur physique pour {monitor}");
            return [];
        }
        // Each native entry is 264 bytes: an 8-byte handle followed by 256 bytes of UTF-16
        // description (128 characters). For example, a count of 2 gives 528 bytes, with the second
        // entry at offset 264.
        var buffer = new byte[264 * (int)count];
        // Pinning gives the native call a fixed address to write into; the finally block unpins it
        // on every return path.
        var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            if (!GetPhysicalMonitorsFromHMONITOR(monitor, count, pinned.AddrOfPinnedObject()))
            {
                AppTrace.Step($"GetPhysicalMonitors a échoué pour {monitor} erreur={Marshal.GetLastWin32Error()}");
                return [];
            }
            var monitors = new AcquiredMonitor[count];
            for (var index = 0; index < count; index++)
            {
                var offset = index * 264;
                var handle = new nint(BitConverter.ToInt64(buffer, offset));
                // Trailing NUL padding is cut first, then surrounding whitespace.
                var description = Encoding.Unicode
                    .GetString(buffer, offset + 8, 256)
                    .TrimEnd('\0').Trim();
                AppTrace.Step($"Poignée brute {monitor} = {handle} « {description} »");
                monitors[index] = new AcquiredMonitor(handle, description);
            }
            return monitors;
        }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// Rebuilds the native entry array from the handles alone, leaving the description bytes
    /// zeroed; an empty array returns without any native call.
    /// </summary>
    public static void Release(AcquiredMonitor[] monitors)
    {
        if (monitors.Length == 0) { return; }
        var buffer = new byte[264 * monitors.Length];
        for (var index = 0; index < monitors.Length; index++)
        {
            var handle = BitConverter.GetBytes(monitors[index].Handle.ToInt64());
            handle.CopyTo(buffer, index * 264);
        }
        var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try { DestroyPhysicalMonitors((uint)monitors.Length, pinned.AddrOfPinnedObject()); }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// Tries the high-level brightness query first and then falls back to the VCP reply. The
    /// capability query between them is only logged and never changes the outcome.
    /// </summary>
    public static bool TryReadSignal(nint physical, out uint minimum, out uint current, out uint maximum)
    {
        AppTrace.Step($"GetMonitorBrightness {physical}");
        var direct = GetMonitorBrightness(physical, out minimum, out current, out maximum);
        AppTrace.Step($"GetMonitorBrightness {physical} ok={direct} courant={current} erreur={Marshal.GetLastWin32Error()}");
        if (direct) { return true; }
        if (GetMonitorCapabilities(physical, out var caps, out _))
        {
            AppTrace.Step($"Capacités {physical} = 0x{caps:X} luminosité={(caps & 2u) != 0}");
        }
        else
        {
            AppTrace.Step($"Capacités {physical} erreur={Marshal.GetLastWin32Error()}");
        }
        if (!GetVcp(physical, out current, out maximum))
        {
            AppTrace.Step($"VCP luminosité {physical} échec erreur={Marshal.GetLastWin32Error()}");
            return false;
        }
        // The VCP path reports no minimum, so 0 is used; for example, a reply of 40 out of 100
        // gives (0, 40, 100).
        minimum = 0;
        AppTrace.Step($"VCP luminosité {physical} courant={current} max={maximum}");
        return true;
    }

    /// <summary>
    /// Passes the value unchanged to the high-level call and then, if that fails, to the VCP write,
    /// with no clamping to the range TryReadSignal reported.
    /// </summary>
    public static bool TryWriteSignal(nint physical, uint value)
    {
        AppTrace.Step($"SetMonitorBrightness {physical} valeur={value}");
        var direct = SetMonitorBrightness(physical, value);
        AppTrace.Step($"SetMonitorBrightness {physical} ok={direct} erreur={Marshal.GetLastWin32Error()}");
        if (direct) { return true; }
        var viaVcp = SetVcp(physical, value);
        AppTrace.Step($"VCP écriture {physical} ok={viaVcp} erreur={Marshal.GetLastWin32Error()}");
        return viaVcp;
    }

    /// <summary>Moniteur physique porté par un chemin d'affichage, par son adaptateur et sa cible.</summary>
    public static AcquiredMonitor FromTarget(Luid adapter, uint targetId)
    {
        // Room for exactly one native entry, with the same 264-byte layout that Acquire reads.
        var buffer = new byte[264];
        var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            // The status is only logged; when nothing is written, the zeroed buffer is read back
            // as handle 0 with an empty description.
            var result = GetPhysicalMonitorFromTarget(adapter, targetId, pinned.AddrOfPinnedObject());
            var handle = new nint(BitConverter.ToInt64(buffer, 0));
            var description = Encoding.Unicode
                .GetString(buffer, 8, 256)
                .TrimEnd('\0').Trim();
            AppTrace.Step($"GetPhysicalMonitorFromTarget cible={targetId} résultat={result} poignée={handle} « {description} »");
            return new AcquiredMonitor(handle, description);
        }
        catch (EntryPointNotFoundException problem)
        {
            AppTrace.Step("GetPhysicalMonitorFromTarget absent " + problem.Message);
            return new AcquiredMonitor(0, "");
        }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// Reads VCP code 16 without asking for the code type, since the type pointer is 0.
    /// </summary>
    private static bool GetVcp(nint physical, out uint current, out uint maximum)
        => GetVCPFeatureAndVCPFeatureReply(physical, 16, 0, out current, out maximum);

    private static bool SetVcp(nint physical, uint value)
        => SetVCPFeature(physical, 16, value);

    public static string Describe(AcquiredMonitor monitor) => monitor.Description;

    /// <summary>
    /// Size must be the full length of the request struct being sent, which is why callers pass
    /// Marshal.SizeOf of that struct.
    /// </summary>
    private static DeviceHeader Header(uint kind, Luid adapter, uint id, int size)
        => new() { Type = kind, Size = (uint)size, AdapterId = adapter, Id = id };

    /// <summary>
    /// Matches the EnumDisplayMonitors callback; a nonzero return continues the enumeration.
    /// </summary>
    private delegate int MonitorProc(nint monitor, nint hdc, nint rect, nint data);
}

/// <summary>
/// Pairs a physical monitor handle with its description; Release uses only the handle.
/// </summary>
internal readonly record struct AcquiredMonitor(nint Handle, string Description);
