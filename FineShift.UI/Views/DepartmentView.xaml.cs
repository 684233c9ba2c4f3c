using System.Windows.Controls;

namespace FineShift.UI.Views
{
    public partial class DepartmentView : UserControl
    {
        /// <summary>
        /// The list and edit form are bound in XAML to DepartmentViewModel.
        /// </summary>
        public DepartmentView()
        {
            InitializeComponent();
        }
    }
}
