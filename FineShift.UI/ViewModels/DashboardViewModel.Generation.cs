/*
 * Generates a month's shift table for the selected department and stores it as one of up to five
 * labelled drafts. GenerateShiftsAsync loads staff, shift types, demands and rule sets from
 * App.DbContext. ShiftPreCheckService then either stops the run on contradictions or asks about
 * tight staffing. ShiftSolverService runs on a worker thread while a DispatcherTimer and a
 * throttled progress callback update the modal. A non-empty result is saved as a ShiftHistory with
 * its ShiftResults and scored by ShiftRuleCheckerService. The history list is then reloaded with
 * the new draft selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private async System.Threading.Tasks.Task GenerateShiftsAsync()
    {
        // Blocks re-entry while a run is already in progress; the flag is only set further down,
        // after the dialogs.
        if (IsGenerating) return;

        // Ordered by CreatedAt so that the first unlocked entry is the oldest draft.
        var currentHistories = App.DbContext.ShiftHistories
            .Where(h => h.Year == SelectedYear && h.Month == SelectedMonth && h.DepartmentId == SelectedDepartmentId)
            .OrderBy(h => h.CreatedAt)
            .ToList();

        // At the five-draft cap this only asks permission. The actual deletion happens after a
        // successful solve, so a failed or empty run leaves the existing drafts untouched.
        if (currentHistories.Count >= 5)
        {
            var unlockedCandidates = currentHistories.Where(h => !h.IsLocked).ToList();
            if (!unlockedCandidates.Any())
            {
                Views.ModernDialog.ShowWarning(
                    "生成不可",
                    "保存件数の上限（5件）に達しており、すべての案がロックされています。\n\n" +
                    "新しく勤務表を生成するには、既存の案のロックを解除するか、不要な案を削除してください。",
                    "閉じる");
                return;
            }

            var oldestCandidate = unlockedCandidates.First();
            bool deleteConfirmed = Views.ModernDialog.ShowConfirm(
                "案の自動削除確認",
                $"保存件数が上限（5件）に達しています。\n\n新規生成を実行すると、最も古い「{oldestCandidate.Label}」（未ロック）が自動的に削除されますが、よろしいですか？",
                "続行する",
                "キャンセル",
                isDanger: true);
            if (!deleteConfirmed)
            {
                StatusMessage = "勤務表の生成をキャンセルしました。";
                return;
            }
        }

        // The first day of the month is the inclusive start. nextMonthStart is the exclusive end
        // used to select predefined shifts, so every day of the month is covered whatever its
        // length.
        var startDate = new DateTime(SelectedYear, SelectedMonth, 1);
        int daysInMonth = DateTime.DaysInMonth(SelectedYear, SelectedMonth);

        // Ordering by SortOrder and then Id gives the solver and the checker the same staff order
        // on every run.
        var staffList = App.DbContext.Staffs.Where(s => s.DepartmentId == SelectedDepartmentId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
        var shiftTypes = App.DbContext.ShiftTypes.OrderBy(st => st.SortOrder).ThenBy(st => st.Id).ToList();
        var demands = App.DbContext.ShiftDemands.Where(d => d.DepartmentId == SelectedDepartmentId).ToList();

        var nextMonthStart = startDate.AddMonths(1);
        var preDefines = App.DbContext.PreDefinedShifts
                                    .Where(p => p.Date >= startDate && p.Date < nextMonthStart)
                                    .ToList();
        // Only holidays marked active are passed on.
        var holidays = App.DbContext.Holidays.Where(h => h.IsActive).ToList();

        // 1か月の期初用 Pre-actual 統合データの列挙
        var prevStartDate = startDate.AddDays(-14);
        var staffIds = staffList.Select(s => s.Id).ToList();
        // Passes the month start, the date 14 days before it, this department's staff ids and
        // null. The result is handed to the pre-check, the solver and the rule checker alike.
        var prevData = LoadPreviousMonthData(startDate, prevStartDate, staffIds, null);

        var nextDayRules = App.DbContext.ShiftNextDayRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();
        var staffConstraints = App.DbContext.StaffShiftConstraints.ToList();
        var allStaffHolidayRules = App.DbContext.AllStaffHolidayRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();
        // Takes this department's rules plus department-0 rules that name at least one of its
        // staff as either party.
        var combinationRules = App.DbContext.CombinationRules
            .Where(r => r.DepartmentId == SelectedDepartmentId || (r.DepartmentId == 0 && (staffIds.Contains(r.StaffIdA) || staffIds.Contains(r.StaffIdB))))
            .ToList();

        // 生成前の制約矛盾チェック（事前充足可能性判定）と人員プール警告
        var precheck = new FineShift.Application.Services.ShiftPreCheckService().Check(
            startDate, daysInMonth, staffList, shiftTypes, demands, prevData,
            preDefines, holidays, nextDayRules, staffConstraints, allStaffHolidayRules, combinationRules);

        // Critical errors end the run before any UI state or timer is touched, so nothing needs
        // resetting.
        if (precheck.HasCriticalErrors)
        {
            var errorMsg = "以下の設定において、論理的に両立できない制約の矛盾が検出されました。\n" +
                           "このまま計算を実行しても解が見つからず生成が失敗します。設定を修正してから再度実行してください。\n\n" +
                           string.Join("\n\n", precheck.CriticalErrors);
            Views.ModernDialog.ShowError("勤務表を生成できません（制約の矛盾）", errorMsg);
            StatusMessage = "制約設定の矛盾が検出されたため、生成を中止しました。";
            return;
        }

        if (precheck.HasWarnings)
        {
            // Only six warnings are listed. For example, with 9 warnings the dialog shows six and
            // a line counting the remaining 3.
            var shownWarnings = precheck.Warnings.Take(6).ToList();
            var moreWarnsText = precheck.Warnings.Count > 6
                ? $"\n...他 {precheck.Warnings.Count - 6} 件の逼迫箇所があります。"
                : "";
            var warnMessage = "以下の日程・勤務において、配置可能なスタッフが不足またはギリギリ（余裕0名）です。\n" +
                              "希望休の重複やスキル制限により、解が見つからないか他のルールが犠牲になる可能性があります。\n\n" +
                              string.Join("\n", shownWarnings) +
                              moreWarnsText +
                              "\n\nこのまま最適化計算を続行しますか？";

            bool confirmed = Views.ModernDialog.ShowConfirm(
                "人員プール警告",
                warnMessage,
                "計算を続行する",
                "キャンセル",
                isDanger: false);
            if (!confirmed)
            {
                StatusMessage = "人員プールの不足・余裕警告により、生成をキャンセルしました。";
                return;
            }
        }

        // The cancel flag is cleared so that a cancel from an earlier run does not stop this one
        // at once.
        IsGenerating = true;
        IsGenerationFinished = false;
        IsGenerationModalOpen = true;
        _isGenerationCancelled = false;
        ModalStatusMessage = "最善解を探索中...";
        StatusMessage = $"{SelectedSolveMode}で最適化計算中... 計算の途中で「中断」すると、その時点の最善解を採用できます。";

        var timeLimit = GetSolveTimeLimitSeconds();
        // A limit of 100000 seconds or more counts as unlimited. It shows as unlimited text and
        // switches the progress bar to indeterminate.
        TimeLimitDisplay = timeLimit >= 100000.0 ? "無制限" : TimeSpan.FromSeconds(timeLimit).ToString(@"mm\:ss");
        ElapsedSeconds = 0;
        ElapsedDisplay = "00:00";
        ProgressPercentage = 0;
        IsIndeterminateProgress = timeLimit >= 100000.0;

        // 計測をリセットしてタイマーを開始
        _stopwatch.Restart();
        // A new timer is created for each run and is stopped and dropped in the finally block. Its
        // Tick runs on the UI dispatcher, so it can set bound properties directly.
        _elapsedTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _elapsedTimer.Tick += (sender, e) =>
        {
            // Once IsGenerating is cleared, later ticks change nothing even before the timer is
            // stopped.
            if (IsGenerating)
            {
                var elapsed = _stopwatch.Elapsed.TotalSeconds;
                ElapsedSeconds = (int)elapsed;
                // For example, 3725 seconds shows as 1:02:05, while 125 seconds shows as 02:05.
                ElapsedDisplay = System.TimeSpan.FromSeconds(elapsed).ToString(elapsed >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
                // With a time limit the bar shows the share of it used, capped at 99 until the
                // solver returns; without one the bar is indeterminate.
                if (timeLimit < 100000.0) ProgressPercentage = Math.Min(99.0, elapsed / timeLimit * 100);
            }
        };
        _elapsedTimer.Start();

        try
        {
            // These rule sets are needed only by the solver and the checker, so they are loaded
            // inside the try where a load error reaches the catch.
            var skillMixRules = App.DbContext.SkillMixRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();
            var departmentMonthlyHolidays = App.DbContext.DepartmentMonthlyHolidays.Where(d => d.DepartmentId == SelectedDepartmentId).ToList();
            var staffShiftLimitRules = App.DbContext.StaffShiftLimitRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();
            var consecutiveLimitRules = App.DbContext.ConsecutiveLimitRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();
            var fairnessRules = App.DbContext.FairnessRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();
            var sequenceRules = App.DbContext.ShiftSequenceConstraintRules.Where(r => r.DepartmentId == SelectedDepartmentId).ToList();

            // Assigned inside Task.Run; it stays null if the solver throws.
            List<FineShift.Core.Entities.ShiftResult>? results = null;
            long penaltyScore = 0;

            // MinValue makes the first progress report always pass the 250 ms test.
            DateTime lastUpdateTime = DateTime.MinValue;
            object progressLock = new object();

            // Called from the solver's worker thread on each better solution it finds; the lock
            // and 250 ms throttle limit how often the UI thread is blocked by Dispatcher.Invoke,
            // while the first report always gets through. Elapsed time and the bar follow the
            // stopwatch in the timer above.
            Action<FineShift.Application.Services.SolverProgressInfo> onProgress = info =>
            {
                lock (progressLock)
                {
                    DateTime now = DateTime.Now;
                    if ((now - lastUpdateTime).TotalMilliseconds >= 250)
                    {
                        lastUpdateTime = now;

                        // Invoke is synchronous, so the solver thread waits until the message has
                        // been set.
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            ModalStatusMessage = $"より良い解を発見しました（ペナルティ: {info.PenaltyScore}pt / 探索分岐数: {info.Branches}）";
                        });
                    }
                }
            };

            // The solver runs off the UI thread; results and penaltyScore are taken from the tuple
            // it returns, and the cancel button stops it through _isGenerationCancelled.
            await System.Threading.Tasks.Task.Run(() =>
            {
                (results, penaltyScore) = new FineShift.Application.Services.ShiftSolverService().Generate(startDate, daysInMonth,
                    staffList, shiftTypes, demands, prevData, preDefines, holidays,
                    combinationRules, staffConstraints, skillMixRules,
                    departmentMonthlyHolidays, staffShiftLimitRules, allStaffHolidayRules,
                    consecutiveLimitRules, fairnessRules, sequenceRules, nextDayRules,
                    timeLimit, () => _isGenerationCancelled, onProgress);
            });

            // A null or empty result counts as failure. The modal is closed and the dialog shown,
            // and the finally block still stops the timer.
            if (results == null || results.Count == 0)
            {
                IsGenerationModalOpen = false;
                IsGenerating = false;
                StatusMessage = "⚠️ 勤務表を生成できませんでした。矛盾したルールや設定がないかご確認ください。";
                Views.ModernDialog.ShowError(
                    "勤務表を生成できませんでした",
                    "設定された条件（希望勤務・各種ルール・必要人数など）の中で、互いに矛盾したルールや両立できない設定が含まれている可能性があります。\n\n" +
                    "【確認・見直しのお願い】\n" +
                    "・『ルール設定』で、厳しい禁止ルールや必須ルールが重なっていないかご確認ください\n" +
                    "・『希望入力』で、特定の日に絶対希望（◎）が集中していないかご確認ください\n" +
                    "・『職員管理』で、各職員の担当可能な勤務種の設定をご確認ください");
                return;
            }

            // Reloaded after solving and ordered by CreatedAt, so the oldest unlocked draft is
            // picked from the current rows.
            var existingHistories = App.DbContext.ShiftHistories
                .Where(h => h.Year == SelectedYear && h.Month == SelectedMonth && h.DepartmentId == SelectedDepartmentId)
                .OrderBy(h => h.CreatedAt)
                .ToList();

            string saveLabel = "案A";
            // At the cap, the new draft takes over the oldest unlocked draft's label. For example,
            // if that draft is 案B, its results and history row are deleted and the new draft is
            // saved as 案B. If none is unlocked, nothing is deleted and the label stays 案A.
            if (existingHistories.Count >= 5)
            {
                // 5件時はロックされていない最も古い案を削除して新規作成
                var unlockedHistories = existingHistories.Where(h => !h.IsLocked).ToList();
                if (unlockedHistories.Any())
                {
                    var oldest = unlockedHistories.First();
                    saveLabel = oldest.Label;

                    var oldResults = App.DbContext.ShiftResults.Where(r => r.HistoryId == oldest.Id).ToList();
                    App.DbContext.ShiftResults.RemoveRange(oldResults);
                    App.DbContext.ShiftHistories.Remove(oldest);
                    App.DbContext.SaveChanges();
                    // Keeps the local list in step with the deleted row.
                    existingHistories.Remove(oldest);
                }
            }
            else
            {
                var usedLabels = existingHistories.Select(h => h.Label).ToList();
                char[] labels = { 'A', 'B', 'C', 'D', 'E' };

                // Picks the first letter not yet used. For example, with 案A and 案C taken, the
                // result is 案B. If all five are taken, FirstOrDefault returns the default char and
                // the label stays 案A.
                var nextChar = labels.FirstOrDefault(c => !usedLabels.Contains($"案{c}"));
                if (nextChar != default)
                {
                    saveLabel = $"案{nextChar}";
                }
            }

            var history = new FineShift.Core.Entities.ShiftHistory
            {
                Year = SelectedYear,
                Month = SelectedMonth,
                DepartmentId = SelectedDepartmentId,
                CreatedAt = DateTime.Now,
                PenaltyScore = penaltyScore,
                IsAdopted = false,
                IsLocked = false,
                Label = saveLabel
            };
            App.DbContext.ShiftHistories.Add(history);
            // The history is saved first so that history.Id, copied into each result below, holds
            // its stored value.
            App.DbContext.SaveChanges();

            foreach (var r in results) r.HistoryId = history.Id;
            App.DbContext.ShiftResults.AddRange(results);
            App.DbContext.SaveChanges();

            var checkerService = new FineShift.Application.Services.ShiftRuleCheckerService();
            // Re-scores the saved results against the same inputs given to the solver. The alerts
            // and shortfall dates are kept in fields for the rest of the view model.
            var evaluation = checkerService.Check(results, startDate, daysInMonth, staffList, shiftTypes, demands,
                holidays, staffShiftLimitRules, allStaffHolidayRules, consecutiveLimitRules,
                departmentMonthlyHolidays, fairnessRules, prevData, skillMixRules, preDefines,
                sequenceRules, nextDayRules, staffConstraints, combinationRules);

            _currentAlerts = evaluation.Alerts;
            _demandShortfallDates = evaluation.DemandShortfallDates;
            ComplianceRate = evaluation.ComplianceRate;
            CriticalViolationCount = evaluation.CriticalViolationCount;
            WarnViolationCount = evaluation.WarnViolationCount;
            HasEvaluationResult = true;

            var elapsedSec = _stopwatch.Elapsed.TotalSeconds;
            CompletionElapsedSeconds = elapsedSec;
            // A cancelled run still keeps and saves the best solution found, and only the title
            // and status text differ.
            if (_isGenerationCancelled)
            {
                CompletionTitle = "⚠️ 中断により最善解を採用しました";
                StatusMessage = $"⚠️ 中断により最善解を採用（所要時間: {elapsedSec:F1}秒 / 適合率: {evaluation.ComplianceRate:F1}% / ペナルティ: {penaltyScore}pt）";
            }
            else
            {
                CompletionTitle = "✅ 最適化計算が完了しました";
                StatusMessage = $"✅ 生成完了（所要時間: {elapsedSec:F1}秒 / 適合率: {evaluation.ComplianceRate:F1}% / ペナルティ: {penaltyScore}pt）";
            }
            CompletionSummary = $"「{history.Label}」として保存しました";
            // After completion the bar shows the compliance rate instead of the time share.
            ProgressPercentage = evaluation.ComplianceRate;

            // 生成したばかりのシフトを履歴ドロップダウンに反映させ、かつその案を選択状態にする
            LoadHistories(history.Id);
            IsGenerating = false;
            // On success the modal stays open with IsGenerationFinished set, so the completion
            // title and summary can be shown.
            IsGenerationFinished = true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ エラー: {ex.Message}";
            // Any exception closes the modal, and its message goes to both the status line and an
            // error dialog.
            IsGenerationModalOpen = false;
            IsGenerating = false;
            IsGenerationFinished = false;
            Views.ModernDialog.ShowError("シフト生成エラー", ex.Message);
        }
        finally
        {
            // Runs on every exit path from the try, including the empty-result return. It stops
            // the timer and stopwatch and clears the busy state.
            _elapsedTimer?.Stop();
            _elapsedTimer = null;
            _stopwatch.Stop();
            IsIndeterminateProgress = false;
            IsGenerating = false;
        }
    }
}
