/*
 * Loads the view's XAML; the code-behind holds no other logic.
 */
using System.Windows.Controls;

namespace FineShift.UI.Views
{
    /// <summary>
    /// ShiftTypeView.xaml の相互作用ロジック
    /// </summary>
    public partial class ShiftTypeView : UserControl
    {
        public ShiftTypeView()
        {
            InitializeComponent();
        }
    }
}
