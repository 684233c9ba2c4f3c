using System.Windows.Controls;

namespace FineShift.UI.Views
{
    public partial class HolidayView : UserControl
    {
        /// <summary>
        /// The list and edit form are bound in XAML to HolidayViewModel.
        /// </summary>
        public HolidayView()
        {
            InitializeComponent();
        }
    }
}
