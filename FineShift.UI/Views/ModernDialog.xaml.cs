/*
 * Provides one themed dialog window that static helpers set up either as a two-button confirmation
 * or as a one-button warning, success or error notice. Each helper first re-runs itself on the
 * application dispatcher's thread when called from another thread. It then fills the named XAML
 * elements, chooses which button area is visible, colors the badge and icon, and passes the window
 * to SetOwnerAndShow. That method picks an owner and blocks in ShowDialog until a button handler
 * sets DialogResultValue and closes the window, so ShowConfirm can read the result only after
 * showing returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace FineShift.UI.Views
{
    public partial class ModernDialog : Window
    {
        /// <summary>
        /// Holds the user's choice. It stays false unless OK is clicked, so closing the window any
        /// other way reads as a cancel.
        /// </summary>
        public bool DialogResultValue { get; private set; }

        public ModernDialog()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResultValue = false;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The result is set before Close, so it is already in place when ShowDialog returns
            // inside SetOwnerAndShow.
            DialogResultValue = true;
            Close();
        }


        // ===== 静的ヘルパーメソッド =====

        public static bool ShowConfirm(string title, string message, string okButtonText = "実行する", string cancelButtonText = "キャンセル", bool isDanger = false, Window? owner = null)
        {
            // Ensure UI operations run on the main UI thread
            if (System.Windows.Application.Current != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the recursive call finishes on the UI
                // thread, where CheckAccess passes, and it hands back that call's bool. When
                // Application.Current is null, the check is skipped and the dialog is built on the
                // calling thread.
                return System.Windows.Application.Current.Dispatcher.Invoke(() => 
                    ShowConfirm(title, message, okButtonText, cancelButtonText, isDanger, owner));
            }

            var dlg = new ModernDialog();
            dlg.TitleText.Text = title;
            dlg.MessageText.Text = message;
            
            // Confirm mode shows the two-button grid and hides the single OK button, while the
            // notice helpers do the reverse.
            dlg.ConfirmButtonsGrid.Visibility = Visibility.Visible;
            dlg.SingleOkButton.Visibility = Visibility.Collapsed;

            dlg.OkConfirmButton.Content = okButtonText;
            dlg.CancelButton.Content = cancelButtonText;

            // デザイン反映
            if (isDanger)
            {
                // Danger mode swaps in a trash-can icon and turns the badge, icon and OK button
                // red. Each ConvertFromString call parses a hex color into a new brush.
                dlg.IconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2")); // Soft Pastel Red
                dlg.DialogIcon.Kind = PackIconKind.TrashCanOutline; // 危険操作用アイコン
                dlg.DialogIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")); // Red 600
                dlg.OkConfirmButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                dlg.OkConfirmButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                dlg.OkConfirmButton.Foreground = Brushes.White;
            }
            else
            {
                // Only the badge and icon are restyled here, so the OK button keeps its XAML look.
                dlg.IconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0F2FE")); // Soft Sky Blue
                dlg.DialogIcon.Kind = PackIconKind.InformationVariant;
                dlg.DialogIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")); // Sky 600
                // OkConfirmButton.Background は上書きしない
            }

            SetOwnerAndShow(dlg, owner);
            // This is read only after ShowDialog has returned, so it is the value set by whichever
            // button closed the window, or false.
            return dlg.DialogResultValue;
        }

        public static void ShowWarning(string title, string message, string okButtonText = "閉じる", Window? owner = null)
        {
            if (System.Windows.Application.Current != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => ShowWarning(title, message, okButtonText, owner));
                // Returning right after Invoke keeps the off-thread caller from also building a
                // second dialog on its own thread.
                return;
            }

            // The nested member initializers set properties on the named elements that
            // InitializeComponent has already created in the constructor, which runs before these
            // assignments.
            var dlg = new ModernDialog
            {
                TitleText = { Text = title },
                MessageText = { Text = message },
                ConfirmButtonsGrid = { Visibility = Visibility.Collapsed },
                SingleOkButton = { Visibility = Visibility.Visible, Content = okButtonText },
                IconBadge = { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7")) }, // Amber 100
                DialogIcon = { Kind = PackIconKind.AlertCircleOutline, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706")) } // Amber 600
            };

            SetOwnerAndShow(dlg, owner);
        }

        public static void ShowSuccess(string title, string message, string okButtonText = "閉じる", Window? owner = null)
        {
            if (System.Windows.Application.Current != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => ShowSuccess(title, message, okButtonText, owner));
                return;
            }

            var dlg = new ModernDialog
            {
                TitleText = { Text = title },
                MessageText = { Text = message },
                ConfirmButtonsGrid = { Visibility = Visibility.Collapsed },
                SingleOkButton = { Visibility = Visibility.Visible, Content = okButtonText },
                IconBadge = { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7")) }, // Green 100
                DialogIcon = { Kind = PackIconKind.CheckCircleOutline, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A")) } // Green 600
            };

            SetOwnerAndShow(dlg, owner);
        }

        public static void ShowError(string title, string message, string okButtonText = "閉じる", Window? owner = null)
        {
            if (System.Windows.Application.Current != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => ShowError(title, message, okButtonText, owner));
                return;
            }

            var dlg = new ModernDialog
            {
                TitleText = { Text = title },
                MessageText = { Text = message },
                ConfirmButtonsGrid = { Visibility = Visibility.Collapsed },
                SingleOkButton = { Visibility = Visibility.Visible, Content = okButtonText },
                IconBadge = { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2")) }, // Error Soft
                DialogIcon = { Kind = PackIconKind.AlertOctagonOutline, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")) } // Error
            };

            SetOwnerAndShow(dlg, owner);
        }

        private static void SetOwnerAndShow(ModernDialog dlg, Window? owner)
        {
            Window? parent = owner;

            // owner が null の場合は代替を探す
            if (parent == null)
            {
                // The fallback owner is the first window reporting IsActive, otherwise the
                // MainWindow. Both lookups give null when there is no Application.
                parent = System.Windows.Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow;
            }

            // A candidate becomes the owner only if it is not the dialog itself, is visible and is
            // not minimized. Otherwise the dialog has no owner and centers on the screen.
            if (parent != null && parent != dlg && parent.IsVisible && parent.WindowState != WindowState.Minimized)
            {
                dlg.Owner = parent;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // ShowDialog blocks until one of the button handlers calls Close.
            dlg.ShowDialog();
        }
    }
}
