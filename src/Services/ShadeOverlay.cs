/*
 * Dims screens by placing a black, layered, click-through, topmost popup window per caller id over
 * the given pixel bounds, with its opacity set as an alpha value. ShowLevel maps a 0–100 level to
 * alpha, while ShowGap takes alpha directly. Both go through Present, which registers the window
 * class once per process, creates the window the first time an id is seen, then updates its alpha
 * and position and shows it without activation. Hide only hides a window and keeps it for reuse;
 * Dispose destroys every window and makes later presents throw.
 */
using System.Runtime.InteropServices;
using XtremLight.Models;

namespace XtremLight.Services;

/// <summary>
/// Voile totalement click-through pour faire baisser la luminosité d’un écran
/// sur lequel le contrôle matériel/certifié n’est pas disponible.
/// </summary>
internal sealed class ShadeOverlay : IDisposable
{
    /// <summary>
    /// Extended styles make the veil layered, transparent to mouse input, topmost, kept off the
    /// taskbar as a tool window, and never activated.
    /// </summary>
    private const int Popup = unchecked((int)0x8000_0000);
    private const int Layered = 0x0008_0000;
    private const int ClickThrough = 0x0000_0020;
    private const int TopMost = 0x0000_0008;
    private const int ToolWindow = 0x0000_0080;
    private const int NoActivate = 0x0800_0000;
    /// <summary>
    /// Selects a uniform alpha in SetLayeredWindowAttributes rather than a colour key.
    /// </summary>
    private const int AlphaFlag = 0x0000_0002;
    private const int HwndTopMost = -1;
    private const uint NoActivateFlag = 0x0010;
    private const uint ShowFlag = 0x0040;
    private const int ShowNoActivate = 4;
    private const int HideWindow = 0;
    /// <summary>
    /// The stock black brush becomes the class background, so each veil paints solid black.
    /// </summary>
    private const int BlackBrush = 4;

    /// <summary>
    /// Ids compare case-insensitively, so "A" and "a" share one window; entries stay after Hide and
    /// are cleared only by Dispose.
    /// </summary>
    private readonly Dictionary<string, IntPtr> _windows = new(StringComparer.OrdinalIgnoreCase);
    // Un délégué stocké côté .NET ne peut pas être collecté pendant que Windows l’utilise.
    private static readonly WndProc Proc = DefWindowProc;
    /// <summary>
    /// Static, so registration happens at most once per process across instances; it stays false
    /// after a failed attempt, so the next Present retries.
    /// </summary>
    private static bool _registered;
    private bool _disposed;

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WindowClass info);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(int exStyle, string className, string windowName, int style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes", SetLastError = true)]
    private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, int flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, int insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "DefWindowProc")]
    private static extern nint DefWindowProc(nint hwnd, uint message, nint wparam, nint lparam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("gdi32.dll", EntryPoint = "GetStockObject")]
    private static extern nint GetStockObject(int obj);

    /// <summary>
    /// Affiche un voile selon le niveau : 0% = voile le plus sombre, 100% = aucun voile.
    /// </summary>
    public void ShowLevel(string id, PixelRect bounds, double level)
    {
        level = Math.Clamp(level, 0, 100);
        // At 99.995 and above, the formula would round to alpha 0 anyway, so the veil is simply
        // hidden.
        if (level >= 99.995)
        {
            Hide(id);
            return;
        }
        // Linear map onto 0..210, so the darkest veil is never fully opaque: level 0 gives 210,
        // level 50 gives 105, and level 99 gives round(2.1) = 2.
        var alpha = (byte)Math.Round((100 - level) / 100 * 210);
        Present(id, bounds, alpha, $"niveau={BrightnessMix.Format(level)}");
    }

    public void ShowGap(string id, PixelRect bounds, byte alpha)
    {
        // Alpha 0 is fully transparent, so hiding avoids keeping an invisible window shown.
        if (alpha == 0)
        {
            Hide(id);
            return;
        }
        Present(id, bounds, alpha, $"écart={alpha}");
    }

    private void Present(string id, PixelRect bounds, byte alpha, string reason)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unusable bounds leave any existing veil exactly as it is; alpha 0 hides it.
        if (!bounds.IsUsable) return;
        if (alpha == 0) { Hide(id); return; }
        AppTrace.Step($"Voile {id} {reason} alpha={alpha} zone={bounds.X},{bounds.Y} {bounds.Width}x{bounds.Height}");
        EnsureClass();
        // A zero handle is never stored because failed creation returns early; existing windows
        // are reused and only moved.
        if (!_windows.TryGetValue(id, out var hwnd) || hwnd == 0)
        {
            // The window is created without a visible style and only appears after the
            // SetWindowPos and ShowWindow calls below; the class name must match the one
            // registered in EnsureClass.
            hwnd = CreateWindowExW(Layered | ClickThrough | TopMost | ToolWindow | NoActivate, "XtremLightShade", "", Popup, bounds.X, bounds.Y, bounds.Width,
                bounds.Height, 0, 0, GetModuleHandle(null), 0);
            // Creation fails silently, and because nothing is stored, the next call tries again.
            if (hwnd == 0) return;
            _windows[id] = hwnd;
        }
        SetLayeredWindowAttributes(hwnd, 0, alpha, AlphaFlag);
        // Reapplying topmost order and bounds on every call moves the veil when the bounds change,
        // and the show flag makes it visible without activation.
        SetWindowPos(hwnd, HwndTopMost, bounds.X, bounds.Y, bounds.Width, bounds.Height, NoActivateFlag | ShowFlag);
        ShowWindow(hwnd, ShowNoActivate);
    }

    public void Hide(string id)
    {
        // An unknown id is ignored, and the handle is kept so a later Present reuses the window.
        if (_windows.TryGetValue(id, out var hwnd) && hwnd != 0) ShowWindow(hwnd, HideWindow);
    }

    public void HideAll()
    {
        foreach (var id in _windows.Keys.ToArray()) Hide(id);
    }

    private static void EnsureClass()
    {
        if (_registered) return;
        var wc = new WindowClass
        {
            Size = (uint)Marshal.SizeOf<WindowClass>(),
            Proc = Marshal.GetFunctionPointerForDelegate(Proc),
            Instance = GetModuleHandle(null),
            Background = GetStockObject(BlackBrush),
            ClassName = "XtremLightShade"
        };
        // Win32 error 1410 means the class already exists, which is treated as success; any other
        // failure leaves the flag false.
        _registered = RegisterClassExW(ref wc) != 0 || Marshal.GetLastWin32Error() == 1410;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Each window is destroyed once; after Clear, Hide and HideAll find nothing.
        foreach (var hwnd in _windows.Values) if (hwnd != 0) DestroyWindow(hwnd);
        _windows.Clear();
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint WndProc(nint hwnd, uint message, nint wparam, nint lparam);

    /// <summary>
    /// Field order mirrors the Win32 WNDCLASSEXW layout, and Size is filled from Marshal.SizeOf so
    /// the system can check it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size;
        public uint Style;
        public nint Proc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }
}
