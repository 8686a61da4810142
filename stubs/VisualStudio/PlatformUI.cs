// A plain stand-in of Visual Studio's colour theme (Microsoft.VisualStudio.PlatformUI), for running the
// extension outside Visual Studio: a fixed dark palette, a light one, and a ThemeChanged the host raises.
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.VisualStudio.Shell;

namespace Microsoft.VisualStudio.PlatformUI
{
    public sealed class ThemeChangedEventArgs : EventArgs { }
    public delegate void ThemeChangedEventHandler(ThemeChangedEventArgs e);

    public static class VSColorTheme
    {
        /// <summary>
        /// Keys match by instance in this stub, so only the EnvironmentColors properties find these
        /// colours.
        /// </summary>
        private static readonly Dictionary<ThemeResourceKey, Color> Dark = new Dictionary<ThemeResourceKey, Color>
        {
            [EnvironmentColors.ToolWindowBackgroundColorKey] = Color.FromArgb(0x25, 0x25, 0x26),
            [EnvironmentColors.ToolWindowTextColorKey] = Color.FromArgb(0xF1, 0xF1, 0xF1),
            [EnvironmentColors.ToolWindowBorderColorKey] = Color.FromArgb(0x3F, 0x3F, 0x46),
            [EnvironmentColors.ComboBoxBackgroundColorKey] = Color.FromArgb(0x33, 0x33, 0x37),
            [EnvironmentColors.ComboBoxBorderColorKey] = Color.FromArgb(0x43, 0x43, 0x46),
            [EnvironmentColors.ComboBoxTextColorKey] = Color.FromArgb(0xF1, 0xF1, 0xF1),
            [EnvironmentColors.ScrollBarThumbBackgroundColorKey] = Color.FromArgb(0x68, 0x68, 0x68),
            [EnvironmentColors.ScrollBarThumbMouseOverBackgroundColorKey] = Color.FromArgb(0x9E, 0x9E, 0x9E),
            [EnvironmentColors.CommandBarMouseOverBackgroundBeginColorKey] = Color.FromArgb(0x3E, 0x3E, 0x40),
        };
        private static readonly Dictionary<ThemeResourceKey, Color> Light = new Dictionary<ThemeResourceKey, Color>
        {
            [EnvironmentColors.ToolWindowBackgroundColorKey] = Color.FromArgb(0xF5, 0xF5, 0xF5),
            [EnvironmentColors.ToolWindowTextColorKey] = Color.FromArgb(0x1E, 0x1E, 0x1E),
            [EnvironmentColors.ToolWindowBorderColorKey] = Color.FromArgb(0xCC, 0xCE, 0xDB),
        };
        private static Dictionary<ThemeResourceKey, Color> _palette = Dark;

        public static event ThemeChangedEventHandler ThemeChanged;

        /// <summary>Missing keys read as transparent, as an unknown key does in Visual Studio.</summary>
        public static Color GetThemedColor(ThemeResourceKey themeResourceKey)
            => _palette.TryGetValue(themeResourceKey, out var c) ? c : Color.Transparent;

        /// <summary>What the host does when the person picks another theme: switch the palette, raise ThemeChanged.</summary>
        public static void ChangeTheme(bool dark)
        {
            _palette = dark ? Dark : Light;
            ThemeChanged?.Invoke(new ThemeChangedEventArgs());
        }
    }

    public static class EnvironmentColors
    {
        private static readonly Guid Category = new Guid("624ED9C3-BDFD-41FA-96C3-7C824EA32E3D");
        private static ThemeResourceKey Key(string name) => new ThemeResourceKey(Category, name, ThemeResourceKeyType.BackgroundColor);

        public static ThemeResourceKey ToolWindowBackgroundColorKey { get; } = Key("ToolWindowBackground");
        public static ThemeResourceKey ToolWindowTextColorKey { get; } = Key("ToolWindowText");
        public static ThemeResourceKey ToolWindowBorderColorKey { get; } = Key("ToolWindowBorder");
        public static ThemeResourceKey ComboBoxBackgroundColorKey { get; } = Key("ComboBoxBackground");
        public static ThemeResourceKey ComboBoxBorderColorKey { get; } = Key("ComboBoxBorder");
        public static ThemeResourceKey ComboBoxTextColorKey { get; } = Key("ComboBoxText");
        public static ThemeResourceKey ScrollBarThumbBackgroundColorKey { get; } = Key("ScrollBarThumbBackground");
        public static ThemeResourceKey ScrollBarThumbMouseOverBackgroundColorKey { get; } = Key("ScrollBarThumbMouseOverBackground");
        public static ThemeResourceKey CommandBarMouseOverBackgroundBeginColorKey { get; } = Key("CommandBarMouseOverBackgroundBegin");
    }
}
