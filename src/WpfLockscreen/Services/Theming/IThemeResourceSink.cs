namespace WpfLockscreen.Services.Theming;

using WpfLockscreen.Models;

/// <summary>
/// Consumer of a resolved mode palette; null stands for the built-in one.
/// </summary>
public interface IThemeResourceSink
{
    System.Threading.Tasks.Task ApplyAsync(ModePaletteDto? palette);
}
