using System;
using System.Linq;
using System.Collections.Generic;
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
        private System.Windows.Threading.DispatcherTimer _timer;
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
                PenaltyScore = 0;
                ComplianceRate = 0;
                CriticalViolationCount = 0;
                WarnViolationCount = 0;
                OnPropertyChanged(nameof(CalendarRows));
            }
        }

        #region COMMANDS

        [RelayCommand]
        private void CancelGeneration() => _isGenerationCancelled = true;

        [RelayCommand]
        private void CloseGenerationModal() => IsGenerationModalOpen = false;

        [RelayCommand]
        private async Task GenerateAsync()
        {
            // Blocks a second run while the modal is open; the flag is cleared only in finally.
            if (IsGenerationModalOpen) return;

            IsGenerationModalOpen = true;
            ModalStatusMessage = "Generating schedule...";
            ProgressPercentage = 0;
            IsIndeterminateProgress = true;
            // Reset before each run; the solver reads it through the delegate passed to Generate.
            _isGenerationCancelled = false;
            CurrentBranches = 0;
            CriticalViolationCount = 0;
            WarnViolationCount = 0;
            ElapsedSeconds = 0;
            ElapsedDisplay = "00:00";

            // Throws unless SelectedMonth is 1–12. This happens before the try, so the catch below
            // does not handle it.
            var startDate = new DateTime(SelectedYear, SelectedMonth, 1);
            var nextMonthStart = startDate.AddMonths(1);
            var daysInMonth = DateTime.DaysInMonth(SelectedYear, SelectedMonth);

            // Time limit of the solver
            double timeLimit = _context.Constraints.FirstOrDefault()?.TimeLimitSeconds ?? 10;

            var staffList = _context.Set<Staff>().Where(s => s.DepartmentId == SelectedDepartmentId).ToList();
            // A materialized id list lets Entity Framework translate Contains into an IN clause.
            var staffIds = staffList.Select(s => s.Id).ToList();
            var shiftTypes = _context.Set<ShiftType>().ToList();
            var demands = _context.Set<ShiftDemand>().ToList();
            var prevData = _context.Set<PreviousMonthData>()
                .Where(p => staffIds.Contains(p.StaffId) && p.Date < startDate).ToList();
            var preDefines = _context.Set<PreDefinedShift>()
                .Where(p => staffIds.Contains(p.StaffId) && p.Date >= startDate && p.Date < nextMonthStart).ToList();
            var holidays = _context.Set<Holiday>()
                .Where(h => h.Date >= startDate && h.Date < nextMonthStart).ToList();
            var combinationRules = _context.Set<CombinationRule>().ToList();
            var staffConstraints = _context.Set<StaffShiftConstraint>()
                .Where(c => staffIds.Contains(c.StaffId)).ToList();
            var allStaffHolidayRules = _context.Set<AllStaffHolidayRule>().ToList();
            var nextDayRules = _context.Set<ShiftNextDayRule>().ToList();

            _stopwatch.Restart();

            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

            // DispatcherTimer ticks on the UI thread, so the bound properties are set directly. A
            // new timer is made each run and stopped in finally.
            _timer.Tick += (s, e) =>
            {
                ElapsedSeconds = (int)_stopwatch.Elapsed.TotalSeconds;

                // "mm" is the minutes part only (0–59), so a run of 65 min 3 s shows "05:03".
                ElapsedDisplay = _stopwatch.Elapsed.ToString("mm\\:ss");

                if (timeLimit > 0 && timeLimit < 100000)
                {
                    // Capped at 99 so the bar never shows complete while the solver is still
                    // running. With a 10 s limit, 12 s elapsed gives 120, shown as 99. A limit
                    // outside the range above zero and below 100000 leaves the bar where it was.
                    ProgressPercentage = Math.Min(99.0, _stopwatch.Elapsed.TotalSeconds / timeLimit * 100);
                }
            };

            _timer.Start();

            try
            {
                var skillMixRules = _context.Set<SkillMixRule>().ToList();
                var departmentMonthlyHolidays = _context.Set<DepartmentMonthlyHoliday>().ToList();
                var staffShiftLimitRules = _context.Set<StaffShiftLimitRule>().ToList();
                var consecutiveLimitRules = _context.Set<ConsecutiveLimitRule>().ToList();
                var fairnessRules = _context.Set<FairnessRule>().ToList();
                var sequenceRules = _context.Set<ShiftSequenceConstraintRule>().ToList();

                var progressLock = new object();
                // MinValue makes the first progress report always pass the 200 ms throttle.
                var lastUpdateTime = System.DateTime.MinValue;

                // Progress update acton
                Action<FineShift.Application.Services.SolverProgressInfo>
                    onProgress = info =>
                    {
                        lock (progressLock)
                        {
                            // The solver can report from a worker thread, so the time check and
                            // the stamp update happen together under the lock; otherwise two
                            // reports could both pass. Reports arriving within 200 ms of the last
                            // accepted one are dropped.
                            if ((DateTime.Now - lastUpdateTime).TotalMilliseconds < 200)
                                return;
                            lastUpdateTime = DateTime.Now;
                        }

                        // BeginInvoke moves the property updates onto the UI thread without making
                        // the solver wait for them.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            PenaltyScore = info.PenaltyScore;
                            CurrentBranches = info.Branches;
                            CriticalViolationCount = info.CriticalViolations;
                            WarnViolationCount = info.WarnViolations;
                            HasEvaluationResult = true;
                        }));
                    };

                List<ShiftResult> results = null;
                long penaltyScore = 0;

                // Running the solver off the UI thread keeps the dispatcher free, so the timer
                // keeps ticking and progress posts are applied during the run.
                await Task.Run(() =>
                {
                    var solver = new ShiftSolverService();

                    (results, penaltyScore) = solver.Generate(
                      startDate, daysInMonth, staffList, shiftTypes, demands,
                      prevData, preDefines, holidays,
                        combinationRules, staffConstraints, skillMixRules,
                        departmentMonthlyHolidays, staffShiftLimitRules, allStaffHolidayRules,
                        consecutiveLimitRules, fairnessRules, sequenceRules, nextDayRules,
                       timeLimit, () => _isGenerationCancelled, onProgress
                    );

                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Generation Error: {ex.Message}");
            }
            finally
            {
                // This runs after success, error or cancellation, so the timer never outlives the
                // run. The final elapsed time keeps fractions of a second, unlike the whole-second
                // ElapsedSeconds.
                _stopwatch.Stop();
                _timer?.Stop();
                CompletionElapsedSeconds = _stopwatch.Elapsed.TotalSeconds;

                IsGenerationModalOpen = false;
                LoadHistories();
            }
        }

        [RelayCommand]
        private void Adopt() { }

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
                        headerCols.Add(h.Label);

                    lines.Add(string.Join(",", headerCols));

                    // Data Rows
                    foreach (var row in CalendarRows)
                    {
                        var cols = new List<string>();
                        // Name + Stats (e.g. "Name (1/0/3)")
                        cols.Add($"{row.StaffName} ({row.StatsDisplay})");
                        cols.Add(row.IsSummaryRow ? row.RowLabel : "シフト");

                        foreach (var cell in row.Days)
                        {
                            // Null shift names become empty cells so each row keeps the header's
                            // column count.
                            cols.Add(cell.ShiftName ?? "");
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
                _context.ShiftHistories.Attach(SelectedHistory);
                SelectedHistory.IsLocked = !SelectedHistory.IsLocked;
                _context.SaveChanges();
                UpdateLockStatus();
            }
        }

        [RelayCommand]
        private void ShowViolationDetails()
        {
            var viewModel = new ViolationDetailsViewModel(CalendarRows);

            var window = new Views.ViolationDetailsWindow();
            window.DataContext = viewModel;

            window.ShowDialog();
        }

        [RelayCommand]
        private async Task ChangeShift(object? param)
        {
            if (param is not ShiftResult res) {

                return;
            }

            if (SelectedHistory == null) 
            { 
                MessageBox.Show("History not selected."); 
                return; 
            }

            var dialog = new FineShift.UI.Views.ShiftSelectionDialog();
            if (dialog.ShowDialog() == true)
            {
                var selectedShift = dialog.SelectedShift;
                if (selectedShift != null)
                {
                    // Update DB
                    if (selectedShift.Id == -1) 
                    {
                         // No shift (Clear)
                         var dayToDelete = res.Day;
                         var staffId = res.StaffId;
                         var histId = SelectedHistory.Id;
                         
                         var items = _context.ShiftResults.Where(x => x.ShiftHistoryId == histId && x.StaffId == staffId && x.Day == dayToDelete);
                         _context.ShiftResults.RemoveRange(items);
                         _context.SaveChanges();
                         
                         foreach (var row in CalendarRows)
                         {
                             if (!row.IsSummaryRow && row.StaffId == staffId)
                             {
                                 // Days is zero-based with day 1 first, so day N is at index N-1.
                                 var cell = row.Days[dayToDelete - 1];
                                 cell.ShiftName = "N"; // Default Rest
                             }
                         }

                         // Re-solve immediately (Locking keeps this change)
                         await _shiftSolverService.ResolveMonthAsync(SelectedHistory.Id);

                         // Update Time limit display
                         _context.Entry(SelectedHistory).Reload();
                         // Reload re-reads the history row from the database, so values written by
                         // the re-solve replace the cached ones.
                         TimeLimitDisplay = $"{SelectedHistory.ElapsedTimeSeconds}s / {_context.Constraints.FirstOrDefault()?.TimeLimitSeconds ?? 10}s";

                         // Rebuilds every cell from the database, not just the edited one.
                         LoadCalendar(SelectedHistory.Id);

                         
                         return;
                    }

                    // Null means the cell had no stored shift in this history.
                    var result = _context.ShiftResults
                        .FirstOrDefault(x => x.ShiftHistoryId == SelectedHistory.Id && x.StaffId == res.StaffId && x.Day == res.Day);
                    
                    // The new row's Date comes from the selected year and month, not from the
                    // history, so the edited history must belong to that month.
                    if (result == null)
                    {
                        // New creation
                        result = new ShiftResult
                        {
                            ShiftHistoryId = SelectedHistory.Id,
                            StaffId = res.StaffId,
                            Day = res.Day,
                            Date = new DateTime(SelectedYear, SelectedMonth, res.Day),
                            ShiftTypeId = selectedShift.Id,
                            ShiftType = selectedShift
                        };
                        _context.ShiftResults.Add(result);
                    }
                    else
                    {
                        // Update existing
                        result.ShiftTypeId = selectedShift.Id;
                        result.ShiftType = selectedShift; // Helper for UI update if needed, although we refresh vm
                    }

                    // 1. Save the chosen shift
                    _context.SaveChanges();

                    // 2. Re-solve Immediately (Shift is necessarily locked to the chosen shift)
                    // This ensures other staff fill the gaps / rebalance costs around this change
                    await _shiftSolverService.ResolveMonthAsync(SelectedHistory.Id);
                    
                    // Update Time limit display
                    _context.Entry(SelectedHistory).Reload();
                    TimeLimitDisplay = $"{SelectedHistory.ElapsedTimeSeconds}s / {_context.Constraints.FirstOrDefault()?.TimeLimitSeconds ?? 10}s";

                    // 3. UI Refresh
                    LoadCalendar(SelectedHistory.Id);
                }
            }
        }

        [RelayCommand]
        private void DeleteHistory(ShiftHistory? history)
        {
            // An explicit parameter takes priority; otherwise the current selection is deleted.
            var historyToDelete = history ?? SelectedHistory;
            if (historyToDelete == null) return;

            if (MessageBox.Show($"Delete history '{historyToDelete.Label}' ?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _context.ShiftHistories.Remove(historyToDelete);
                _context.SaveChanges();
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
