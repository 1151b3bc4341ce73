// Stand-in for MahApps.Metro's HamburgerMenu (not served here): a pane listing the items and the
// option items, raising ItemInvoked when one is picked, beside the Content, which is shown through
// the implicit DataTemplates of the menu's Resources.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public enum SplitViewDisplayMode
    {
        /// <summary>
        /// Only CompactInline is defined here; the library's enum also has Overlay, Inline and
        /// CompactOverlay.
        /// </summary>
        CompactInline
    }

    public class HamburgerMenuItem : DependencyObject
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(HamburgerMenuItem));
        public static readonly DependencyProperty TagProperty =
            DependencyProperty.Register("Tag", typeof(object), typeof(HamburgerMenuItem));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }
    }

    public class HamburgerMenuGlyphItem : HamburgerMenuItem
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register("Glyph", typeof(string), typeof(HamburgerMenuGlyphItem));

        public string Glyph
        {
            get { return (string)GetValue(GlyphProperty); }
            set { SetValue(GlyphProperty, value); }
        }
    }

    public class HamburgerMenuIconItem : HamburgerMenuItem
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(object), typeof(HamburgerMenuIconItem));

        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }

    public class HamburgerMenuItemCollection : ObservableCollection<HamburgerMenuItem>
    {
    }

    public class HamburgerMenuItemInvokedEventArgs : EventArgs
    {
        public object InvokedItem { get; set; }
        public bool IsItemOptions { get; set; }
    }

    public class HamburgerMenu : Control
    {
        /// <summary>
        /// Fixed widths here, where the library exposes them as the OpenPaneLength and
        /// CompactPaneLength properties.
        /// </summary>
        private const double C_OPEN_PANE_WIDTH = 240;
        private const double C_COMPACT_PANE_WIDTH = 48;

        public static readonly DependencyProperty ItemsSourceProperty = Register("ItemsSource", typeof(IEnumerable));
        public static readonly DependencyProperty OptionsItemsSourceProperty = Register("OptionsItemsSource", typeof(IEnumerable));
        public static readonly DependencyProperty ItemTemplateProperty = Register("ItemTemplate", typeof(DataTemplate));
        public static readonly DependencyProperty OptionsItemTemplateProperty = Register("OptionsItemTemplate", typeof(DataTemplate));
        public static readonly DependencyProperty HamburgerMenuHeaderTemplateProperty = Register("HamburgerMenuHeaderTemplate", typeof(DataTemplate));
        public static readonly DependencyProperty ContentProperty = Register("Content", typeof(object));
        /// <summary>
        /// Stored but never read in this stub, so the layout is the same in every mode; in the
        /// library the mode decides how the pane sits beside the content.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty = Register("DisplayMode", typeof(SplitViewDisplayMode));
        public static readonly DependencyProperty IsPaneOpenProperty =
            DependencyProperty.Register("IsPaneOpen", typeof(bool), typeof(HamburgerMenu),
                new PropertyMetadata(false, (pMenu, pArgs) => ((HamburgerMenu)pMenu).mPane.Width = (bool)pArgs.NewValue ? C_OPEN_PANE_WIDTH : C_COMPACT_PANE_WIDTH));

        public event EventHandler<HamburgerMenuItemInvokedEventArgs> ItemInvoked;

        private readonly Grid mRoot;
        private readonly DockPanel mPane;
        private readonly ListBox mItems;
        private readonly ListBox mOptions;

        private static DependencyProperty Register(string pName, Type pType)
        {
            return DependencyProperty.Register(pName, pType, typeof(HamburgerMenu));
        }

        /// <summary>
        /// The pane, toggle and content are built in code here, where the library builds the menu
        /// from its control template.
        /// </summary>
        public HamburgerMenu()
        {
            mItems = CreateList("ItemsSource", "ItemTemplate", false);
            mOptions = CreateList("OptionsItemsSource", "OptionsItemTemplate", true);

            ToggleButton lToggle = new ToggleButton { Content = "\u2630", Width = C_COMPACT_PANE_WIDTH, Height = C_COMPACT_PANE_WIDTH };
            lToggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsPaneOpen") { Source = this, Mode = BindingMode.TwoWay });
            ContentControl lHeader = new ContentControl();
            lHeader.SetBinding(ContentControl.ContentTemplateProperty, new Binding("HamburgerMenuHeaderTemplate") { Source = this });
            DockPanel lHeaderPanel = new DockPanel { Children = { lToggle, lHeader } };

            mPane = new DockPanel { Width = C_COMPACT_PANE_WIDTH, LastChildFill = true };
            DockPanel.SetDock(lHeaderPanel, Dock.Top);
            DockPanel.SetDock(mOptions, Dock.Bottom);
            mPane.Children.Add(lHeaderPanel);
            mPane.Children.Add(mOptions);
            mPane.Children.Add(mItems);

            ContentPresenter lContent = new ContentPresenter();
            lContent.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { Source = this });
            Grid.SetColumn(lContent, 1);

            mRoot = new Grid();
            mRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mRoot.ColumnDefinitions.Add(new ColumnDefinition());
            mRoot.Children.Add(mPane);
            mRoot.Children.Add(lContent);

            AddLogicalChild(mRoot);
            AddVisualChild(mRoot);
        }

        private ListBox CreateList(string pSourceName, string pTemplateName, bool pIsOptions)
        {
            ListBox lList = new ListBox();
            lList.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(pSourceName) { Source = this });
            lList.SetBinding(ItemsControl.ItemTemplateProperty, new Binding(pTemplateName) { Source = this });
            ScrollViewer.SetHorizontalScrollBarVisibility(lList, ScrollBarVisibility.Disabled);
            lList.SelectionChanged += (pSender, pArgs) =>
            {
                object lItem = lList.SelectedItem;
                if (lItem == null)
                    return;

                // Options are invoked each time they are picked: the list keeps no selection
                if (pIsOptions)
                    lList.SelectedItem = null;

                ItemInvoked?.Invoke(this, new HamburgerMenuItemInvokedEventArgs { InvokedItem = lItem, IsItemOptions = pIsOptions });
            };
            return lList;
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public IEnumerable OptionsItemsSource
        {
            get { return (IEnumerable)GetValue(OptionsItemsSourceProperty); }
            set { SetValue(OptionsItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DataTemplate OptionsItemTemplate
        {
            get { return (DataTemplate)GetValue(OptionsItemTemplateProperty); }
            set { SetValue(OptionsItemTemplateProperty, value); }
        }

        public DataTemplate HamburgerMenuHeaderTemplate
        {
            get { return (DataTemplate)GetValue(HamburgerMenuHeaderTemplateProperty); }
            set { SetValue(HamburgerMenuHeaderTemplateProperty, value); }
        }

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public SplitViewDisplayMode DisplayMode
        {
            get { return (SplitViewDisplayMode)GetValue(DisplayModeProperty); }
            set { SetValue(DisplayModeProperty, value); }
        }

        public bool IsPaneOpen
        {
            get { return (bool)GetValue(IsPaneOpenProperty); }
            set { SetValue(IsPaneOpenProperty, value); }
        }

        /// <summary>
        /// Read-only and limited to the main list here; the library's SelectedItem can also be set.
        /// </summary>
        public object SelectedItem
        {
            get { return mItems.SelectedItem; }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int pIndex)
        {
            return mRoot;
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { mRoot }.GetEnumerator(); }
        }

        protected override Size MeasureOverride(Size pConstraint)
        {
            mRoot.Measure(pConstraint);
            return mRoot.DesiredSize;
        }

        protected override Size ArrangeOverride(Size pArrangeBounds)
        {
            mRoot.Arrange(new Rect(pArrangeBounds));
            return pArrangeBounds;
        }
    }
}
