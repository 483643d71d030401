/*
 * Keeps the user's choice among fixed colour presets. Index is always clamped into the Themes
 * range and stored in theme.json as a bare JSON integer. Applying a preset overwrites four brand
 * keys in Application.Current.Resources. Save records a choice without repainting and Apply
 * repaints without saving, so a theme picker calls both; calling Load then Apply() restores the
 * saved theme.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace DeltaSquad.Theme;

public static class ThemeManager
{
    public record Preset(string Name, Color Primary, Color Dark, Color Soft);

    /// <summary>
    /// The position in this array is what gets persisted, so reordering presets changes what
    /// existing saved indexes select.
    /// </summary>
    public static readonly Preset[] Themes =
    {
        new("活力橙", Color.FromRgb(0xFF, 0x7A, 0x1A), Color.FromRgb(0xE5, 0x6A, 0x0A), Color.FromRgb(0xFF, 0xF3, 0xE8)),
        new("科技蓝", Color.FromRgb(0x4A, 0x90, 0xD9), Color.FromRgb(0x35, 0x7A, 0xBD), Color.FromRgb(0xE8, 0xF1, 0xFB)),
        new("自然绿", Color.FromRgb(0x34, 0xB3, 0x68), Color.FromRgb(0x2A, 0x9A, 0x58), Color.FromRgb(0xE8, 0xF8, 0xEF)),
        new("梦幻紫", Color.FromRgb(0x8B, 0x5C, 0xF6), Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0xF3, 0xEE, 0xFF)),
        new("热情红", Color.FromRgb(0xF2, 0x5D, 0x79), Color.FromRgb(0xE0, 0x45, 0x6A), Color.FromRgb(0xFE, 0xEB, 0xEE)),
        new("清新青", Color.FromRgb(0x06, 0xB6, 0xD4), Color.FromRgb(0x08, 0x91, 0xB2), Color.FromRgb(0xE6, 0xFB, 0xFF)),
    };

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeltaSquad", "theme.json");

    public static int Index { get; private set; } = 0; // 默认「活力橙」

    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // The file holds a number such as 3; 9 clamps to 5 and a negative value to 0. If
                // reading fails, the previous Index is kept.
                int idx = JsonSerializer.Deserialize<int>(File.ReadAllText(FilePath));
                Index = Math.Clamp(idx, 0, Themes.Length - 1);
            }
        }
        catch { /* 忽略 */ }
    }

    // 记录选择并写入 theme.json，不应用到界面。
    public static void Save(int index)
    {
        Index = Math.Clamp(index, 0, Themes.Length - 1);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Index));
        }
        catch { /* 忽略 */ }
    }

    // 把指定预设写入 Application.Resources 的品牌色键。
    public static void Apply(int index)
    {
        Index = Math.Clamp(index, 0, Themes.Length - 1);
        var preset = Themes[Index];
        var res = Application.Current.Resources;
        // BrandColor holds a Color and the other keys hold new brushes each time. Replacing these
        // entries updates elements bound with DynamicResource, but not those bound with
        // StaticResource.
        res["BrandColor"] = preset.Primary;
        res["BrandBrush"] = new SolidColorBrush(preset.Primary);
        res["BrandDarkBrush"] = new SolidColorBrush(preset.Dark);
        res["BrandSoftBrush"] = new SolidColorBrush(preset.Soft);
    }

    public static void Apply() => Apply(Index);
}
