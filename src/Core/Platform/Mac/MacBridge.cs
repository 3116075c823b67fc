using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace LorreRa.Core.Platform.Mac;

/// <summary>
/// The macOS calls the hub needs, answered as JSON. Only "permissions" ({prompt}) →
/// {accessibility, screen} exists: the Accessibility and Screen Recording grants.
/// </summary>
public sealed class MacBridge : IDisposable
{
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string AppServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    static readonly object _gate = new();
    static MacBridge? _shared;

    readonly Action<string> _log;
    IntPtr _cf, _ax;
    bool _disposed;

    MacBridge(Action<string> log) => _log = log;

    public static MacBridge Shared(Action<string> log)
    {
        lock (_gate) return _shared ??= new MacBridge(log);
    }

    public JsonObject? Call(string method, JsonObject args, int timeoutMs)
    {
        if (!OperatingSystem.IsMacOS() || _disposed || method != "permissions") return null;
        var prompt = args["prompt"]?.GetValue<bool>() ?? false;
        try
        {
            // A system prompt that never returns must not hang the caller.
            var work = Task.Run(() => Permissions(prompt));
            if (work.Wait(timeoutMs)) return work.Result;
            _log($"mac bridge: {method} timed out after {timeoutMs} ms");
        }
        catch (Exception e)
        {
            _log($"mac bridge: {method} failed: {e.GetBaseException().Message}");
        }
        return null;
    }

    JsonObject Permissions(bool prompt)
    {
        bool accessibility, screen;
        if (prompt)
        {
            IntPtr options;
            lock (_gate)
            {
                if (_cf == 0) { _cf = NativeLibrary.Load(CoreFoundation); _ax = NativeLibrary.Load(AppServices); }
                // The option key and kCFBooleanTrue are exported variables holding the CF objects.
                var key = Marshal.ReadIntPtr(NativeLibrary.GetExport(_ax, "kAXTrustedCheckOptionPrompt"));
                var yes = Marshal.ReadIntPtr(NativeLibrary.GetExport(_cf, "kCFBooleanTrue"));
                options = CFDictionaryCreate(0, [key], [yes], 1,
                    NativeLibrary.GetExport(_cf, "kCFTypeDictionaryKeyCallBacks"),
                    NativeLibrary.GetExport(_cf, "kCFTypeDictionaryValueCallBacks"));
            }
            try { accessibility = AXIsProcessTrustedWithOptions(options) != 0; }
            finally { CFRelease(options); }
            screen = CGRequestScreenCaptureAccess() != 0;
        }
        else
        {
            accessibility = AXIsProcessTrusted() != 0;
            screen = CGPreflightScreenCaptureAccess() != 0;
        }
        return new JsonObject { ["accessibility"] = accessibility, ["screen"] = screen };
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_cf != 0) { NativeLibrary.Free(_ax); NativeLibrary.Free(_cf); }
            _cf = _ax = 0;
            _disposed = true;
        }
    }

    [DllImport(CoreFoundation)]
    static extern IntPtr CFDictionaryCreate(IntPtr allocator, IntPtr[] keys, IntPtr[] values, nint count, IntPtr keyCallBacks, IntPtr valueCallBacks);

    [DllImport(CoreFoundation)]
    static extern void CFRelease(IntPtr cf);

    [DllImport(AppServices)]
    static extern byte AXIsProcessTrusted();

    [DllImport(AppServices)]
    static extern byte AXIsProcessTrustedWithOptions(IntPtr options);

    [DllImport(CoreGraphics)]
    static extern byte CGPreflightScreenCaptureAccess();

    [DllImport(CoreGraphics)]
    static extern byte CGRequestScreenCaptureAccess();
}
