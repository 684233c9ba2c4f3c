/*
 * Loads the staff view and opens the role/tag dialog through the view model when the role text box
 * is clicked.
 */
using System.Windows.Controls;

namespace FineShift.UI.Views
{
    /// <summary>
    /// StaffView.xaml の相互作用ロジック
    /// </summary>
    public partial class StaffView : UserControl
    {
        public StaffView()
        {
            InitializeComponent();
        }

        private void RoleTagTextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.DataContext is ViewModels.StaffViewModel vm)
            {
                vm.OpenRoleTagDialogCommand.Execute(null);
                // Marks the preview mouse-down handled so the text box does not go on to handle
                // the click itself.
                e.Handled = true;
            }
        }
    }
}
