/*
 * Restores its saved size, position and maximized state once loaded, offers to seed sample data
 * when the database has no departments, and saves its bounds when closing. Saved values are
 * applied only when they pass the size and visibility checks; otherwise the window keeps its XAML
 * defaults.
 */
using System.Linq;
using System.Windows;
using FineShift.UI.Views;

namespace FineShift.UI
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 保存されたウィンドウ状態の適用
            var settings = WindowSettings.Load();
            if (settings != null)
            {
                // 安全策: 最小サイズを下回らない
                if (settings.Width >= this.MinWidth) this.Width = settings.Width;
                if (settings.Height >= this.MinHeight) this.Height = settings.Height;

                // マルチモニター再配置時の安全性チェック
                if (!double.IsNaN(settings.Top) && !double.IsNaN(settings.Left))
                {
                    // The saved rectangle must lie wholly inside the bounding box of all monitors;
                    // e.g. with a virtual screen from 0 that is 1920 wide, Left 1000 plus Width
                    // 1440 ends at 2440, so the position is ignored and the startup location
                    // stays.
                    bool isVisibleOnAnyMonitor =
                        settings.Left >= SystemParameters.VirtualScreenLeft &&
                        settings.Left + settings.Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                        settings.Top >= SystemParameters.VirtualScreenTop &&
                        settings.Top + settings.Height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

                    if (isVisibleOnAnyMonitor)
                    {
                        this.WindowStartupLocation = WindowStartupLocation.Manual;
                        this.Top = settings.Top;
                        this.Left = settings.Left;
                    }
                }

                // Maximizing comes after the size and position are set, so those become the bounds
                // the window returns to when restored.
                if (settings.IsMaximized)
                {
                    this.WindowState = WindowState.Maximized;
                }
            }

            // 起動時にデータがなければ初期導入促進ダイアログを表示
            CheckAndPromptSampleData();
        }

        /// <summary>
        /// The prompt appears only when no department exists. Any failure here, including a seeding
        /// error, is shown in an error dialog and leaves the window open.
        /// </summary>
        private void CheckAndPromptSampleData()
        {
            try
            {
                // An empty department table is the only trigger, so the prompt comes back on every
                // start until a department exists.
                if (!App.DbContext.Departments.Any())
                {
                    var result = ModernDialog.ShowConfirm(
                        "FineShift - お試しデータの作成案内",
                        "FineShift へようこそ！\n\nすぐにシフト自動生成をお試しいただける「お試しサンプル部署・職員データ」を作成しますか？\n\n【作成されるサンプルデータ】\n" +
                        "① サンプル病棟（夜勤あり・24時間体制・職員20名）\n" +
                        "   ・夜勤 / 明け / 早出 / 遅出 / 日勤 / 公休 の本格病棟シフト\n" +
                        "   ・夜勤回数設定 / 連続抑制 / ペア必須・NG組合せ / 土曜夜勤 などの実践ルール付き\n" +
                        "② サンプル部署（日勤のみ・職員10名）\n" +
                        "   ・日祝全員休み / 土曜出勤デマンド / 日勤平準化ルール付き\n\n" +
                        "※ [作成する] を選ぶとサンプルデータが全自動で作成されます。\n" +
                        "※ [スキップ] を選ぶと空の状態でスタートします。",
                        "作成する",
                        "スキップ",
                        isDanger: false,
                        owner: this);

                    if (result)
                    {
                        // The new department id is seeded and persisted before the shutdown, so
                        // the next start opens with that department selected through AppState.
                        int deptId = SampleDataSeeder.SeedSampleDepartment(App.DbContext);
                        AppState.Instance.SelectedDepartmentId = deptId;

                        ModernDialog.ShowSuccess(
                            "お試しデータの作成完了",
                            "お試し用のサンプルデータを作成しました！\n\nデータを正常に反映させるため、アプリを終了します。\nもう一度アプリを起動してお試しください。",
                            "閉じる",
                            owner: this);

                        // The app closes after seeding, as the success message tells the user,
                        // rather than reloading data in the running window.
                        System.Windows.Application.Current.Shutdown();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ModernDialog.ShowError("エラー", $"お試しデータの確認・作成に失敗しました:\n{ex.Message}", owner: this);
            }
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Writes size, position, maximized state and the current department selection on every
            // close.
            WindowSettings.Save(this);
        }
    }
}
