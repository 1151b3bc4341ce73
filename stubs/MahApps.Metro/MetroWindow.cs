// Stand-in for MahApps.Metro (not served here): MetroWindow, MetroProgressBar and TextBoxHelper,
// only the members this project uses, built on WPF's own controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        /// <summary>
        /// Stored but not drawn here: the window keeps the system title bar, while the library's
        /// MetroWindow draws its own title bar in this colour.
        /// </summary>
        public static readonly DependencyProperty TitleForegroundProperty =
            DependencyProperty.Register("TitleForeground", typeof(Brush), typeof(MetroWindow));

        public Brush TitleForeground
        {
            get { return (Brush)GetValue(TitleForegroundProperty); }
            set { SetValue(TitleForegroundProperty, value); }
        }
    }

    public class MetroProgressBar : ProgressBar
    {
        public MetroProgressBar()
        {
            // Accent colour of the current theme (ControlzEx.Theming.ThemeManager.ChangeTheme)
            SetResourceReference(ForegroundProperty, ControlzEx.Theming.ThemeManager.C_ACCENT_BRUSH_KEY);
        }
    }

    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextBoxHelper),
                new PropertyMetadata(string.Empty, OnWatermarkChanged));

        public static void SetWatermark(DependencyObject pElement, string pValue)
        {
            pElement.SetValue(WatermarkProperty, pValue);
        }

        public static string GetWatermark(DependencyObject pElement)
        {
            return (string)pElement.GetValue(WatermarkProperty);
        }

        // Shows the watermark as the background of an empty text or password box
        private static void OnWatermarkChanged(DependencyObject pElement, DependencyPropertyChangedEventArgs pArgs)
        {
            Control lControl = pElement as Control;
            if (lControl == null)
                return;

            VisualBrush lBrush = new VisualBrush(new TextBlock { Text = (string)pArgs.NewValue, Foreground = Brushes.Gray, Margin = new Thickness(3, 1, 0, 0) })
            {
                AlignmentX = AlignmentX.Left,
                Stretch = Stretch.None
            };

            RoutedEventHandler lUpdate = (pSender, pEvent) =>
            {
                bool lEmpty = lControl is PasswordBox ? ((PasswordBox)lControl).Password.Length == 0 : ((TextBox)lControl).Text.Length == 0;
                // Replaces any Background set on the box; the library shows the watermark as a
                // text element in the box's template instead.
                lControl.Background = lEmpty ? (Brush)lBrush : Brushes.White;
            };

            if (lControl is PasswordBox)
                ((PasswordBox)lControl).PasswordChanged += lUpdate;
            else if (lControl is TextBox)
                ((TextBox)lControl).TextChanged += (pSender, pEvent) => lUpdate(pSender, pEvent);
            else
                return;

            lUpdate(lControl, null);
        }
    }
}
