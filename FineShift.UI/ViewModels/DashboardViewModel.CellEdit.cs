/*
 * Applies one cell edit on the dashboard's shift grid. The command takes a staff id, a date and a
 * new shift type id. It first updates the cell's label, colours, hope status and summary counts in
 * memory. It then adds, changes or removes the matching ShiftResult in the shared App.DbContext,
 * saves, and awaits the history re-evaluation. If any step throws, pending ShiftResult changes are
 * undone and the calendar is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Entities;

namespace FineShift.UI.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates an async ToggleShiftTypeCommand from this method, and the grid
        /// passes its arguments as one object array.
        /// </summary>
        [RelayCommand]
        private async Task ToggleShiftTypeAsync(object parameter)
        {
            // The try also covers validation and the lookups in step 1, so any exception there
            // still goes through the rollback and reload below.
            try
            {
                // パラメータが不正ならすぐに終了
                if (!(parameter is object[] array) || array.Length < 3)
                {
                    // The array must hold at least { staffId, date, newTypeId } in that order; any
                    // elements past the third are ignored.
                    StatusMessage = "❌ エラー: パラメータが不正です。";
                    return;
                }

                // パラメータの型を確認
                if (!(array[0] is int staffId) || !(array[1] is DateTime date) || !(array[2] is int newTypeId))
                {
                    // The patterns match exact boxed types only, so a boxed long or a string date
                    // is rejected here.
                    StatusMessage = "❌ エラー: パラメータの型が不正です。";
                    return;
                }

                if (SelectedHistory == null)
                {
                    StatusMessage = "❌ エラー: 履歴が選択されていません。";
                    return;
                }

                if (SelectedHistory.IsLocked)
                {
                    StatusMessage = "🔒 ロック中のため、勤務表は変更できません。";
                    return;
                }

                // The id is captured once, so the save and the re-evaluation both use the history
                // that was selected when the edit began.
                int historyId = SelectedHistory.Id;

                // 変更前の値を特定
                var targetRow = CalendarRows.FirstOrDefault(r => r.StaffId == staffId);
                // Only the date part is compared, so a time part in the parameter or in the cell
                // does not matter.
                var targetCell = targetRow?.Days.FirstOrDefault(d => d.Date.Date == date.Date);
                if (targetRow == null || targetCell == null)
                {
                    StatusMessage = "❌ エラー: 変更対象のセルが見つかりません。";
                    return;
                }

                int oldTypeId = targetCell.ShiftTypeId;
                // An unchanged value returns without saving and leaves StatusMessage as it was.
                if (oldTypeId == newTypeId) return; // 変更がない場合は終了

                // ---------------------------------------------------------
                // 1. 即座にUI（見た目）だけを先に更新する
                // ---------------------------------------------------------
                var newType = App.DbContext.ShiftTypes.Find(newTypeId);
                // The label is the Abbreviation if it is non-empty, otherwise the Name, otherwise
                // empty. An id with no row, such as 0 for clearing, gets an empty label and the
                // fallback colours.
                string newAbbr = newType != null ? (!string.IsNullOrEmpty(newType.Abbreviation) ? newType.Abbreviation : (newType.Name ?? "")) : "";
                string newColorCode = newType?.ColorCode ?? "#FF607D8B";
                string newTextColorCode = newType?.TextColorCode ?? "#FFFFFFFF";

                // The grid is updated before the save. If saving fails, the catch below drops the
                // failed changes and rebuilds the grid from the stored rows.
                targetCell.ShiftTypeId = newTypeId;
                targetCell.Abbreviation = newAbbr;
                targetCell.ColorCode = newColorCode;
                targetCell.TextColorCode = newTextColorCode;

                // 充足状態の更新
                var targetDateOnly = date.Date;
                // AsNoTracking keeps this read out of the shared context's tracker, so the later
                // save writes only ShiftResult changes.
                var hopeForDay = App.DbContext.PreDefinedShifts.AsNoTracking()
                    .FirstOrDefault(p => p.StaffId == staffId && p.Date == targetDateOnly);

                // Example: the hope is type 3 and required, and the cell becomes 5, so the status
                // is UnfulfilledRequired. A hope with type 0 counts as no hope.
                if (hopeForDay != null && hopeForDay.ShiftTypeId > 0)
                {
                    targetCell.FulfillmentStatus = newTypeId == hopeForDay.ShiftTypeId ? HopeFulfillmentStatus.Fulfilled :
                                                   hopeForDay.IsRequired ? HopeFulfillmentStatus.UnfulfilledRequired : HopeFulfillmentStatus.UnfulfilledOptional;
                }
                else
                {
                    targetCell.FulfillmentStatus = HopeFulfillmentStatus.None;
                }

                // 集計の更新
                var summarySettings = App.DbContext.ShiftSummarySettings.AsNoTracking()
                    .Where(s => s.DepartmentId == SelectedDepartmentId)
                    .OrderBy(s => s.SortOrder).ThenBy(s => s.Id)
                    .ToList();

                // This turns the day of the month into a zero-based position in a summary row's
                // Days; for example, the 15th becomes index 14.
                int dayIndex = date.Day - 1;
                for (int i = 0; i < summarySettings.Count; i++)
                {
                    var s = summarySettings[i];
                    var targetIds = ParseSummaryTargetIds(s);

                    bool isOldMatch = targetIds.Contains(oldTypeId);
                    bool isNewMatch = targetIds.Contains(newTypeId);

                    // A count moves only when the old and new types differ in membership. Example:
                    // old type is a target and new is not, so change is -1.
                    if (isOldMatch != isNewMatch)
                    {
                        int change = isNewMatch ? 1 : -1;

                        // 縦計カウント変化
                        if (i < targetRow.SummaryCounts.Count)
                        {
                            // SummaryCounts is indexed in the same order as the settings, by
                            // SortOrder then Id. The bounds check skips rows that have fewer
                            // counts.
                            targetRow.SummaryCounts[i].Count += change;
                        }

                        // 集計行（【集計】xxx）の更新
                        var summaryRow = CalendarRows.FirstOrDefault(r => r.IsSummaryRow && r.StaffName == $"【集計】{s.Name}");
                        if (summaryRow != null)
                        {
                            // 日ごとのセル数値を変更
                            if (dayIndex >= 0 && dayIndex < summaryRow.Days.Count)
                            {
                                var summaryCell = summaryRow.Days[dayIndex];
                                if (int.TryParse(summaryCell.Abbreviation, out int currentVal))
                                {
                                    // A cell that does not parse as a number is left alone, and
                                    // the new value is clamped at zero.
                                    summaryCell.Abbreviation = Math.Max(0, currentVal + change).ToString();
                                }
                            }

                            // 横計カウント変化
                            if (i < summaryRow.SummaryCounts.Count)
                            {
                                summaryRow.SummaryCounts[i].Count += change;
                            }
                        }
                    }
                }

                StatusMessage = "✏️ 変更を保存中...";

                // ---------------------------------------------------------
                // 2. DBへの保存処理
                // ---------------------------------------------------------
                var changeTargetDate = date.Date;
                // This query is tracked, so the changes below are saved by SaveChangesAsync.
                var existingResult = App.DbContext.ShiftResults.FirstOrDefault(r =>
                    r.HistoryId == historyId &&
                    r.StaffId == staffId &&
                    r.Date == changeTargetDate);

                if (existingResult != null)
                {
                    // A type id of 0 means the cell is cleared, so the stored row is deleted. A
                    // new row is added only for a positive id.
                    if (newTypeId == 0)
                    {
                        App.DbContext.ShiftResults.Remove(existingResult);
                    }
                    else
                    {
                        existingResult.ShiftTypeId = newTypeId;
                    }
                }
                else if (newTypeId > 0)
                {
                    App.DbContext.ShiftResults.Add(new ShiftResult
                    {
                        HistoryId = historyId,
                        StaffId = staffId,
                        Date = changeTargetDate,
                        ShiftTypeId = newTypeId
                    });
                }

                await App.DbContext.SaveChangesAsync();

                // ---------------------------------------------------------
                // 3. 案を再評価して画面を更新する
                // ---------------------------------------------------------
                // The check runs off the UI thread on its own context, so the grid stays
                // responsive.
                await RecalculateHistoryEvaluationAsync(historyId, date, staffId);
            }
            catch (Exception ex)
            {
                StatusMessage = $"❌ 変更エラー: {ex.Message}";
                // The failed changes would stay tracked in the shared context and be written by
                // the next save, so they are undone before the grid is rebuilt.
                foreach (var entry in App.DbContext.ChangeTracker.Entries<ShiftResult>().Where(e => e.State != EntityState.Unchanged).ToList())
                {
                    // An Added entry is detached. A Modified entry gets its original values back.
                    // A Deleted entry becomes Unchanged, which keeps the row.
                    if (entry.State == EntityState.Added) { entry.State = EntityState.Detached; continue; }
                    if (entry.State == EntityState.Modified) entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                }
                // Reloading from the store replaces the in-memory grid and summary edits made in
                // step 1.
                if (SelectedHistory != null) LoadCalendar(SelectedHistory.Id);
            }
        }
    }
}
