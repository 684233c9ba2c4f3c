/*
 * Scrolls the rule tab-header strip sideways in steps of 120 units. Each step uses the
 * ScrollViewer named TabHeaderScrollViewer inside the TabControl's template and clamps the offset
 * to the scrollable range.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FineShift.UI.Views
{
    /// <summary>
    /// ルール設定画面
    /// </summary>
    public partial class RuleView : UserControl
    {
        public RuleView()
        {
            InitializeComponent();
        }

        private void ScrollLeftButton_Click(object sender, RoutedEventArgs e)
        {
            // If the template has no element by that name, the click does nothing.
            if (RuleTabControl.Template.FindName("TabHeaderScrollViewer", RuleTabControl) is ScrollViewer sv)
            {
                // An offset of 50 becomes max(0, -70) = 0.
                double newOffset = Math.Max(0, sv.HorizontalOffset - 120);
                sv.ScrollToHorizontalOffset(newOffset);
            }
        }

        private void ScrollRightButton_Click(object sender, RoutedEventArgs e)
        {
            if (RuleTabControl.Template.FindName("TabHeaderScrollViewer", RuleTabControl) is ScrollViewer sv)
            {
                // The offset never passes ScrollableWidth, the right-hand end.
                double newOffset = Math.Min(sv.ScrollableWidth, sv.HorizontalOffset + 120);
                sv.ScrollToHorizontalOffset(newOffset);
            }
        }
    }
}
