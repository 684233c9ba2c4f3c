using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Entities;
using FineShift.UI.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FineShift.UI.ViewModels
{
    // ===== 集計設定アイテムViewModel =====
    public class ShiftSummarySettingItemViewModel : ObservableObject
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TargetShiftTypeIds { get; set; } = string.Empty;
        public string TargetShiftTypeNames { get; set; } = string.Empty;
        public int DepartmentId { get; set; }
    }

    // ===== 集計カウント対象チェックアイテム =====
    public partial class SummaryShiftTypeCheckItem : ObservableObject
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        [ObservableProperty] private bool _isSelected;
    }

    // ===== 休日管理ViewModel =====
    public partial class HolidayViewModel : ObservableObject
    {
        [ObservableProperty] private ObservableCollection<Holiday> _holidays = new();
        [ObservableProperty] private Holiday? _selectedHoliday;
        [ObservableProperty] private DateTime _editDate = DateTime.Today;
        [ObservableProperty] private string _editName = string.Empty;
        [ObservableProperty] private bool _editIsActive = true;

        public HolidayViewModel()
        {
            LoadHolidays();
        }

        public void LoadData() => LoadHolidays();

        private void LoadHolidays()
        {
            // Replaces the whole collection instead of editing it in place, so bindings get a
            // fresh list sorted by date.
            var list = App.DbContext.Holidays.OrderBy(h => h.Date).ToList();
            Holidays = new ObservableCollection<Holiday>(list);
        }

        partial void OnSelectedHolidayChanged(Holiday? value)
        {
            // A null selection leaves the edit fields unchanged, so AddNew has to reset them
            // itself.
            if (value == null) return;
            EditDate = value.Date;
            EditName = value.Name ?? string.Empty;
            EditIsActive = value.IsActive;
        }

        [RelayCommand]
        private void AddNew()
        {
            // With no selection, Save takes the insert branch instead of overwriting an existing
            // holiday.
            SelectedHoliday = null;
            EditDate = DateTime.Today;
            EditName = string.Empty;
            EditIsActive = true;
        }

        [RelayCommand]
        private void Save()
        {
            // A name that is empty or only whitespace is rejected, and nothing is written.
            if (string.IsNullOrWhiteSpace(EditName))
            {
                ModernDialog.ShowWarning("入力エラー", "休日名（祝日名など）を入力してください。", "閉じる", null);
                return;
            }

            if (SelectedHoliday == null)
            {
                // Only the date part of EditDate is stored; any time of day is dropped here and on
                // update.
                var newHoliday = new Holiday
                {
                    Date = EditDate.Date,
                    Name = EditName,
                    IsActive = EditIsActive
                };
                App.DbContext.Holidays.Add(newHoliday);
            }
            else
            {
                SelectedHoliday.Date = EditDate.Date;
                SelectedHoliday.Name = EditName;
                SelectedHoliday.IsActive = EditIsActive;
                // Marking the entity Modified makes SaveChanges write every column of this row.
                App.DbContext.Entry(SelectedHoliday).State = System.Data.Entity.EntityState.Modified;
            }

            App.DbContext.SaveChanges();
            // Reloads so a new or re-dated holiday appears in date order.
            LoadHolidays();
            ModernDialog.ShowSuccess("完了", "保存しました。", "閉じる", null);
        }

        [RelayCommand]
        private void Delete()
        {
            if (SelectedHoliday == null) return;

            bool confirm = ModernDialog.ShowConfirm(
                "休日の削除確認",
                $"「{SelectedHoliday.Name}」を削除しますか？",
                "削除する",
                "キャンセル",
                true,
                null);

            if (confirm)
            {
                App.DbContext.Holidays.Remove(SelectedHoliday);
                App.DbContext.SaveChanges();
                LoadHolidays();
                // Cleared after the reload because the deleted entity is no longer in the list.
                SelectedHoliday = null;
            }
        }
    }
}
