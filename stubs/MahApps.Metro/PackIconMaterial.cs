// Stand-in for MahApps.Metro.IconPacks (not served here): the two icons this project uses,
// drawn as a text symbol.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        Domain,
        HelpCircle
    }

    public class PackIconMaterial : TextBlock
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register("Kind", typeof(PackIconMaterialKind), typeof(PackIconMaterial),
                new PropertyMetadata(PackIconMaterialKind.Domain, (pIcon, pArgs) => ((PackIconMaterial)pIcon).UpdateSymbol()));

        public PackIconMaterial()
        {
            FontSize = 20;
            UpdateSymbol();
        }

        public PackIconMaterialKind Kind
        {
            get { return (PackIconMaterialKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        private void UpdateSymbol()
        {
            Text = Kind == PackIconMaterialKind.HelpCircle ? "\u24D8" : "\u25A6";
        }
    }
}
