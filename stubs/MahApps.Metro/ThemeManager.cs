// Stand-in for ControlzEx.Theming (not served here): registers themes and applies a theme's accent
// colour and brush to the application's resources.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class Theme
    {
        public string Name { get; private set; }
        public Color PrimaryAccentColor { get; private set; }
        public Brush ShowcaseBrush { get; private set; }
        public bool IsHighContrast { get; private set; }

        /// <summary>
        /// The display name, colour schemes and runtime flag are discarded here.
        /// </summary>
        public Theme(string pName, string pDisplayName, string pBaseColorScheme, string pColorScheme, Color pPrimaryAccentColor, Brush pShowcaseBrush, bool pIsRuntimeGenerated, bool pIsHighContrast)
        {
            Name = pName;
            PrimaryAccentColor = pPrimaryAccentColor;
            ShowcaseBrush = pShowcaseBrush;
            IsHighContrast = pIsHighContrast;
        }
    }

    public class ThemeManager
    {
        public static readonly string C_ACCENT_COLOR_KEY = "MahApps.Colors.Accent";
        public static readonly string C_ACCENT_BRUSH_KEY = "MahApps.Brushes.Accent";

        private static readonly ThemeManager _current = new ThemeManager();

        private readonly Dictionary<string, Theme> mThemes = new Dictionary<string, Theme>();

        public static ThemeManager Current
        {
            get { return _current; }
        }

        public Theme AddTheme(Theme pTheme)
        {
            mThemes[pTheme.Name] = pTheme;
            return pTheme;
        }

        public Theme ChangeTheme(Application pApplication, string pThemeName, bool pHighContrast)
        {
            Theme lTheme;
            if (!mThemes.TryGetValue(pThemeName, out lTheme) || lTheme.IsHighContrast != pHighContrast)
                return null;

            // Only these two resources change here; ControlzEx merges the theme's whole resource
            // dictionary into the application.
            pApplication.Resources[C_ACCENT_COLOR_KEY] = lTheme.PrimaryAccentColor;
            pApplication.Resources[C_ACCENT_BRUSH_KEY] = lTheme.ShowcaseBrush;
            return lTheme;
        }
    }
}
