using System.Windows.Controls;

namespace FineShift.UI.Views
{
    public partial class DepartmentView : UserControl
    {
        /// <summary>
        /// Placeholder view whose layout holds only an empty Grid.
        /// </summary>
        public DepartmentView()
        {
            InitializeComponent();
        }
    }
}
