using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using MpcNe.Configuration;

namespace MpcNe.Theming;

public static class ThemeMapper
{
    public static ThemeMode ToThemeMode(ThemeKind kind)
    {
        return kind switch
        {
            ThemeKind.System => ThemeMode.System,
            ThemeKind.Light => ThemeMode.Light,
            ThemeKind.Dark => ThemeMode.Dark,
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }
}

public static class TitleBarTextColor
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaTextColor = 36;

    private const uint ActiveTextColor = 0x00FFFFFF;
    private const uint InactiveTextColor = 0x00CCCCCC; // 80% brightness
    private const uint SystemDefaultColor = 0xFFFFFFFF; // Reset to system default

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref uint value, int size);

    public static void RegisterForAllWindows()
    {
        System.Windows.EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
    }

    public static void RefreshAll()
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        if (app is null)
        {
            return;
        }

        // Queue the refresh so it runs after WPF finishes applying the new ThemeMode in the current dispatcher
        // cycle. Windows created after this returns get the right color through the Loaded handler instead.
        app.Dispatcher.BeginInvoke(new Action(ApplyToOpenWindows), DispatcherPriority.Loaded);
    }

    private static void ApplyToOpenWindows()
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        if (app is null)
        {
            return;
        }
        foreach (object item in app.Windows)
        {
            if (item is Window window)
            {
                Apply(window);
            }
        }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }
        window.Activated -= OnWindowActivationChanged;
        window.Activated += OnWindowActivationChanged;
        window.Deactivated -= OnWindowActivationChanged;
        window.Deactivated += OnWindowActivationChanged;

        Apply(window);
    }

    private static void OnWindowActivationChanged(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            Apply(window);
        }
    }

    private static void Apply(Window window)
    {
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Dark Mode DWM flag is the authoritative signal that Windows has decided this window should render
        // dark. Reaching this point without the flag set means the system is light, so the caption text
        // should stay at its system default (black) and match the light title bar.
        int useDarkMode;
        if (DwmGetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, out useDarkMode, sizeof(int)) != 0)
        {
            return;
        }

        uint color = useDarkMode == 0
            ? SystemDefaultColor
            : (window.IsActive ? ActiveTextColor : InactiveTextColor);
        DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref color, sizeof(uint));
    }
}
