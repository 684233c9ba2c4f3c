/*
 * Backs an editor for shift types, with an ordered list, a combo list, forbidden-next-day
 * checkboxes and edit fields stored in the shared App.DbContext. Selecting a type copies it into
 * the Edit* properties; AddNew clears them, and Save either inserts a new row or writes them onto
 * the selected one. Every save, delete and move re-reads the table through LoadShiftTypes, which
 * rebuilds all three collections. A next-day or previous-day link of 0 in the edit fields stands
 * for "none" and becomes null in the database.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Entities;
using FineShift.UI.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WinForms = System.Windows.Forms;
using WinMedia = System.Windows.Media;

namespace FineShift.UI.ViewModels
{
    public partial class ShiftTypeViewModel : ObservableObject
    {
        /// <summary>
        /// One checkbox item per shift type, in list order. Selected Ids are joined into the
        /// comma-separated ForbiddenNextDayShiftTypeIds string on save.
        /// </summary>
        public ObservableCollection<ShiftTypeCheckItem> ForbiddenShiftTypeCheckItems { get; } = new();
        public ObservableCollection<DepartmentSelectionItem> AvailableDepartments { get; } = new();

        public ShiftTypeViewModel()
        {
            // Departments load before shift types. LoadData repeats the same two calls to refresh
            // an existing instance.
            LoadDepartments();
            LoadShiftTypes();
        }

        private void LoadDepartments()
        {
            AvailableDepartments.Clear();
            // Each department becomes a selection item, and a null name becomes an empty string.
            var depts = App.DbContext.Departments.ToList();
            foreach (var d in depts)
            {
                AvailableDepartments.Add(new DepartmentSelectionItem { Id = d.Id, Name = d.Name ?? "" });
            }
        }

        [ObservableProperty]
        private ObservableCollection<ShiftType> _shiftTypes = new();

        [ObservableProperty]
        private ObservableCollection<ShiftType> _shiftTypesForCombo = new();

        [ObservableProperty]
        private ShiftType? _selectedShiftType;

        [ObservableProperty]
        private string _editName = string.Empty;

        [ObservableProperty]
        private string _editAbbreviation = string.Empty;

        [ObservableProperty]
        private string _editColorCode = "#FF4CAF50";

        [ObservableProperty]
        private string _editTextColorCode = "#FF000000";

        [ObservableProperty]
        private bool _editIsWorkingShift = true;

        [ObservableProperty]
        private bool _editIsHalfDay = false;

        [ObservableProperty]
        private int _editStartTimeHours = 9;

        [ObservableProperty]
        private int? _editNextDayShiftTypeId;

        [ObservableProperty]
        private int _editSetPriority = 10;

        [ObservableProperty]
        private int? _editPreviousDayShiftTypeId;

        [ObservableProperty]
        private int _editPreviousSetPriority = 10;

        [ObservableProperty]
        private int _editForbiddenPriority = 10;

        private void LoadShiftTypes()
        {
            // SortOrder gives the display order, and Id breaks ties so that rows with equal
            // SortOrder keep a stable order.
            var list = App.DbContext.ShiftTypes.OrderBy(st => st.SortOrder).ThenBy(st => st.Id).ToList();
            ShiftTypes = new ObservableCollection<ShiftType>(list);

            // The combo list starts with an unsaved placeholder with Id 0, so a next-day or
            // previous-day link of 0 shows as "not set" in the combo.
            var combo = new List<ShiftType> { new ShiftType { Id = 0, Name = "（設定なし）" } };
            combo.AddRange(list);
            ShiftTypesForCombo = new ObservableCollection<ShiftType>(combo);

            // 禁止勤務チェック一覧を再構築. The checks are carried over by Id, since after a save
            // or a move the selection stays the same and its change handler does not run again.
            var checkedIds = ForbiddenShiftTypeCheckItems.Where(i => i.IsSelected).Select(i => i.Id).ToHashSet();
            // The check items are rebuilt rather than updated in place, so their Ids and names
            // follow the reloaded list.
            ForbiddenShiftTypeCheckItems.Clear();
            foreach (var st in list)
            {
                ForbiddenShiftTypeCheckItems.Add(new ShiftTypeCheckItem
                {
                    Id = st.Id,
                    Name = st.Name,
                    IsSelected = checkedIds.Contains(st.Id)
                });
            }
        }

        // 選択変更時に編集フィールドへ反映
        partial void OnSelectedShiftTypeChanged(ShiftType? value)
        {
            // A null selection returns without clearing the edit fields, so AddNew resets them
            // itself after setting the selection to null.
            if (value == null) return;

            EditName = value.Name ?? string.Empty;
            EditAbbreviation = value.Abbreviation ?? string.Empty;
            EditColorCode = value.ColorCode ?? "#FF4CAF50";
            EditTextColorCode = value.TextColorCode ?? "#FF000000";
            EditIsWorkingShift = value.IsWorkingShift;
            EditIsHalfDay = value.IsHalfDay;
            EditStartTimeHours = value.StartTimeHours;
            // A null link becomes 0 to match the placeholder entry in ShiftTypesForCombo.
            EditNextDayShiftTypeId = value.NextDayShiftTypeId ?? 0;
            EditSetPriority = value.SetPriority;
            EditPreviousDayShiftTypeId = value.PreviousDayShiftTypeId ?? 0;
            // A stored priority of 0 is shown as 10, the same default that AddNew uses.
            // SetPriority has no such substitution.
            EditPreviousSetPriority = value.PreviousSetPriority == 0 ? 10 : value.PreviousSetPriority;
            EditForbiddenPriority = value.ForbiddenPriority == 0 ? 10 : value.ForbiddenPriority;

            // 禁止勤務チェックを反映
            var forbiddenIds = new HashSet<int>(
                (value.ForbiddenNextDayShiftTypeIds ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s, out var n) ? n : -1));
            // Any stored entry that fails to parse becomes -1. Then each checkbox is set on or off
            // to match the stored Ids.
            foreach (var item in ForbiddenShiftTypeCheckItems)
                item.IsSelected = forbiddenIds.Contains(item.Id);
        }

        [RelayCommand]
        private void AddNew()
        {
            // Clearing the selection makes the next Save insert a new row instead of updating one.
            SelectedShiftType = null;
            EditName = string.Empty;
            EditAbbreviation = string.Empty;
            EditColorCode = "#FF4CAF50";
            EditTextColorCode = "#FF000000";
            EditIsWorkingShift = true;
            EditIsHalfDay = false;
            EditStartTimeHours = 9;
            EditNextDayShiftTypeId = 0;
            EditSetPriority = 10;
            EditPreviousDayShiftTypeId = 0;
            EditPreviousSetPriority = 10;
            EditForbiddenPriority = 10;
            // 禁止勤務チェックをすべて未選択にリセット
            foreach (var item in ForbiddenShiftTypeCheckItems)
                item.IsSelected = false;
        }

        [RelayCommand]
        private void Save()
        {
            // A whitespace-only name stops the save with a warning. No other field is checked.
            if (string.IsNullOrWhiteSpace(EditName))
            {
                ModernDialog.ShowWarning("入力エラー", "勤務種別名を入力してください。");
                return;
            }

            // For example, checked items with Ids 3 and 7 are stored as "3,7", and no checked
            // items are stored as an empty string.
            var forbiddenIdsStr = string.Join(",",
                ForbiddenShiftTypeCheckItems.Where(i => i.IsSelected).Select(i => i.Id));
            // Both 0 and null become null, so choosing the placeholder clears the link.
            int? nextDayId = EditNextDayShiftTypeId is 0 ? null : EditNextDayShiftTypeId;
            int? prevDayId = EditPreviousDayShiftTypeId is 0 ? null : EditPreviousDayShiftTypeId;
            if (SelectedShiftType == null)
            {
                // The new type goes after all the others. With a current maximum of 40 it gets 50,
                // and with an empty table it gets 10.
                var maxSortOrder = App.DbContext.ShiftTypes.Any()
                    ? App.DbContext.ShiftTypes.Max(st => st.SortOrder)
                    : 0;
                var newType = new ShiftType
                {
                    Name = EditName,
                    Abbreviation = EditAbbreviation,
                    ColorCode = EditColorCode,
                    TextColorCode = EditTextColorCode,
                    IsWorkingShift = EditIsWorkingShift,
                    IsHalfDay = EditIsHalfDay,
                    StartTimeHours = EditStartTimeHours,
                    AllowedDepartmentIds = "",  // 許可部署は撤廃（後方互換空文字）
                    NextDayShiftTypeId = nextDayId,
                    SetPriority = EditSetPriority,
                    PreviousDayShiftTypeId = prevDayId,
                    PreviousSetPriority = EditPreviousSetPriority,
                    ForbiddenNextDayShiftTypeIds = forbiddenIdsStr,
                    ForbiddenPriority = EditForbiddenPriority,
                    SortOrder = maxSortOrder + 10,
                };
                App.DbContext.ShiftTypes.Add(newType);
                App.DbContext.SaveChanges();
            }
            else
            {
                // トラッキングされたエンティティを直接更新することで確実に保存
                var tracked = App.DbContext.ShiftTypes.Find(SelectedShiftType.Id);
                // Find returns the instance the context tracks for this Id. Changing it is enough
                // for SaveChanges to write the update.
                if (tracked != null)
                {
                    tracked.Name = EditName;
                    tracked.Abbreviation = EditAbbreviation;
                    tracked.ColorCode = EditColorCode;
                    tracked.TextColorCode = EditTextColorCode;
                    tracked.IsWorkingShift = EditIsWorkingShift;
                    tracked.IsHalfDay = EditIsHalfDay;
                    tracked.StartTimeHours = EditStartTimeHours;
                    tracked.NextDayShiftTypeId = nextDayId;
                    tracked.SetPriority = EditSetPriority;
                    tracked.PreviousDayShiftTypeId = prevDayId;
                    tracked.PreviousSetPriority = EditPreviousSetPriority;
                    tracked.ForbiddenNextDayShiftTypeIds = forbiddenIdsStr;
                    tracked.ForbiddenPriority = EditForbiddenPriority;
                    // AllowedDepartmentIds は変更せず保持
                }
                else
                {
                    // トラッキング外の場合は変更済みとしてマーク
                    SelectedShiftType.Name = EditName;
                    SelectedShiftType.Abbreviation = EditAbbreviation;
                    SelectedShiftType.ColorCode = EditColorCode;
                    SelectedShiftType.TextColorCode = EditTextColorCode;
                    SelectedShiftType.IsWorkingShift = EditIsWorkingShift;
                    SelectedShiftType.IsHalfDay = EditIsHalfDay;
                    SelectedShiftType.StartTimeHours = EditStartTimeHours;
                    SelectedShiftType.NextDayShiftTypeId = nextDayId;
                    SelectedShiftType.SetPriority = EditSetPriority;
                    SelectedShiftType.PreviousDayShiftTypeId = prevDayId;
                    SelectedShiftType.PreviousSetPriority = EditPreviousSetPriority;
                    SelectedShiftType.ForbiddenNextDayShiftTypeIds = forbiddenIdsStr;
                    SelectedShiftType.ForbiddenPriority = EditForbiddenPriority;
                    // This branch copies the fields onto the selected object instead and marks the
                    // whole entity Modified, so that every column is written.
                    App.DbContext.Entry(SelectedShiftType).State = System.Data.Entity.EntityState.Modified;
                }
                App.DbContext.SaveChanges();
            }

            // Reloading rebuilds the lists. The checkbox states carry over by Id, because the
            // selection does not change and its handler does not run.
            LoadShiftTypes();
        }

        [RelayCommand]
        private void Delete()
        {
            if (SelectedShiftType == null) return;
            // The row is removed only when ShowConfirm returns true. Other rows that refer to this
            // Id are not changed here.
            if (ModernDialog.ShowConfirm("勤務種別の削除確認", $"「{SelectedShiftType.Name}」を削除しますか？\n過去のシフトデータ等に含まれている場合は表示に影響する可能性があります。", "削除する", "キャンセル"))
            {
                App.DbContext.ShiftTypes.Remove(SelectedShiftType);
                App.DbContext.SaveChanges();
                // The selection is cleared after the reload, so the edit fields keep the deleted
                // values until another type is selected or AddNew runs.
                LoadShiftTypes();
                SelectedShiftType = null;
            }
        }

        [RelayCommand]
        private void MoveUp()
        {
            if (SelectedShiftType == null) return;
            var list = ShiftTypes.ToList();
            var index = list.IndexOf(SelectedShiftType);
            // Nothing happens when the item is already first (index 0) or is not in the list
            // (index -1).
            if (index <= 0) return;

            var prev = list[index - 1];
            SwapSortOrder(SelectedShiftType, prev);
        }

        [RelayCommand]
        private void MoveDown()
        {
            if (SelectedShiftType == null) return;
            var list = ShiftTypes.ToList();
            var index = list.IndexOf(SelectedShiftType);
            // Nothing happens when the item is last or not found. Otherwise it swaps places with
            // the following item.
            if (index < 0 || index >= list.Count - 1) return;

            var next = list[index + 1];
            SwapSortOrder(SelectedShiftType, next);
        }

        private void SwapSortOrder(ShiftType a, ShiftType b)
        {
            var trackedA = App.DbContext.ShiftTypes.Find(a.Id);
            var trackedB = App.DbContext.ShiftTypes.Find(b.Id);
            // Both rows must still exist in the context, or the move is skipped.
            if (trackedA == null || trackedB == null) return;

            // SortOrderを一旦再計算して整数値を安定させる
            var all = App.DbContext.ShiftTypes.OrderBy(st => st.SortOrder).ThenBy(st => st.Id).ToList();
            // Every row is renumbered 0, 10, 20 and so on in display order before the swap. For
            // example, Ids 1, 2, 3 with SortOrder 5, 5, 30 become 0, 10, 20. The context returns
            // tracked instances, so trackedA and trackedB carry these new values.
            for (int i = 0; i < all.Count; i++)
                all[i].SortOrder = i * 10;

            // Swapping the renumbered values moves the rows. Continuing the example, moving Id 2
            // up gives it 0 and gives Id 1 the value 10.
            var tmpOrder = trackedA.SortOrder;
            trackedA.SortOrder = trackedB.SortOrder;
            trackedB.SortOrder = tmpOrder;
            App.DbContext.SaveChanges();
            LoadShiftTypes();
            // The moved item is selected again from the rebuilt collection, so repeated moves keep
            // working on the same row.
            SelectedShiftType = ShiftTypes.FirstOrDefault(st => st.Id == a.Id);
        }

        public void LoadData()
        {
            LoadDepartments();
            LoadShiftTypes();
        }

        [RelayCommand]
        private void SelectColor(string target)
        {
            using var cd = new WinForms.ColorDialog();
            cd.FullOpen = true;

            // "Background" edits the cell color, and any other target edits the text color.
            string currentCode = target == "Background" ? EditColorCode : EditTextColorCode;
            if (!string.IsNullOrEmpty(currentCode))
            {
                try
                {
                    // The stored code is parsed by the WPF converter and copied channel by
                    // channel, alpha included, into the WinForms dialog. A code that fails to
                    // parse leaves the dialog at its default color.
                    var currentWinColor = (WinMedia.Color)WinMedia.ColorConverter.ConvertFromString(currentCode);
                    cd.Color = System.Drawing.Color.FromArgb(currentWinColor.A, currentWinColor.R, currentWinColor.G, currentWinColor.B);
                }
                catch { }
            }

            if (cd.ShowDialog() == WinForms.DialogResult.OK)
            {
                var c = cd.Color;
                // The result is written as #AARRGGBB. For example, A=255, R=16, G=32, B=48 gives
                // "#FF102030", the same format the default codes use.
                var hexCode = string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
                if (target == "Background")
                    EditColorCode = hexCode;
                else
                    EditTextColorCode = hexCode;
            }
        }
    }
}
