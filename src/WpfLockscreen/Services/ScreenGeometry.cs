using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace WpfLockscreen.Services;

/// <summary>
/// Monitor geometry for windows that must cover a whole screen, and a description of the
/// screens for diagnostics.
/// </summary>
public static class ScreenGeometry
{
    /// <summary>The screen a window is on; null when there is no window or it has no handle yet.</summary>
    public static Screen? ScreenFromWindow(Window? window)
    {
        if (window == null)
        {
            return null;
        }

        var handle = new WindowInteropHelper(window).Handle;
        return handle == IntPtr.Zero ? null : Screen.FromHandle(handle);
    }

    /// <summary>
    /// Moves a window over the bounds of a screen (device pixels converted to the window's DIPs).
    /// Callers maximise it afterwards, which then happens on that screen.
    /// </summary>
    public static void PlaceOnScreen(Window window, Screen screen)
    {
        var bounds = screen.Bounds;
        var dpi = VisualTreeHelper.GetDpi(window);

        window.WindowState = WindowState.Normal;
        window.Left = bounds.Left / dpi.DpiScaleX;
        window.Top = bounds.Top / dpi.DpiScaleY;
        window.Width = bounds.Width / dpi.DpiScaleX;
        window.Height = bounds.Height / dpi.DpiScaleY;
    }

    /// <summary>
    /// A serialisable description of every screen, for diagnostics; an enumeration failure is
    /// described instead of thrown.
    /// </summary>
    public static object DescribeScreens(string context)
    {
        try
        {
            return new
            {
                Context = context,
                Screens = Screen.AllScreens.Select(s => new
                {
                    s.DeviceName,
                    s.Primary,
                    Bounds = s.Bounds.ToString(),
                    WorkingArea = s.WorkingArea.ToString(),
                    s.BitsPerPixel
                }).ToArray()
            };
        }
        catch (Exception ex)
        {
            return new { Context = context, Error = ex.Message };
        }
    }
}
