/*
 * Entry point that, on macOS, refuses to run from a path under /Volumes/ and shows a note instead,
 * then enforces one instance per user session with a named mutex. A second instance signals the
 * first one's named event on Windows and exits with 0; the first runs the Avalonia desktop
 * lifetime while holding the mutex.
 */
using System;
using Avalonia;
using Avalonia.Logging;

namespace ObriTix;

static class Program
{
    /// Named event a second launch signals so the first instance brings its
    /// window forward.
    public const string ShowSignalName = @"Local\TELMEREL.Hub.Show";

    [STAThread]
    public static int Main(string[] args)
    {
        // A null process path counts as not being under /Volumes/.
        if (OperatingSystem.IsMacOS() && (Environment.ProcessPath?.StartsWith("/Volumes/", StringComparison.Ordinal) ?? false))
        {
            var message = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja"
                ? "OBRITIX を Applications フォルダにドラッグしてから、そこから開いてください。"
                : "Drag OBRITIX to the Applications folder, then open it from there.";
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo("osascript");
                startInfo.ArgumentList.Add("-e");
                // Doubled braces emit literal braces for the AppleScript button list; WaitForExit
                // below keeps the process alive until the dialog is dismissed.
                startInfo.ArgumentList.Add($"display dialog \"{message}\" buttons {{\"OK\"}} default button 1 with icon note");
                startInfo.UseShellExecute = false;
                using var prompt = System.Diagnostics.Process.Start(startInfo);
                prompt?.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception) { /* no osascript: stay silent */ }
            return 0;
        }

        // Named, current-user. A machine-wide mutex would make two users' Hubs
        // mutually exclusive.
        using var mutex = new System.Threading.Mutex(true, @"Local\TELMEREL.Hub", out var createdNew);
        if (!createdNew)
        {
            // Bring the existing window forward, then stand down.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // Opening fails if the first instance has not yet created the event or has
                    // already exited; either way this launch just returns.
                    using var signal = System.Threading.EventWaitHandle.OpenExisting(ShowSignalName);
                    signal.Set();
                }
                catch (Exception ex) when (ex is System.Threading.WaitHandleCannotBeOpenedException
                    or UnauthorizedAccessException) { /* raced with exit / bad ACL */ }
            }
            return 0;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);
}
