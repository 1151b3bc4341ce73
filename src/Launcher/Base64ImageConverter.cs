/*
 * Turns an image data URI from a binding into a WPF image source. SVG payloads are rendered
 * through the Svg library, and other formats are decoded with BitmapImage. Any failure yields
 * null, so the binding shows nothing instead of throwing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Launcher
{
    /// <summary>
    /// Convert base64 encoded image into BitmapImage
    /// </summary>
    public class Base64ImageConverter : IValueConverter
    {
        // Convert BASE-64 data URI to image
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string lBase64Data = value as string;

            if (lBase64Data == null)
                return null;

            try
            {
                // Matches a prefix such as 'data:image/png;base64,'; \W lets the subtype hold '+',
                // so 'svg+xml' matches. Without a prefix the match is empty and the whole string
                // is decoded as base64, where invalid input throws into the catch.
                Regex regex = new Regex("^data:image\\/[a-zA-Z\\W]+;base64,");
                System.Text.RegularExpressions.Match match = regex.Match(lBase64Data);

                BitmapImage bitmapImage = new BitmapImage();

                byte[] reloadedBody = System.Convert.FromBase64String(regex.Replace(lBase64Data, String.Empty));
                MemoryStream stream = new MemoryStream(reloadedBody);

                if (match.Value.Contains("svg+xml"))
                {
                    // Load SVG document
                    Svg.SvgDocument lDocument = Svg.SvgDocument.Open<Svg.SvgDocument>(stream);

                    // SVGs are rasterised at a fixed 50x50 size whatever the target.
                    Bitmap lBitmap = lDocument.Draw(50, 50);
                    return Utils.Bitmap2BitmapImage(lBitmap);
                }
                else
                {
                    bitmapImage.BeginInit();

                    bitmapImage.StreamSource = stream;
                    bitmapImage.EndInit();
                    // Freezing makes the bitmap read-only and usable from other threads.
                    bitmapImage.Freeze();

                    return bitmapImage;
                }                
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
