/*
 * Immutable value records carrying raw monitor data and display-path identity, names and adapter.
 */
using XtremLight.Models;

namespace XtremLight.Native;

internal readonly record struct RawMonitor(nint Handle, string DeviceName, bool IsPrimary, PixelRect Bounds);

internal readonly record struct RawPath(string? GdiName, string FriendlyName, string DevicePath, bool IsInternal,
    uint TargetId, Luid AdapterId);
