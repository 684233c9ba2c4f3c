using System.Windows.Controls;

namespace FineShift.UI.Views
{
    public partial class HolidayView : UserControl
    {
        /// <summary>
        /// Placeholder view whose layout holds only an empty Grid.
        /// </summary>
        public HolidayView()
        {
            InitializeComponent();
        }
    }
}
