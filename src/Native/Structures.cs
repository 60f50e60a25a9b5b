/*
 * Managed mirrors of the Win32 display structures that DisplaySurface passes to native calls.
 * Their marshalled sizes must match the native layouts that EnumeratePaths checks before querying.
 * The 264-byte physical monitor entry has no struct here and is handled as raw bytes.
 */
using System.Runtime.InteropServices;
using XtremLight.Models;

namespace XtremLight.Native;

// En-tête commun aux requêtes de DisplayConfigGetDeviceInfo.
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct DeviceHeader
{
    public uint Type;
    public uint Size;
    /// <summary>
    /// Embedded as two 4-byte fields; with Pack 4, the header keeps no padding before it.
    /// </summary>
    public Luid AdapterId;
    public uint Id;
}

/// <summary>LUID de l'adaptateur graphique.</summary>
internal struct Luid
{
    public uint Low;
    public int High;
}

/// <summary>
/// Pack 4 keeps the embedded Luid fields on 4-byte alignment, so the layout adds no 8-byte padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct PathInfo
{
    public PathSource Source;
    public PathTarget Target;
    public uint Flags;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct PathSource
{
    public Luid AdapterId;
    public uint Id;
    public uint ModeIndex;
    public uint StatusFlags;
}

/// <summary>
/// Only the adapter and the target id are read; the fixed Size pads the rest of the 48 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, Size = 48)]
internal struct PathTarget
{
    public Luid AdapterId;
    public uint Id;
}

// 84 octets : en-tête, puis le nom GDI de la source.
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
internal struct SourceName
{
    public DeviceHeader Header;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string? GdiDeviceName;
}

// 420 octets : en-tête, technologie de sortie, nom convivial et chemin du moniteur.
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
internal struct TargetName
{
    public DeviceHeader Header;
    public uint Flags;
    public uint OutputTechnology;
    public ushort EdidManufactureId;
    public ushort EdidProductCodeId;
    public uint ConnectorInstance;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string? FriendlyName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string? DevicePath;
}

// 64 octets, kind à 0, id à 4.
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct ModeInfo
{
    /// <summary>
    /// Only the leading fields are declared; the fixed Size pads the rest, and the array serves
    /// only as an output buffer.
    /// </summary>
    public int InfoType;
    public uint Id;
    public Luid AdapterId;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MonitorInfo
{
    public int Size;
    public NativeRect Monitor;
    public NativeRect Work;
    public uint Flags;
    /// <summary>
    /// Marshalled as 32 inline UTF-16 characters, which fixes the size assigned to Size before
    /// GetMonitorInfo is called.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string? DeviceName;
}

internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
