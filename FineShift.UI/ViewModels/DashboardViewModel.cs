using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using FineShift.Application.Services;
using FineShift.Core.Entities;
using FineShift.Infrastructure.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FineShift.UI.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        // 進捗計算用タイマー
        private System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();
        private System.Windows.Threading.DispatcherTimer? _elapsedTimer;
        /// <summary>
        /// Set by the cancel button on the UI thread and read by the solver on its worker thread.
        /// </summary>
        private volatile bool _isGenerationCancelled;

        // 直近のルールチェック結果（違反詳細ダイアログと不足日の表示用）
        private List<RuleViolationAlert> _currentAlerts = new List<RuleViolationAlert>();
        private HashSet<DateTime> _demandShortfallDates = new HashSet<DateTime>();
        /// <summary>
        /// Set once in finally. It keeps fractions of a second.
        /// </summary>
        [ObservableProperty]
        private double _completionElapsedSeconds; // 作成完了した際の正確な時間（秒）

        [ObservableProperty]
        private bool _isCalendarLocked = true;
        [ObservableProperty]
        private string _calendarLockMessage = "Select month and generate.";

        [ObservableProperty] private long _currentBranches;

        [ObservableProperty] private string _progressMessage;
        [ObservableProperty] private string _selectedSolveMode;
        [ObservableProperty] private int _elapsedSeconds;
        [ObservableProperty] private string _elapsedDisplay;
        [ObservableProperty] private string _timeLimitDisplay;

        [ObservableProperty] private string _modalStatusMessage;
        [ObservableProperty] private double _progressPercentage;
        [ObservableProperty] private bool _isIndeterminateProgress = true;

        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private long _penaltyScore;
        [ObservableProperty] private bool _isAdopted;
        [ObservableProperty] private bool _isGenerating;
        [ObservableProperty] private bool _isGenerationFinished;
        [ObservableProperty] private bool _isGenerationModalOpen;
        [ObservableProperty] private string _completionTitle = string.Empty;
        [ObservableProperty] private string _completionSummary = string.Empty;

        public ObservableCollection<Department> AvailableDepartments { get; } = new();

        /// <summary>
        /// Three years: last year, this year and next year.
        /// </summary>
        public List<int> YearList { get; } = Enumerable.Range(DateTime.Today.Year - 1, 3).ToList();
        public List<int> MonthList { get; } = Enumerable.Range(1, 12).ToList();

        /// <summary>
        /// 計算モード。GetSolveTimeLimitSeconds が各モードの制限時間を返す。
        /// </summary>
        public List<string> SolveModes { get; } = new() { "高速モード（30秒）", "標準モード（2分）", "精密モード（10分）", "無制限モード（中断まで）" };

        /// <summary>
        /// 100000 s or more means unlimited: the run ends only when the solver proves the best
        /// roster or the user cancels.
        /// </summary>
        private double GetSolveTimeLimitSeconds() => SelectedSolveMode switch
        {
            "高速モード（30秒）" => 30,
            "精密モード（10分）" => 600,
            "無制限モード（中断まで）" => 100000,
            _ => 120
        };

        // 選択中の部署・年月の案（最大5件）
        public ObservableCollection<ShiftHistory> Histories { get; } = new();

        // CalendarGrid の列見出し（"日\n曜日"）と集計列見出し、行データ
        [ObservableProperty] private ObservableCollection<string> _dayHeaders = new();
        [ObservableProperty] private ObservableCollection<string> _summaryHeaders = new();
        [ObservableProperty] private ObservableCollection<ShiftRowItem> _calendarRows = new();

        /// <summary>
        /// 現在の選択月
        /// </summary>
        [ObservableProperty]
        private int _selectedYear;

        [ObservableProperty]
        private int _selectedMonth;

        [ObservableProperty] private double _complianceRate;
        [ObservableProperty] private int _criticalViolationCount;
        [ObservableProperty] private int _warnViolationCount;
        [ObservableProperty] private bool _hasEvaluationResult;

        /// <summary>
        /// Day columns depend on year and month, so both rebuild headers. A department change only
        /// reloads histories.
        /// </summary>
        partial void OnSelectedYearChanged(int value)
        {
            AppState.Instance.SelectedYear = value;
            BuildDayHeaders();
            LoadHistories();
        }

        partial void OnSelectedMonthChanged(int value)
        {
            AppState.Instance.SelectedMonth = value;
            BuildDayHeaders();
            LoadHistories();
        }

        [ObservableProperty]
        private int _selectedDepartmentId;

        partial void OnSelectedDepartmentIdChanged(int value)
        {
            AppState.Instance.SelectedDepartmentId = value;
            LoadHistories();
        }

        [ObservableProperty]
        private ShiftHistory? _selectedHistory;

        partial void OnSelectedHistoryChanged(ShiftHistory? value)
        {
            // Loading a history carries over its stored score and adoption state before the
            // calendar is built.
            if (value != null)
            {
                PenaltyScore = value.PenaltyScore;
                IsAdopted = value.IsAdopted;
                LoadCalendar(value.Id);
                UpdateLockStatus();
            }
            else
            {
                // No selection resets the calendar, the lock banner and every score, so no values
                // from the last history remain.
                CalendarRows.Clear();
                SummaryHeaders.Clear();
                IsCalendarLocked = true;
                CalendarLockMessage = "生成された勤務表がありません。";
                HasEvaluationResult = false;
                _currentAlerts = new List<RuleViolationAlert>();
                PenaltyScore = 0;
                IsAdopted = false;
                ComplianceRate = 0;
                CriticalViolationCount = 0;
                WarnViolationCount = 0;
                OnPropertyChanged(nameof(CalendarRows));
            }
        }

        public DashboardViewModel()
        {
            SelectedSolveMode = SolveModes[1];
            LoadData();
        }

        /// <summary>
        /// Re-reads the departments, the selection from AppState and the drafts. MainViewModel
        /// calls this when the page is shown again.
        /// </summary>
        public void LoadData()
        {
            AvailableDepartments.Clear();
            foreach (var d in App.DbContext.Departments.OrderBy(d => d.SortOrder).ThenBy(d => d.Id).ToList()) AvailableDepartments.Add(d);

            // Assigns the backing fields directly so the change handlers do not each reload the
            // drafts; the department from AppState is kept only if it still exists.
            _selectedYear = AppState.Instance.SelectedYear;
            _selectedMonth = AppState.Instance.SelectedMonth;
            _selectedDepartmentId = AppState.Instance.ResolveDepartmentId(AvailableDepartments) ?? _selectedDepartmentId;
            OnPropertyChanged(nameof(SelectedYear));
            OnPropertyChanged(nameof(SelectedMonth));
            OnPropertyChanged(nameof(SelectedDepartmentId));

            BuildDayHeaders();
            LoadHistories();
        }

        /// <summary>
        /// One "day\nweekday" header per day of the selected month, e.g. "5\n月", which the view
        /// splits into the two header lines.
        /// </summary>
        private void BuildDayHeaders()
        {
            var headers = new List<string>();
            for (int i = 1; i <= DateTime.DaysInMonth(SelectedYear, SelectedMonth); i++)
            {
                var d = new DateTime(SelectedYear, SelectedMonth, i);
                headers.Add($"{i}\n{d:ddd}");
            }
            DayHeaders = new ObservableCollection<string>(headers);
        }

        /// <summary>
        /// Reads the drafts of the chosen department and month and selects the given id, else the
        /// draft selected before, else the adopted one, else the first.
        /// </summary>
        private void LoadHistories(int? selectHistoryId = null)
        {
            var keepId = selectHistoryId ?? SelectedHistory?.Id;
            var histories = App.DbContext.ShiftHistories
                .Where(h => h.DepartmentId == SelectedDepartmentId && h.Year == SelectedYear && h.Month == SelectedMonth)
                .OrderBy(h => h.Label)
                .ToList();

            // Clearing first makes a re-selected draft load its calendar again.
            SelectedHistory = null;
            Histories.Clear();
            foreach (var h in histories) Histories.Add(h);
            SelectedHistory = histories.FirstOrDefault(h => h.Id == keepId) ?? histories.FirstOrDefault(h => h.IsAdopted) ?? histories.FirstOrDefault();
        }

        /// <summary>
        /// Builds the grid for one draft: a row per staff of the department in SortOrder with the
        /// stored shifts, request marks and summary counts, then one 【集計】 row per summary
        /// setting with its per-day counts, and runs the rule check for the figures and shortfall
        /// days.
        /// </summary>
        private void LoadCalendar(int historyId)
        {
            var startDate = new DateTime(SelectedYear, SelectedMonth, 1);
            int daysInMonth = DateTime.DaysInMonth(SelectedYear, SelectedMonth);
            var endDate = startDate.AddMonths(1);

            var staffList = App.DbContext.Staffs.AsNoTracking().Where(s => s.DepartmentId == SelectedDepartmentId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            var staffIds = staffList.Select(s => s.Id).ToList();
            var shiftTypes = App.DbContext.ShiftTypes.AsNoTracking().ToDictionary(st => st.Id);
            var results = App.DbContext.ShiftResults.AsNoTracking().Where(r => r.HistoryId == historyId).ToList();
            var preDefines = App.DbContext.PreDefinedShifts.AsNoTracking()
                .Where(p => p.Date >= startDate && p.Date < endDate && staffIds.Contains(p.StaffId)).ToList();
            var summarySettings = App.DbContext.ShiftSummarySettings.AsNoTracking()
                .Where(s => s.DepartmentId == SelectedDepartmentId)
                .OrderBy(s => s.SortOrder).ThenBy(s => s.Id)
                .ToList();
            var summaryTargets = summarySettings.Select(ParseSummaryTargetIds).ToList();

            var rows = new List<ShiftRowItem>();
            foreach (var staff in staffList)
            {
                var row = new ShiftRowItem { StaffId = staff.Id, StaffName = staff.Name ?? string.Empty, StaffRoles = staff.Roles ?? string.Empty };
                for (int day = 1; day <= daysInMonth; day++)
                {
                    var cell = new DayCellItem { Date = startDate.AddDays(day - 1) };

                    // Shown as ToggleShiftTypeAsync shows a changed cell: abbreviation, else name,
                    // and the default colours when the type no longer exists.
                    var result = results.FirstOrDefault(r => r.StaffId == staff.Id && r.Date.Date == cell.Date);
                    if (result != null)
                    {
                        shiftTypes.TryGetValue(result.ShiftTypeId, out var type);
                        cell.ShiftTypeId = result.ShiftTypeId;
                        cell.Abbreviation = type != null ? (!string.IsNullOrEmpty(type.Abbreviation) ? type.Abbreviation : (type.Name ?? "")) : "";
                        cell.ColorCode = type?.ColorCode ?? "#FF607D8B";
                        cell.TextColorCode = type?.TextColorCode ?? "#FFFFFFFF";
                    }

                    // 希望（◎ 絶対 / 〇 できれば）の充足状態とバッジ
                    var hope = preDefines.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == cell.Date);
                    if (hope != null && hope.ShiftTypeId > 0)
                    {
                        cell.FulfillmentStatus = cell.ShiftTypeId == hope.ShiftTypeId ? HopeFulfillmentStatus.Fulfilled :
                                                 hope.IsRequired ? HopeFulfillmentStatus.UnfulfilledRequired : HopeFulfillmentStatus.UnfulfilledOptional;
                        cell.HopeText = hope.IsRequired ? "◎" : "〇";
                    }

                    row.Days.Add(cell);
                }
                row.SummaryCounts = summarySettings.Select((s, i) => new SummaryCountItem { Name = s.Name, Count = row.Days.Count(d => summaryTargets[i].Contains(d.ShiftTypeId)) }).ToList();
                rows.Add(row);
            }

            // 集計行: the day cells hold each day's count as text, and the month's total sits in
            // the row's own summary column, which is how ToggleShiftTypeAsync updates them.
            var staffRows = rows.ToList();
            for (int i = 0; i < summarySettings.Count; i++)
            {
                var summaryRow = new ShiftRowItem { StaffName = $"【集計】{summarySettings[i].Name}", IsSummaryRow = true };
                for (int day = 0; day < daysInMonth; day++)
                {
                    summaryRow.Days.Add(new DayCellItem { Date = startDate.AddDays(day), Abbreviation = staffRows.Count(r => summaryTargets[i].Contains(r.Days[day].ShiftTypeId)).ToString() });
                }
                summaryRow.SummaryCounts = summarySettings.Select((s, j) => new SummaryCountItem { Name = s.Name, Count = j == i ? staffRows.Sum(r => r.SummaryCounts[j].Count) : 0 }).ToList();
                rows.Add(summaryRow);
            }

            // The view rebuilds its columns when CalendarRows changes, so the headers are set first.
            SummaryHeaders = new ObservableCollection<string>(summarySettings.Select(s => s.Name));
            CalendarRows = new ObservableCollection<ShiftRowItem>(rows);

            ApplyEvaluation(CheckHistory(App.DbContext, historyId, SelectedDepartmentId, SelectedYear, SelectedMonth));
        }

        /// <summary>
        /// The shift type ids a summary setting counts; malformed or negative ids in the comma list
        /// are dropped, so a bad entry matches no shift type instead of throwing.
        /// </summary>
        private static HashSet<int> ParseSummaryTargetIds(ShiftSummarySetting setting) =>
            setting.TargetShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(idStr => int.TryParse(idStr, out int id) ? id : -1)
                .Where(id => id >= 0).ToHashSet();

        private void UpdateLockStatus()
        {
            IsCalendarLocked = SelectedHistory?.IsLocked ?? true;
            CalendarLockMessage = IsCalendarLocked ? "🔒 ロック中のため、勤務表は変更できません。" : "🔓 セルをクリックすると勤務を変更できます。";
        }

        /// <summary>
        /// The shifts of the 14 days before the month: the recorded PreviousMonthDatas, and for
        /// days without a record, the department's adopted draft of the previous month. A null
        /// context means App.DbContext, a null department the selected one.
        /// </summary>
        private List<PreviousMonthData> LoadPreviousMonthData(DateTime startDate, DateTime prevStartDate, List<int> staffIds, FineShiftDbContext? context, int? departmentId = null)
        {
            context ??= App.DbContext;
            int deptId = departmentId ?? SelectedDepartmentId;

            var prevData = context.PreviousMonthDatas.AsNoTracking()
                .Where(p => staffIds.Contains(p.StaffId) && p.Date >= prevStartDate && p.Date < startDate)
                .ToList();

            var prevMonth = startDate.AddMonths(-1);
            var adopted = context.ShiftHistories.AsNoTracking()
                .FirstOrDefault(h => h.DepartmentId == deptId && h.Year == prevMonth.Year && h.Month == prevMonth.Month && h.IsAdopted);
            if (adopted != null)
            {
                var recorded = prevData.Select(p => (p.StaffId, p.Date.Date)).ToHashSet();
                var adoptedResults = context.ShiftResults.AsNoTracking()
                    .Where(r => r.HistoryId == adopted.Id && staffIds.Contains(r.StaffId) && r.Date >= prevStartDate && r.Date < startDate)
                    .ToList();
                prevData.AddRange(adoptedResults
                    .Where(r => !recorded.Contains((r.StaffId, r.Date.Date)))
                    .Select(r => new PreviousMonthData { StaffId = r.StaffId, Date = r.Date, ShiftTypeId = r.ShiftTypeId }));
            }
            return prevData;
        }

        #region COMMANDS

        [RelayCommand]
        private void CancelGeneration() => _isGenerationCancelled = true;

        [RelayCommand]
        private void CloseGenerationModal() => IsGenerationModalOpen = false;

        [RelayCommand]
        private Task GenerateAsync() => GenerateShiftsAsync();

        /// <summary>
        /// Marks the selected draft adopted and the department's other drafts of that month not
        /// adopted; the adopted draft is what the next month reads as its previous days.
        /// </summary>
        [RelayCommand]
        private void Adopt()
        {
            if (SelectedHistory == null) return;

            int historyId = SelectedHistory.Id;
            foreach (var h in App.DbContext.ShiftHistories
                .Where(h => h.DepartmentId == SelectedDepartmentId && h.Year == SelectedYear && h.Month == SelectedMonth).ToList())
            {
                h.IsAdopted = h.Id == historyId;
            }
            App.DbContext.SaveChanges();
            // Reloading shows the new marks in the draft list and sets IsAdopted.
            LoadHistories();
            StatusMessage = $"✅ 「{SelectedHistory.Label}」を採用しました。";
        }

        [RelayCommand]
        private void ExportCsv()
        {
            // With no calendar loaded there is nothing to export, and no dialog is shown.
            if (CalendarRows.Count == 0) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV File|*.csv",
                FileName = $"ShiftReport_{SelectedYear}_{SelectedMonth:D2}.csv"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Simple CSV Export
                    var lines = new List<string>();

                    // Header Row
                    var headerCols = new List<string>();
                    headerCols.Add("氏名"); // Name
                    headerCols.Add("集計区分"); // Type

                    // Day headers
                    foreach (var h in DayHeaders)
                        headerCols.Add(h.Replace("\n", " "));

                    lines.Add(string.Join(",", headerCols));

                    // Data Rows
                    foreach (var row in CalendarRows)
                    {
                        var cols = new List<string>();
                        // Name + Stats (e.g. "Name (1/0/3)")
                        cols.Add($"{row.StaffName} ({string.Join("/", row.SummaryCounts.Select(c => c.Count))})");
                        cols.Add(row.IsSummaryRow ? row.StaffName : "シフト");

                        foreach (var cell in row.Days)
                        {
                            // A day with no shift is an empty abbreviation, so each row keeps the
                            // header's column count.
                            cols.Add(cell.Abbreviation);
                        }

                        lines.Add(string.Join(",", cols));
                    }

                    // Encoding.UTF8 writes a byte-order mark at the start of the file.
                    System.IO.File.WriteAllLines(dlg.FileName, lines, System.Text.Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Export failed: " + ex.Message);
                }
            }
        }

        [RelayCommand]
        private void ToggleLock()
        {
            if (SelectedHistory != null)
            {
                // Attach makes the context track this instance so the toggled IsLocked is saved.
                App.DbContext.ShiftHistories.Attach(SelectedHistory);
                SelectedHistory.IsLocked = !SelectedHistory.IsLocked;
                App.DbContext.SaveChanges();
                UpdateLockStatus();
            }
        }

        [RelayCommand]
        private void ShowViolationDetails()
        {
            // The dialog lists the alerts of the last rule check with its three figures.
            var window = new Views.ViolationDetailDialog(_currentAlerts, ComplianceRate, CriticalViolationCount, WarnViolationCount);
            window.Owner = System.Windows.Application.Current.MainWindow;

            window.ShowDialog();
        }

        /// <summary>
        /// DashboardView sends { staffId, date, shiftTypeId } for the clicked cell.
        /// </summary>
        [RelayCommand]
        private Task ChangeShift(object? param) => ToggleShiftTypeAsync(param!);

        [RelayCommand]
        private void DeleteHistory(ShiftHistory? history)
        {
            // An explicit parameter takes priority; otherwise the current selection is deleted.
            var historyToDelete = history ?? SelectedHistory;
            if (historyToDelete == null) return;

            if (MessageBox.Show($"Delete history '{historyToDelete.Label}' ?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                App.DbContext.ShiftHistories.Remove(historyToDelete);
                App.DbContext.SaveChanges();
                // Clearing the selection runs OnSelectedHistoryChanged, which empties the calendar
                // and resets the scores.
                if (SelectedHistory == historyToDelete)
                {
                    SelectedHistory = null;
                }
                LoadHistories();
            }
        }

        #endregion
    }
}
