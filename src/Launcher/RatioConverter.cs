/*
 * Multiplies a bound numeric value by a factor given as the converter parameter and returns the
 * product as a string; it can be used directly as a XAML markup extension.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Launcher
{
    [ValueConversion(typeof(String), typeof(String))]
    public class RatioConverter : MarkupExtension, IValueConverter
    {
        private static RatioConverter _instance;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The factor is parsed with the invariant culture, so '0.5' works in any UI language;
            // value 200 with parameter '0.5' gives '100'.
            return (System.Convert.ToDouble(value) * System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture)).ToString("G0", System.Globalization.CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {

            // Every markup use shares one lazily created instance.
            return _instance ?? (_instance = new RatioConverter());
        }
    }
}
