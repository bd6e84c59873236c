namespace WpfLockscreen.Services.Theming;

using WpfLockscreen.Models;

/// <summary>
/// Consumer of a resolved mode palette.
/// </summary>
public interface IThemeResourceSink
{
    System.Threading.Tasks.Task ApplyAsync(ModePaletteDto palette);
}
