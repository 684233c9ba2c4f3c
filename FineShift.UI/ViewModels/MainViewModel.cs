/*
 * Runs navigation for the main window. One command switches CurrentView between seven page view
 * models and sets the title that goes with each page. Each page view model is built on its first
 * visit and cached in its field. Later visits reuse that instance and call LoadData on it. The
 * constructor runs the Dashboard route once, so the window opens on that page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FineShift.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Returns the cached dashboard instance and creates it if no navigation has made one yet.
        /// It shares its field with the Dashboard route of NavigateTo, so both paths see the same
        /// object.
        /// </summary>
        public DashboardViewModel Dashboard => _dashboardViewModel ??= new DashboardViewModel();
        /// <summary>
        /// The view model of the page now on screen. Its generated property raises PropertyChanged,
        /// so a bound content host can switch the view.
        /// </summary>
        [ObservableProperty]
        private object _currentView;

        /// <summary>
        /// The constructor replaces this starting value when it navigates to Dashboard and sets the
        /// title with the emoji prefix.
        /// </summary>
        [ObservableProperty]
        private string _currentPageTitle = "勤務表";

        // ===== ViewModel キャッシュ =====
        private DashboardViewModel _dashboardViewModel;
        /// <summary>
        /// These fields stay null until their page is first opened. From then on each holds that
        /// page's view model for the life of this object.
        /// </summary>
        private StaffViewModel _staffViewModel;
        private DepartmentViewModel _departmentViewModel;
        private ShiftTypeViewModel _shiftTypeViewModel;
        private PreDefinedShiftViewModel _preDefinedShiftViewModel;
        private HolidayViewModel _holidayViewModel;
        private RuleViewModel _ruleViewModel;

        public MainViewModel()
        {
            // 起動時にDashboardを表示
            NavigateTo("Dashboard");
        }

        /// <summary>
        /// The generated NavigateToCommand passes its parameter in as page. Keys are matched
        /// exactly and case-sensitively, and with no default case an unknown key leaves the current
        /// view and title unchanged.
        /// </summary>
        [RelayCommand]
        private void NavigateTo(string page)
        {
            switch (page)
            {
                case "Dashboard":
                    // A first visit constructs the view model, and a repeat visit keeps the
                    // instance but reloads it. For example, the constructor creates the dashboard,
                    // so the next Dashboard navigation calls LoadData on that same instance.
                    if (_dashboardViewModel == null)
                        _dashboardViewModel = new DashboardViewModel();
                    else
                        _dashboardViewModel.LoadData();
                    // CurrentView is set after the reload, so the view is handed an instance that
                    // has already been refreshed.
                    CurrentView = _dashboardViewModel;
                    CurrentPageTitle = "🗓️ 勤務表";
                    break;

                case "Staff":
                    if (_staffViewModel == null)
                        _staffViewModel = new StaffViewModel();
                    else
                        _staffViewModel.LoadData();
                    CurrentView = _staffViewModel;
                    CurrentPageTitle = "👤 職員管理";
                    break;

                case "Department":
                    if (_departmentViewModel == null)
                        _departmentViewModel = new DepartmentViewModel();
                    else
                        _departmentViewModel.LoadData();
                    CurrentView = _departmentViewModel;
                    CurrentPageTitle = "🏢 部署管理";
                    break;

                case "ShiftType":
                    if (_shiftTypeViewModel == null)
                        _shiftTypeViewModel = new ShiftTypeViewModel();
                    else
                        _shiftTypeViewModel.LoadData();
                    CurrentView = _shiftTypeViewModel;
                    CurrentPageTitle = "⏰ 勤務種別管理";
                    break;

                case "PreDefinedShift":
                    if (_preDefinedShiftViewModel == null)
                        _preDefinedShiftViewModel = new PreDefinedShiftViewModel();
                    else
                        _preDefinedShiftViewModel.LoadData();
                    CurrentView = _preDefinedShiftViewModel;
                    CurrentPageTitle = "✍️ 希望入力";
                    break;

                case "Holiday":
                    if (_holidayViewModel == null)
                        _holidayViewModel = new HolidayViewModel();
                    else
                        _holidayViewModel.LoadData();
                    CurrentView = _holidayViewModel;
                    CurrentPageTitle = "🎌 休日管理";
                    break;

                case "Rule":
                    if (_ruleViewModel == null)
                        _ruleViewModel = new RuleViewModel();
                    else
                        _ruleViewModel.LoadData();
                    CurrentView = _ruleViewModel;
                    CurrentPageTitle = "⚙️ ルール設定";
                    break;
            }
        }
    }
}
