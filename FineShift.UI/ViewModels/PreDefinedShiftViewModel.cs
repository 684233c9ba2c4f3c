/*
 * Backs a monthly grid for a selected department with one row per staff member and one cell per
 * day, where each cell holds a preferred shift type and a required flag. These cells are loaded
 * from and saved to the PreDefinedShifts table. Year, month and department come from
 * AppState.Instance and are written back to it. The constructor and LoadData set the backing
 * fields directly and then call BuildCalendar once, while later user changes go through the
 * generated change hooks, which rebuild the grid each time. ClearAll edits cells only in memory,
 * and Save replaces the month's records for the department's staff. The remaining classes are
 * display items whose computed properties turn stored codes and numbers into Japanese labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Entities;
using FineShift.UI.Views;

namespace FineShift.UI.ViewModels
{
    public partial class PreDefinedShiftViewModel : ObservableObject
    {
        /// <summary>
        /// These defaults are overwritten in the constructor by the values held in
        /// AppState.Instance.
        /// </summary>
        [ObservableProperty] private int _selectedYear = DateTime.Today.Year;
        [ObservableProperty] private int _selectedMonth = DateTime.Today.Month;
        [ObservableProperty] private int _selectedDepartmentId;

        public ObservableCollection<Department> AvailableDepartments { get; } = new();
        public ObservableCollection<ShiftType> AvailableShiftTypes { get; } = new();

        /// <summary>
        /// Gives the previous, current and next calendar year, three entries counted from today.
        /// </summary>
        public List<int> YearList { get; } = Enumerable.Range(DateTime.Today.Year - 1, 3).ToList();
        public List<int> MonthList { get; } = Enumerable.Range(1, 12).ToList();

        // CalendarView ItemsSource
        [ObservableProperty] private ObservableCollection<PreShiftRowItem> _calendarRows = new();
        [ObservableProperty] private ObservableCollection<string> _dayHeaders = new();

        public PreDefinedShiftViewModel()
        {
            LoadDepartments();
            // Assigning the backing fields skips the generated OnSelected...Changed hooks, so the
            // grid is not rebuilt and AppState is not written back once per field.
            _selectedYear = AppState.Instance.SelectedYear;
            _selectedMonth = AppState.Instance.SelectedMonth;

            // When ResolveDepartmentId returns null the current id is kept; at construction that
            // is 0, which makes BuildCalendar return without building rows.
            _selectedDepartmentId = AppState.Instance.ResolveDepartmentId(AvailableDepartments) ?? _selectedDepartmentId;

            BuildCalendar();
        }

        private void LoadDepartments()
        {
            AvailableDepartments.Clear();
            var deps = App.DbContext.Departments.OrderBy(d => d.SortOrder).ThenBy(d => d.Id).ToList();
            foreach (var d in deps) AvailableDepartments.Add(d);
        }

        private void LoadAvailableShiftTypes()
        {
            AvailableShiftTypes.Clear();
            var shifts = App.DbContext.ShiftTypes.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            foreach (var st in shifts)
            {
                // A blank list means the shift type is offered to every department.
                if (string.IsNullOrWhiteSpace(st.AllowedDepartmentIds))
                {
                    AvailableShiftTypes.Add(st);
                }
                else
                {
                    // Entries that fail to parse become -1, so "3, x,5" yields 3, -1 and 5, and
                    // only an exact match with the selected department adds the type.
                    var ids = st.AllowedDepartmentIds.Split(',').Select(s => int.TryParse(s.Trim(), out int id) ? id : -1);
                    if (ids.Contains(SelectedDepartmentId)) AvailableShiftTypes.Add(st);
                }
            }
        }

        /// <summary>
        /// Re-reads departments and the shared selection, for when the screen is shown again after
        /// another part of the app may have changed AppState.
        /// </summary>
        public void LoadData()
        {
            LoadDepartments();
            _selectedYear = AppState.Instance.SelectedYear;
            _selectedMonth = AppState.Instance.SelectedMonth;

            _selectedDepartmentId = AppState.Instance.ResolveDepartmentId(AvailableDepartments) ?? _selectedDepartmentId;
            // The fields were set without notification, so bound controls are told here, and the
            // grid is rebuilt once afterwards.
            OnPropertyChanged(nameof(SelectedYear));
            OnPropertyChanged(nameof(SelectedMonth));
            OnPropertyChanged(nameof(SelectedDepartmentId));
            BuildCalendar();
        }

        [RelayCommand] private void ClearAll()
        {
            // A cell counts as set if it has either a shift type or a required flag, even when
            // only one of the two is present.
            bool hasAnyPrefs = CalendarRows.Any(r => r.Days.Any(c => c.ShiftTypeId.HasValue || c.IsRequired.HasValue));
            if (!hasAnyPrefs)
            {
                FineShift.UI.Views.ModernDialog.ShowWarning("希望の一括クリア", "現在設定されている希望はありません。");
                return;
            }
            // Nothing is written to the database here; the cleared cells only reach it through
            // Save.
            if (!FineShift.UI.Views.ModernDialog.ShowConfirm("希望の一括クリア確認", $"{SelectedYear}年{SelectedMonth}月のすべての希望設定を画面上からクリアしますか？\n（※クリア後、「希望を保存」ボタンを押すとデータベースに反映されます）", "一括クリアする", "キャンセル")) return;
            foreach (var row in CalendarRows) foreach (var cell in row.Days) { if (cell.ShiftTypeId.HasValue || cell.IsRequired.HasValue) cell.Clear(); }
        }

        [RelayCommand] private void Save()
        {
            var startDate = new DateTime(SelectedYear, SelectedMonth, 1);
            var endDate = startDate.AddMonths(1);

            // The deletion scope is the staff currently in the department according to the
            // database, not the rows shown on screen.
            var staffIdsInDept = App.DbContext.Staffs.Where(s => s.DepartmentId == SelectedDepartmentId).Select(s => s.Id).ToList();

            // The range is half-open, from the first of the month up to but not including the
            // first of the next month, so every time on the last day is still included.
            var existing = App.DbContext.PreDefinedShifts.Where(p => p.Date >= startDate && p.Date < endDate && staffIdsInDept.Contains(p.StaffId)).ToList();
            App.DbContext.PreDefinedShifts.RemoveRange(existing);

            foreach (var row in CalendarRows)
            {
                foreach (var cell in row.Days)
                {
                    // A cell is stored only when both values are present, so a cell with a shift
                    // but no required flag is dropped, and its old record is gone after the
                    // removal above.
                    if (cell.IsRequired.HasValue && cell.ShiftTypeId.HasValue)
                    {
                        App.DbContext.PreDefinedShifts.Add(new PreDefinedShift
                        {
                            StaffId = cell.StaffId,
                            Date = cell.Date,
                            ShiftTypeId = cell.ShiftTypeId.Value,
                            IsRequired = cell.IsRequired.Value
                        });
                    }
                }
            }
            // Removals and inserts are committed together in one SaveChanges call.
            App.DbContext.SaveChanges();
            FineShift.UI.Views.ModernDialog.ShowSuccess("完了", "希望シフトを保存しました。");
        }

        /// <summary>
        /// Each hook stores the new value in AppState.Instance, the same place the constructor and
        /// LoadData read from, and rebuilds the whole grid.
        /// </summary>
        partial void OnSelectedDepartmentIdChanged(int value) { AppState.Instance.SelectedDepartmentId = value; BuildCalendar(); }
        partial void OnSelectedYearChanged(int value) { AppState.Instance.SelectedYear = value; BuildCalendar(); }
        partial void OnSelectedMonthChanged(int value) { AppState.Instance.SelectedMonth = value; BuildCalendar(); }

        private void BuildCalendar()
        {
            // With no department selected the previous rows and headers stay as they were.
            if (SelectedDepartmentId == 0)
            {
                return;
            }

            LoadAvailableShiftTypes();
            var daysInMonth = DateTime.DaysInMonth(SelectedYear, SelectedMonth);
            var headers = new List<string>();
            for (int i = 1; i <= daysInMonth; i++)
            {
                var d = new DateTime(SelectedYear, SelectedMonth, i);
                // Each header is the day number, a line break and the abbreviated weekday name in
                // the current culture.
                headers.Add($"{i}\n{d:ddd}");
            }

            var staffList = App.DbContext.Staffs.Where(s => s.DepartmentId == SelectedDepartmentId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            // This list is not filtered by department, so a saved shift that the department no
            // longer allows still shows its label.
            var shiftTypes = App.DbContext.ShiftTypes.OrderBy(st => st.SortOrder).ThenBy(st => st.Id).ToList();

            var startDate = new DateTime(SelectedYear, SelectedMonth, 1);
            var endDate = startDate.AddMonths(1);
            var staffIds = staffList.Select(s => s.Id).ToList();

            // Loaded once for the whole month so that each cell below searches this list in memory
            // instead of querying the database.
            var monthPreds = App.DbContext.PreDefinedShifts
                .Where(p => p.Date >= startDate && p.Date < endDate && staffIds.Contains(p.StaffId))
                .ToList();

            var rows = new List<PreShiftRowItem>();
            foreach (var staff in staffList)
            {
                // Stays null when the staff member has no list; otherwise unparsable entries
                // become -1 and are dropped by the filter below.
                HashSet<int>? allowedWorkingIds = null;
                if (!string.IsNullOrWhiteSpace(staff.AllowedShiftTypeIds))
                {
                    allowedWorkingIds = staff.AllowedShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.TryParse(s.Trim(), out int id) ? id : -1)
                        .Where(id => id >= 0)
                        .ToHashSet();
                }

                var row = new PreShiftRowItem
                {
                    StaffId = staff.Id,
                    StaffName = staff.Name ?? string.Empty,
                    AllowedWorkingShiftIds = allowedWorkingIds
                };

                for (int day = 1; day <= daysInMonth; day++)
                {
                    var date = new DateTime(SelectedYear, SelectedMonth, day);
                    // If two records share a staff member and date, the first one found fills the
                    // cell.
                    var existing = monthPreds.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == date.Date);

                    var cell = new PreShiftCellItem
                    {
                        StaffId = staff.Id,
                        Date = date
                    };

                    if (existing != null)
                    {
                        var st = shiftTypes.FirstOrDefault(s => s.Id == existing.ShiftTypeId);
                        cell.ShiftTypeId = existing.ShiftTypeId;
                        // The label falls back from abbreviation to name to an empty string, so a
                        // type with no abbreviation and the name "Night" shows "Night", and a
                        // missing type shows nothing.
                        cell.ShiftAbbreviation = st == null ? "" : (string.IsNullOrEmpty(st.Abbreviation) ? st.Name ?? "" : st.Abbreviation);
                        cell.IsRequired = existing.IsRequired;
                    }

                    row.Days.Add(cell);
                }
                rows.Add(row);
            }

            // Both collections are replaced rather than edited, so each generated property raises
            // a single change notification.
            DayHeaders = new ObservableCollection<string>(headers);
            CalendarRows = new ObservableCollection<PreShiftRowItem>(rows);
        }
    }

    // -------------------------------------------------------------
    // 1. 自動設定条件（必須人数・休暇数）
    // -------------------------------------------------------------
    public class ShiftDemandItemViewModel : ObservableObject
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public string ApplyDays { get; set; } = string.Empty;
        public string TargetShiftTypeIds { get; set; } = string.Empty;
        public string ShiftTypeNames { get; set; } = string.Empty;
        public int MinCount { get; set; }
        public int MaxCount { get; set; }
        public string RequiredRoles { get; set; } = string.Empty;
        public int Priority { get; set; } = 10;
        public string ApplyDaysDisplay
        {
            get
            {
                // A blank value is shown as "全日" rather than as an empty list.
                if (string.IsNullOrWhiteSpace(ApplyDays)) return "全日";
                // Tokens are trimmed and mapped one by one, and unknown tokens pass through
                // unchanged, so "Mon, Holiday, X" becomes "月,祝,X".
                var days = ApplyDays.Split(',').Select(p => p.Trim()).Select(p => p switch
                {
                    "Mon" => "月",
                    "Tue" => "火",
                    "Wed" => "水",
                    "Thu" => "木",
                    "Fri" => "金",
                    "Sat" => "土",
                    "Sun" => "日",
                    "Holiday" => "祝",
                    "BeforeMon" => "月前",
                    "BeforeTue" => "火前",
                    "BeforeWed" => "水前",
                    "BeforeThu" => "木前",
                    "BeforeFri" => "金前",
                    "BeforeSat" => "土前",
                    "BeforeSun" => "日前",
                    "BeforeHoliday" => "祝前",
                    _ => p
                });
                return string.Join(",", days);
            }
        }

        // 画面用表示プロパティ
        public string Summary => $"{ApplyDaysDisplay} | {ShiftTypeNames} | {MinCount}〜{MaxCount}名 | 役割:{RequiredRoles} | 強度:{Priority}";
    }

    // -------------------------------------------------------------
    // 2. 翌日シフト制限条件（一緒に設定した直後の休暇等）
    // -------------------------------------------------------------
    public class ShiftNextDayRuleItemViewModel : ObservableObject
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public string TargetRole { get; set; } = "全員";
        public int PrecedingShiftTypeId { get; set; }
        public string PrecedingShiftTypeName { get; set; } = string.Empty;

        // 複数ターゲット片の CSV 文字列（新機能用）
        public string RequiredNextShiftTypeIds { get; set; } = string.Empty;

        // 旧単一キー用プロパティ（互換性維持用）
        public int RequiredNextShiftTypeId { get; set; }

        public string TargetNextShiftTypeNames { get; set; } = string.Empty;
        public int Priority { get; set; } = 10;
        public bool IsForbidden { get; set; }
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 複数ターゲット ID リストを取得する
        /// </summary>
        public List<int> GetTargetNextShiftTypeIds()
        {
            // A non-blank CSV takes precedence even when it yields no valid ids, in which case the
            // result is empty and RequiredNextShiftTypeId is ignored.
            if (!string.IsNullOrWhiteSpace(RequiredNextShiftTypeIds))
            {
                // Ids of zero or less and repeats are removed, so "3,3,x,0" gives the single id 3.
                return RequiredNextShiftTypeIds
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), out int id) ? id : -1)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
            }
            // The single id is used only when the CSV is blank and the id is positive.
            if (RequiredNextShiftTypeId > 0)
            {
                return new List<int> { RequiredNextShiftTypeId };
            }
            return new List<int>();
        }

        public string RuleTypeDisplay => IsForbidden ? "禁止(NG)" : "必須";
        public string PatternDisplay => IsForbidden
            ? $"「{PrecedingShiftTypeName}」➔ 翌日「{TargetNextShiftTypeNames}」禁止(NG)"
            : $"「{PrecedingShiftTypeName}」➔ 翌日「{TargetNextShiftTypeNames}」必須";

        // 画面用表示プロパティ（強度10以上は「10（絶対）」として表示）
        public string PriorityDisplay
        {
            get
            {
                // Any value of 10 or more shows as 10, so Priority 12 on a forbidden rule displays
                // "10 (絶対禁止)".
                if (Priority < 10) return $"{Priority}";
                return IsForbidden ? "10 (絶対禁止)" : "10 (絶対必須)";
            }
        }
    }

    // -------------------------------------------------------------
    // 3. シフト組合せ制約（夜勤連続禁止等）
    // -------------------------------------------------------------
    public class ShiftSequenceConstraintRuleItemViewModel : ObservableObject
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public string TargetRole { get; set; } = "全員";
        public int ShiftTypeId1 { get; set; }
        public string ShiftTypeName1 { get; set; } = string.Empty;
        public int? ShiftTypeId2 { get; set; }
        public string ShiftTypeName2 { get; set; } = string.Empty;
        public int? AvoidConsecutiveCount { get; set; }
        public int AvoidPriority { get; set; } = 5;
        public int? NgConsecutiveCount { get; set; }
        public int NgPriority { get; set; } = 10;
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// An empty second name shows the single shift; otherwise the pair is shown with an arrow
        /// between them.
        /// </summary>
        public string PatternDisplay => string.IsNullOrEmpty(ShiftTypeName2) ? $"「{ShiftTypeName1}」" : $"「{ShiftTypeName1} ➔ {ShiftTypeName2}」";
        /// <summary>
        /// A null, zero or negative count shows "なし", and the priority is shown only when the count
        /// is positive.
        /// </summary>
        public string AvoidDisplay => (AvoidConsecutiveCount ?? 0) > 0 ? $"{AvoidConsecutiveCount}連続 (強度: {AvoidPriority})" : "なし";
        /// <summary>
        /// The suffix "/絶対NG" is added when NgPriority is 10 or more, so a count of 3 at priority
        /// 10 shows "3連続 (強度: 10/絶対NG)".
        /// </summary>
        public string NgDisplay => (NgConsecutiveCount ?? 0) > 0 ? $"{NgConsecutiveCount}連続 (強度: {NgPriority}{(NgPriority >= 10 ? "/絶対NG" : "")})" : "なし";
    }

    // 勤務制約のターゲットアイテム
    public class CombinationTargetItem
    {
        /// <summary>"Staff" または "Role"</summary>
        public string TargetType { get; set; } = "Staff";
        /// <summary>
        /// StaffId and RoleName are independent settable values; nothing in this class ties either
        /// of them to TargetType.
        /// </summary>
        public int StaffId { get; set; }
        public string RoleName { get; set; } = string.Empty;
        /// <summary>表示名</summary>
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>重複防止キー</summary>
        public string Key { get; set; } = string.Empty;
    }
    // 制約種別コンボボックスアイテム
    public class CombinationConstraintTypeItem
    {
        public string Value { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty; // 表示名
    }
}
