/*
 * Re-checks one saved shift draft against the selected department's rules for the selected month,
 * stores the new penalty score on the draft's row, and then refreshes the dashboard. The database
 * work runs on a worker thread with its own context. The results go back to the UI thread, and the
 * screen changes only if the same draft is still selected. CheckHistory gathers every rule set and
 * the draft's results and hands them to the rule checker. ApplyEvaluation then copies the outcome
 * into the view's fields, calendar cells and summary figures.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Application.Services;
using FineShift.Core.Entities;
using FineShift.Infrastructure.Data;
using MaterialDesignThemes.Wpf;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace FineShift.UI.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        private async Task RecalculateHistoryEvaluationAsync(int historyId, DateTime date, int staffId)
        {
            // Department, year and month are copied before the worker starts, so a selection
            // change while the check runs cannot mix two months or departments into one check.
            int deptId = SelectedDepartmentId;
            int selYear = _selectedYear;
            int selMonth = _selectedMonth;

            await Task.Run(() =>
            {
                // Each run opens and disposes its own context, since an Entity Framework context
                // must not be shared across threads.
                using var context = new FineShiftDbContext(App.DbPath);
                var evalResult = CheckHistory(context, historyId, deptId, selYear, selMonth);

                // Unlike the queries in CheckHistory, Find returns a tracked entity, so the
                // changed score is written by SaveChanges.
                var dbHistory = context.ShiftHistories.Find(historyId);
                // If the history row no longer exists, no score is saved.
                if (dbHistory != null)
                {
                    dbHistory.PenaltyScore = evalResult.PenaltyScore;
                    context.SaveChanges();
                }

                // UIパネルをリアルタイム更新するためディスパッチャーを介す
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The screen is updated only while the re-checked plan is still shown, since
                    // the user may have switched plan, department or month while the check ran.
                    if (SelectedHistory == null || SelectedHistory.Id != historyId) return;

                    // ApplyEvaluation must run before the status text, because the message reads
                    // the ComplianceRate it sets.
                    ApplyEvaluation(evalResult);
                    PenaltyScore = evalResult.PenaltyScore;
                    // The selected list item gets the score too, so the displayed draft matches
                    // the saved row without a reload.
                    SelectedHistory.PenaltyScore = evalResult.PenaltyScore;

                    StatusMessage = $"✏️ 変更を反映しました（適合率: {ComplianceRate:F1}% / ペナルティ: {PenaltyScore}pt）";
                });
            });
        }

        /// <summary>
        /// Checks a draft's stored results against all rules of the department and month.
        /// </summary>
        private EvaluationResult CheckHistory(FineShiftDbContext context, int historyId, int deptId, int selYear, int selMonth)
        {
            // Ordering by SortOrder and then Id gives a stable staff order even when SortOrder
            // values repeat.
            var staffs = context.Staffs.AsNoTracking().Where(s => s.DepartmentId == deptId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            var shiftTypes = context.ShiftTypes.AsNoTracking().OrderBy(st => st.SortOrder).ThenBy(st => st.Id).ToList();
            var demands = context.ShiftDemands.AsNoTracking().Where(d => d.DepartmentId == deptId).ToList();
            // Holidays are filtered only by IsActive, not by department.
            var holidays = context.Holidays.AsNoTracking().Where(h => h.IsActive).ToList();
            var staffShiftLimitRules = context.StaffShiftLimitRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();
            var allStaffHolidayRules = context.AllStaffHolidayRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();
            var consecutiveRules = context.ConsecutiveLimitRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();
            var deptMonthlyHolidays = context.DepartmentMonthlyHolidays.AsNoTracking().Where(d => d.DepartmentId == deptId).ToList();
            var fairnessRules = context.FairnessRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();
            var skillMixRules = context.SkillMixRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();

            // For a month of 30 days, startDate is the 1st, endDate is the 1st of the next month
            // (exclusive), and prevStartDate is 14 days before the 1st.
            var startDate = new DateTime(selYear, selMonth, 1);
            var daysInMonth = DateTime.DaysInMonth(selYear, selMonth);
            var prevStartDate = startDate.AddDays(-14);
            var endDate = startDate.AddMonths(1);

            var staffIds = staffs.Select(s => s.Id).ToList();
            var previousMonthData = LoadPreviousMonthData(startDate, prevStartDate, staffIds, context, deptId);
            
            // Predefined shifts use the half-open range from startDate up to endDate and are not
            // filtered by department.
            var preDefinedShifts = context.PreDefinedShifts.AsNoTracking().Where(p => p.Date >= startDate && p.Date < endDate).ToList();

            var results = context.ShiftResults.AsNoTracking().Where(r => r.HistoryId == historyId).ToList();
            var sequenceRules = context.ShiftSequenceConstraintRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();
            var nextDayRules = context.ShiftNextDayRules.AsNoTracking().Where(r => r.DepartmentId == deptId).ToList();

            // Keeps this department's combination rules plus rules with DepartmentId 0 that name
            // at least one of this department's staff as either member.
            var combinationRules = context.CombinationRules.AsNoTracking().Where(r => r.DepartmentId == deptId || (r.DepartmentId == 0 && (staffIds.Contains(r.StaffIdA) || staffIds.Contains(r.StaffIdB)))).ToList();

            var checker = new ShiftRuleCheckerService();
            // Staff constraints are loaded for every staff member, not only this department's.
            return checker.Check(results, startDate, daysInMonth, staffs, shiftTypes, demands, holidays, staffShiftLimitRules, allStaffHolidayRules, consecutiveRules, deptMonthlyHolidays, fairnessRules, previousMonthData, skillMixRules, preDefinedShifts, sequenceRules, nextDayRules, staffConstraints: context.StaffShiftConstraints.AsNoTracking().ToList(), combinationRules: combinationRules);
        }

        /// <summary>
        /// Shows a check's alerts, shortfall days and figures on the screen.
        /// </summary>
        private void ApplyEvaluation(EvaluationResult evalResult)
        {
            // Alerts and shortfall dates are kept in fields so other members can read the latest
            // check.
            _currentAlerts = evalResult.Alerts;
            _demandShortfallDates = evalResult.DemandShortfallDates;

            foreach (var row in CalendarRows.Where(r => !r.IsSummaryRow))
            {
                foreach (var dayCell in row.Days)
                {
                    // Every cell is reassigned, so days that are no longer short lose their mark,
                    // and comparing on Date ignores any time part.
                    dayCell.IsDemandShortfall = _demandShortfallDates.Contains(dayCell.Date.Date);
                }
            }

            ComplianceRate = evalResult.ComplianceRate;
            CriticalViolationCount = evalResult.CriticalViolationCount;
            WarnViolationCount = evalResult.WarnViolationCount;
            // Set last, after all figures hold the new check's values.
            HasEvaluationResult = true;
        }
    }
}
