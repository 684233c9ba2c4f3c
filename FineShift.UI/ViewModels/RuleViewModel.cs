/*
 * Backs two settings screens: a holiday calendar and a department's scheduling rules, both read
 * from and written to the shared App.DbContext. HolidayViewModel keeps a date-sorted list and an
 * edit form. Selecting a row copies it into the form, and Save inserts or updates depending on
 * whether a row is selected. RuleViewModel fills its pickers and lists for the selected department
 * in LoadRules. Each Add command validates the form, writes one entity through AddRow and
 * refreshes only the lists. Changing the department reloads everything, while changing the year or
 * month reloads only the monthly holiday count, and every selection change is copied into
 * AppState.Instance.
 */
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
        /// <summary>
        /// Primary key of the ShiftSummarySetting row; the rule screen's Delete finds the entity by
        /// this value.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Comma-separated shift type ids as stored, for example "3,5". TargetShiftTypeNames is the
        /// display form that LoadRuleLists builds from them.
        /// </summary>
        public string TargetShiftTypeIds { get; set; } = string.Empty;
        public string TargetShiftTypeNames { get; set; } = string.Empty;
        public int DepartmentId { get; set; }
    }

    // ===== 集計カウント対象チェックアイテム =====
    public partial class SummaryShiftTypeCheckItem : ObservableObject
    {
        /// <summary>
        /// Shift type id; AddSummarySetting collects the ids of the items whose IsSelected is true.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The generated IsSelected property raises change notifications for the bound check box.
        /// LoadRules builds new items, so every selection starts out false after a department
        /// change.
        /// </summary>
        [ObservableProperty] private bool _isSelected;
    }

    // ===== 休日管理ViewModel =====
    public partial class HolidayViewModel : ObservableObject
    {
        /// <summary>
        /// Replaced as a whole by LoadHolidays rather than edited, so the view must bind to the
        /// property and not keep the old collection.
        /// </summary>
        [ObservableProperty] private ObservableCollection<Holiday> _holidays = new();
        /// <summary>
        /// Null means the form describes a new holiday; any other value is the tracked entity that
        /// Save overwrites.
        /// </summary>
        [ObservableProperty] private Holiday? _selectedHoliday;
        /// <summary>
        /// Only the date part is saved, so a time of day set here has no effect.
        /// </summary>
        [ObservableProperty] private DateTime _editDate = DateTime.Today;
        [ObservableProperty] private string _editName = string.Empty;
        [ObservableProperty] private bool _editIsActive = true;

        /// <summary>
        /// Queries the database during construction, so App.DbContext has to be usable before this
        /// view model is created.
        /// </summary>
        public HolidayViewModel()
        {
            LoadHolidays();
        }

        /// <summary>
        /// Only the list is re-read; SelectedHoliday and the edit fields keep their current values.
        /// </summary>
        public void LoadData() => LoadHolidays();

        private void LoadHolidays()
        {
            // Replaces the whole collection instead of editing it in place, so bindings get a
            // fresh list sorted by date.
            var list = App.DbContext.Holidays.OrderBy(h => h.Date).ToList();
            Holidays = new ObservableCollection<Holiday>(list);
        }

        /// <summary>
        /// Generated hook that runs after SelectedHoliday changes and copies the chosen holiday
        /// into the three edit fields.
        /// </summary>
        partial void OnSelectedHolidayChanged(Holiday? value)
        {
            // A null selection leaves the edit fields unchanged, so AddNew has to reset them
            // itself.
            if (value == null) return;
            EditDate = value.Date;
            // A null name becomes an empty string, so EditName is never null and Save's whitespace
            // check works on it.
            EditName = value.Name ?? string.Empty;
            EditIsActive = value.IsActive;
        }

        /// <summary>
        /// Clears the selection first, then resets the fields. Clearing them in the other order
        /// would not matter, because a null selection leaves the fields alone.
        /// </summary>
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

        /// <summary>
        /// Validates, then inserts or updates in a single SaveChanges, reloads the list and reports
        /// success.
        /// </summary>
        [RelayCommand]
        private void Save()
        {
            // A name that is empty or only whitespace is rejected, and nothing is written.
            if (string.IsNullOrWhiteSpace(EditName))
            {
                ModernDialog.ShowWarning("入力エラー", "休日名（祝日名など）を入力してください。", "閉じる", null);
                return;
            }

            // The branch depends only on the selection: after AddNew it is null, after picking a
            // row it is that row's entity.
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
                // These edits change the entity object itself, so the shown row reflects them even
                // before the reload below.
                SelectedHoliday.Date = EditDate.Date;
                SelectedHoliday.Name = EditName;
                SelectedHoliday.IsActive = EditIsActive;
                // Marking the entity Modified makes SaveChanges write every column of this row.
                App.DbContext.Entry(SelectedHoliday).State = System.Data.Entity.EntityState.Modified;
            }

            // If SaveChanges throws, the reload and the success dialog below are skipped.
            App.DbContext.SaveChanges();
            // Reloads so a new or re-dated holiday appears in date order.
            LoadHolidays();
            // Reached only after the write succeeded and the list was reloaded.
            ModernDialog.ShowSuccess("完了", "保存しました。", "閉じる", null);
        }

        /// <summary>
        /// Deletes the selected holiday after the user confirms; without a selection it returns at
        /// once.
        /// </summary>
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

            // On cancel nothing is removed and the selection stays.
            if (confirm)
            {
                // Remove only marks the entity; the row leaves the database at the SaveChanges on
                // the next line.
                App.DbContext.Holidays.Remove(SelectedHoliday);
                App.DbContext.SaveChanges();
                LoadHolidays();
                // Cleared after the reload because the deleted entity is no longer in the list.
                SelectedHoliday = null;
            }
        }
    }

    // ===== ルール設定ViewModel =====
    public partial class RuleViewModel : ObservableObject
    {
        // ソルバーが読む曜日キー。先頭8個（曜日と祝日）の後に前日指定が続く
        private static readonly string[] DayKeys = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun", "Holiday", "BeforeMon", "BeforeTue", "BeforeWed", "BeforeThu", "BeforeFri", "BeforeSat", "BeforeSun", "BeforeHoliday" };
        /// <summary>
        /// Label used as the first entry of every role picker and as the default of every role
        /// field. Role fields pass through RoleValue before saving, which turns this label into an
        /// empty string.
        /// </summary>
        private const string AllRoles = "全員";

        /// <summary>
        /// Setting the property, not the field, runs OnSelectedDepartmentIdChanged and reloads
        /// everything for the new department.
        /// </summary>
        [ObservableProperty] private int _selectedDepartmentId;
        /// <summary>
        /// Together with SelectedMonth, picks the DepartmentMonthlyHoliday row shown in
        /// MonthlyHolidayCount.
        /// </summary>
        [ObservableProperty] private int _selectedYear;
        [ObservableProperty] private int _selectedMonth;
        public ObservableCollection<Department> AvailableDepartments { get; } = new();
        /// <summary>
        /// Three years centred on today: if the current year is Y, the list is Y-1, Y and Y+1.
        /// </summary>
        public List<int> YearList { get; } = Enumerable.Range(DateTime.Today.Year - 1, 3).ToList();
        public List<int> MonthList { get; } = Enumerable.Range(1, 12).ToList();

        // ===== 選択肢 =====
        [ObservableProperty] private List<ShiftType> _availableShiftTypes = new();
        // Id 0 の先頭項目は「指定なし」で、保存時に null になる
        [ObservableProperty] private List<ShiftType> _optionalShiftTypes = new();
        /// <summary>
        /// The placeholder with Id 0 lets the picker show "no staff". StaffName in LoadRuleLists
        /// also searches this list, so an id of 0 shows the placeholder text.
        /// </summary>
        [ObservableProperty] private List<Staff> _optionalStaffs = new();
        /// <summary>
        /// "全員" first, then the distinct trimmed roles of the department's staff in sorted order.
        /// </summary>
        [ObservableProperty] private List<string> _availableRoles = new();
        /// <summary>
        /// Staff members first, then roles; each entry carries the Key that AddCombinationRule
        /// compares.
        /// </summary>
        [ObservableProperty] private List<CombinationTargetItem> _combinationTargets = new();
        /// <summary>
        /// Rebuilt in LoadRules from all shift types; AddDemand reads the Ids of the checked
        /// entries.
        /// </summary>
        [ObservableProperty] private List<ShiftTypeCheckItem> _demandShiftTypeItems = new();
        [ObservableProperty] private List<ShiftTypeCheckItem> _nextDayShiftTypeItems = new();
        [ObservableProperty] private List<SummaryShiftTypeCheckItem> _summaryShiftTypeItems = new();
        /// <summary>
        /// Uses all 16 day keys, so demands can also target the day before a weekday or holiday.
        /// </summary>
        public ObservableCollection<DayCheckItem> DemandDayItems { get; } = CreateDayItems(DayKeys.Length);
        public ObservableCollection<DayCheckItem> ConstraintDayItems { get; } = CreateDayItems(DayKeys.Length);
        /// <summary>
        /// Only the first 8 keys (Mon to Sun and Holiday); the "Before" keys are not offered for
        /// department-wide holidays.
        /// </summary>
        public ObservableCollection<DayCheckItem> AllStaffHolidayDayItems { get; } = CreateDayItems(8);
        /// <summary>
        /// Two options, forbidden and required. Their labels come from a throwaway item view model,
        /// so the picker text matches the text shown in the rule list.
        /// </summary>
        public List<NextDayRuleTypeItem> NextDayRuleTypes { get; } = new[] { true, false }
            .Select(f => new NextDayRuleTypeItem { IsForbidden = f, Display = new ShiftNextDayRuleItemViewModel { IsForbidden = f }.RuleTypeDisplay }).ToList();
        /// <summary>
        /// Same technique: each value's label is taken from
        /// CombinationRuleItemViewModel.ConstraintTypeDisplay.
        /// </summary>
        public List<CombinationConstraintTypeItem> CombinationConstraintTypes { get; } = new[] { "AvoidTogether", "RequireTogether" }
            .Select(v => new CombinationConstraintTypeItem { Value = v, Display = new CombinationRuleItemViewModel { ConstraintType = v }.ConstraintTypeDisplay }).ToList();
        /// <summary>
        /// Labels come from FairnessRuleItemViewModel.RuleTypeLabel for each of the two rule types.
        /// </summary>
        public List<FairRuleTypeItem> FairRuleTypes { get; } = new[] { "ShiftTypeCount", "WeekendHoliday" }
            .Select(v => new FairRuleTypeItem { Value = v, Display = new FairnessRuleItemViewModel { RuleType = v }.RuleTypeLabel }).ToList();

        // ===== 一覧 =====
        [ObservableProperty] private List<ShiftDemandItemViewModel> _demands = new();
        /// <summary>
        /// Like the other lists, replaced as a whole by LoadRuleLists after every load, add or
        /// delete.
        /// </summary>
        [ObservableProperty] private List<ShiftNextDayRuleItemViewModel> _nextDayRules = new();
        [ObservableProperty] private List<ShiftSequenceConstraintRuleItemViewModel> _sequenceRules = new();
        [ObservableProperty] private List<CombinationRuleItemViewModel> _combinationRules = new();
        [ObservableProperty] private List<SkillMixRuleItemViewModel> _skillMixRules = new();
        [ObservableProperty] private List<StaffShiftLimitRuleItemViewModel> _staffShiftLimitRules = new();
        [ObservableProperty] private List<FairnessRuleItemViewModel> _fairnessRules = new();
        [ObservableProperty] private List<StaffShiftConstraintItemViewModel> _staffShiftConstraints = new();
        /// <summary>
        /// The only list loaded with an explicit order: SortOrder, then Id.
        /// </summary>
        [ObservableProperty] private List<ShiftSummarySettingItemViewModel> _summarySettings = new();

        // ===== 入力欄 =====
        // 必須人数・休暇数
        [ObservableProperty] private int _demandMinCount = 1;
        [ObservableProperty] private int _demandMaxCount = 1;
        [ObservableProperty] private string _demandRequiredRole = AllRoles;
        [ObservableProperty] private int _demandPriority = 10;
        /// <summary>
        /// Not part of any rule list; LoadMonthlyHoliday fills it for the current department, year
        /// and month.
        /// </summary>
        [ObservableProperty] private int _monthlyHolidayCount = 8;
        // 翌日シフト制限
        [ObservableProperty] private int _nextDayPrecedingShiftTypeId;
        [ObservableProperty] private bool _nextDayIsForbidden = true;
        [ObservableProperty] private string _nextDayTargetRole = AllRoles;
        [ObservableProperty] private int _nextDayPriority = 10;
        // 連続パターン制限
        [ObservableProperty] private int _sequenceShiftTypeId1;
        /// <summary>
        /// Optional; 0 is stored as null, which gives a single-shift-type rule.
        /// </summary>
        [ObservableProperty] private int _sequenceShiftTypeId2;
        [ObservableProperty] private string _sequenceTargetRole = AllRoles;
        /// <summary>
        /// A value of 0 or less is stored as null, meaning no avoid threshold; the same applies to
        /// SequenceNgCount.
        /// </summary>
        [ObservableProperty] private int _sequenceAvoidCount;
        [ObservableProperty] private int _sequenceAvoidPriority = 5;
        [ObservableProperty] private int _sequenceNgCount;
        [ObservableProperty] private int _sequenceNgPriority = 10;
        // 組合せ制約
        [ObservableProperty] private CombinationTargetItem? _combinationTargetA;
        [ObservableProperty] private CombinationTargetItem? _combinationTargetB;
        /// <summary>
        /// Holds one of the two values offered in CombinationConstraintTypes.
        /// </summary>
        [ObservableProperty] private string _combinationConstraintType = "AvoidTogether";
        /// <summary>
        /// 0 is stored as a null ShiftTypeId.
        /// </summary>
        [ObservableProperty] private int _combinationShiftTypeId;
        [ObservableProperty] private int _combinationPriority = 10;
        // スキルミックス
        [ObservableProperty] private string _skillMixRole = AllRoles;
        [ObservableProperty] private int _skillMixMinCount = 1;
        [ObservableProperty] private int _skillMixShiftTypeId;
        [ObservableProperty] private int _skillMixPriority = 10;
        // 勤務回数制限
        [ObservableProperty] private int _limitStaffId;
        [ObservableProperty] private string _limitTargetSkill = AllRoles;
        [ObservableProperty] private int _limitShiftTypeId;
        [ObservableProperty] private int _limitMinCount;
        /// <summary>
        /// 99 is the default for the upper bounds, so a fresh form limits only what the user
        /// changes.
        /// </summary>
        [ObservableProperty] private int _limitMaxCount = 99;
        [ObservableProperty] private int _limitMinConsecutiveDays = 1;
        [ObservableProperty] private int _limitMaxConsecutiveDays = 99;
        [ObservableProperty] private int _limitMaxConsecutiveSets = 99;
        [ObservableProperty] private int _limitPriority = 5;
        // 平準化
        [ObservableProperty] private string _fairRuleType = "ShiftTypeCount";
        [ObservableProperty] private int _fairShiftTypeId;
        [ObservableProperty] private string _fairTargetRole = AllRoles;
        [ObservableProperty] private int _fairPriority = 5;
        // 役割別勤務制限
        [ObservableProperty] private string _constraintTargetRole = AllRoles;
        [ObservableProperty] private int _constraintShiftTypeId;
        /// <summary>
        /// Starts false, so a new role constraint is a prohibition unless the user ticks it.
        /// </summary>
        [ObservableProperty] private bool _constraintIsAllowed;
        // 集計設定
        [ObservableProperty] private string _summaryName = string.Empty;
        // 連勤・連休（部署に1件）
        [ObservableProperty] private int _maxConsecutiveWorkDays;
        [ObservableProperty] private int _minConsecutiveWorkDays;
        [ObservableProperty] private int _maxConsecutiveHolidayDays;
        [ObservableProperty] private int _minConsecutiveHolidayDays;
        [ObservableProperty] private int _consecutivePriority;

        /// <summary>
        /// Loads the departments and all rules at construction, so App.DbContext must be ready.
        /// </summary>
        public RuleViewModel()
        {
            LoadData();
        }

        /// <summary>
        /// Refills the department list, restores the saved year, month and department, then loads
        /// the rules once.
        /// </summary>
        public void LoadData()
        {
            AvailableDepartments.Clear();
            // Clears and refills the same instance, because the property is read-only and the view
            // binds to it.
            foreach (var d in App.DbContext.Departments.OrderBy(d => d.SortOrder).ThenBy(d => d.Id).ToList()) AvailableDepartments.Add(d);
            // Backing fields are assigned so the change handlers do not reload before the
            // department is chosen, as in PreDefinedShiftViewModel.
            _selectedYear = AppState.Instance.SelectedYear;
            _selectedMonth = AppState.Instance.SelectedMonth;
            // If AppState resolves no department, the current id is kept, which is 0 on the first
            // load.
            _selectedDepartmentId = AppState.Instance.ResolveDepartmentId(AvailableDepartments) ?? _selectedDepartmentId;
            // These notifications make the view show the values written straight to the backing
            // fields.
            OnPropertyChanged(nameof(SelectedYear));
            OnPropertyChanged(nameof(SelectedMonth));
            OnPropertyChanged(nameof(SelectedDepartmentId));
            LoadRules();
        }

        /// <summary>
        /// Stores the choice in AppState and reloads the pickers, lists, department rule and
        /// monthly holiday count.
        /// </summary>
        partial void OnSelectedDepartmentIdChanged(int value) { AppState.Instance.SelectedDepartmentId = value; LoadRules(); }
        /// <summary>
        /// A year change affects only the monthly holiday count, so the rule lists are not
        /// reloaded.
        /// </summary>
        partial void OnSelectedYearChanged(int value) { AppState.Instance.SelectedYear = value; LoadMonthlyHoliday(); }
        partial void OnSelectedMonthChanged(int value) { AppState.Instance.SelectedMonth = value; LoadMonthlyHoliday(); }

        /// <summary>
        /// Builds check items for the first count day keys; count 8 gives Mon through Holiday.
        /// Labels come from ShiftDemandItemViewModel.ApplyDaysDisplay, so they match the day text
        /// in the lists.
        /// </summary>
        private static ObservableCollection<DayCheckItem> CreateDayItems(int count) =>
            new(DayKeys.Take(count).Select(k => new DayCheckItem { Key = k, Label = new ShiftDemandItemViewModel { ApplyDays = k }.ApplyDaysDisplay }));

        // 「全員」は空文字として保存する（空文字は全スタッフ対象）
        private static string RoleValue(string? role) => role == null || role == AllRoles ? string.Empty : role;
        /// <summary>
        /// Reverse of RoleValue: null, empty or whitespace shows as "全員", and any other role is
        /// shown as stored.
        /// </summary>
        private static string RoleLabel(string? role) => string.IsNullOrWhiteSpace(role) ? AllRoles : role;

        /// <summary>
        /// Shows the warning only when the condition holds and returns the condition, so callers
        /// can write if (WarnIf(...)) return;.
        /// </summary>
        private static bool WarnIf(bool condition, string message)
        {
            if (condition) ModernDialog.ShowWarning("入力エラー", message);
            return condition;
        }

        /// <summary>
        /// Loads everything for the selected department. The pickers are filled first, because
        /// LoadRuleLists looks names up in them.
        /// </summary>
        private void LoadRules()
        {
            int deptId = SelectedDepartmentId;
            // Shift types are not filtered by department; every shift type is offered.
            var shiftTypes = App.DbContext.ShiftTypes.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            // Only staff of the selected department appear in the staff pickers and combination
            // targets.
            var staffs = App.DbContext.Staffs.Where(s => s.DepartmentId == deptId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            // Splits each staff member's comma-separated roles, trims them, drops blanks and
            // duplicates and sorts them; " A, B,,A" yields A and B.
            var roles = staffs.SelectMany(s => (s.Roles ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                              .Select(r => r.Trim()).Where(r => r.Length > 0).Distinct().OrderBy(r => r).ToList();

            AvailableShiftTypes = shiftTypes;
            // Id 0 is a placeholder that the Add commands turn into null or reject.
            OptionalShiftTypes = new[] { new ShiftType { Id = 0, Name = "（指定なし）" } }.Concat(shiftTypes).ToList();
            OptionalStaffs = new[] { new Staff { Id = 0, Name = "（指定なし）" } }.Concat(staffs).ToList();
            AvailableRoles = new[] { AllRoles }.Concat(roles).ToList();
            // The combination item builds the same display and key the rule list shows.
            CombinationTargets = staffs.Select(s => new CombinationRuleItemViewModel { TargetTypeA = "Staff", StaffIdA = s.Id, StaffNameA = s.Name })
                .Concat(roles.Select(r => new CombinationRuleItemViewModel { TargetTypeA = "Role", RoleA = r }))
                .Select(c => new CombinationTargetItem { TargetType = c.TargetTypeA, StaffId = c.StaffIdA, RoleName = c.RoleA, DisplayName = c.TargetDisplayA, Key = c.KeyA })
                .ToList();
            // New check items each time, so checked shift types are cleared whenever the
            // department changes.
            DemandShiftTypeItems = shiftTypes.Select(s => new ShiftTypeCheckItem { Id = s.Id, Name = s.Name }).ToList();
            NextDayShiftTypeItems = shiftTypes.Select(s => new ShiftTypeCheckItem { Id = s.Id, Name = s.Name }).ToList();
            SummaryShiftTypeItems = shiftTypes.Select(s => new SummaryShiftTypeCheckItem { Id = s.Id, Name = s.Name }).ToList();
            // Must run after AvailableShiftTypes and OptionalStaffs are set, since its name
            // lookups read those lists.
            LoadRuleLists();

            // The solver reads the department's first row. Until one is saved, the entity
            // defaults fill the form.
            var limit = App.DbContext.ConsecutiveLimitRules.FirstOrDefault(r => r.DepartmentId == deptId) ?? new ConsecutiveLimitRule();
            // Assigned through the properties so the view updates.
            MaxConsecutiveWorkDays = limit.MaxConsecutiveWorkDays;
            MinConsecutiveWorkDays = limit.MinConsecutiveWorkDays;
            MaxConsecutiveHolidayDays = limit.MaxConsecutiveHolidayDays;
            MinConsecutiveHolidayDays = limit.MinConsecutiveHolidayDays;
            ConsecutivePriority = limit.Priority;
            // With no row the pattern is "", which splits into one empty key that matches nothing,
            // so every day is unchecked.
            var holidayDays = (App.DbContext.AllStaffHolidayRules.FirstOrDefault(r => r.DepartmentId == deptId)?.DayPattern ?? "").Split(',').Select(p => p.Trim()).ToList();
            // The existing items are updated in place rather than replaced.
            foreach (var item in AllStaffHolidayDayItems) item.IsSelected = holidayDays.Contains(item.Key);

            // Runs last so the monthly count matches the newly chosen department.
            LoadMonthlyHoliday();
        }

        /// <summary>
        /// Reloads only the rule lists, so the pickers and form entries stay as they are after an
        /// add or a delete.
        /// </summary>
        private void LoadRuleLists()
        {
            // Captured once so every list below uses the same department.
            int deptId = SelectedDepartmentId;
            // A null id shows "（指定なし）", and an id missing from AvailableShiftTypes shows "ID:" and
            // the number, for example "ID:42". That list has no Id 0 entry, so 0 also shows as
            // "ID:0".
            string ShiftName(int? id) => id == null ? "（指定なし）" : AvailableShiftTypes.FirstOrDefault(s => s.Id == id)?.Name ?? $"ID:{id}";
            // Ids are parsed as the solver parses them; entries that do not parse are skipped.
            string ShiftNames(IEnumerable<string> ids) => string.Join(",", ids.Select(s => int.TryParse(s.Trim(), out var id) ? id : -1).Where(id => id >= 0).Select(id => ShiftName(id)));
            // Looks in OptionalStaffs, so 0 shows "（指定なし）" and a staff member from another
            // department shows "ID:" and the number.
            string StaffName(int id) => OptionalStaffs.FirstOrDefault(s => s.Id == id)?.Name ?? $"ID:{id}";

            // ToList runs the query before Select, so the local name functions are called in
            // memory and are not sent to the database.
            Demands = App.DbContext.ShiftDemands.Where(r => r.DepartmentId == deptId).ToList().Select(r => new ShiftDemandItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId, ApplyDays = r.ApplyDays, TargetShiftTypeIds = r.TargetShiftTypeIds,
                ShiftTypeNames = ShiftNames(r.TargetShiftTypeIds.Split(',')), MinCount = r.MinCount, MaxCount = r.MaxCount,
                RequiredRoles = RoleLabel(r.RequiredRoles), Priority = r.Priority
            }).ToList();
            // The next-shift names come from GetTargetNextShiftTypeIds, converted to strings and
            // passed through the same ShiftNames parser.
            NextDayRules = App.DbContext.ShiftNextDayRules.Where(r => r.DepartmentId == deptId).ToList().Select(r => new ShiftNextDayRuleItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId, TargetRole = RoleLabel(r.TargetRole),
                PrecedingShiftTypeId = r.PrecedingShiftTypeId, PrecedingShiftTypeName = ShiftName(r.PrecedingShiftTypeId),
                RequiredNextShiftTypeIds = r.RequiredNextShiftTypeIds, RequiredNextShiftTypeId = r.RequiredNextShiftTypeId,
                TargetNextShiftTypeNames = ShiftNames(r.GetTargetNextShiftTypeIds().Select(id => id.ToString())),
                Priority = r.Priority, IsForbidden = r.IsForbidden, Description = r.Description
            }).ToList();
            SequenceRules = App.DbContext.ShiftSequenceConstraintRules.Where(r => r.DepartmentId == deptId).ToList().Select(r => new ShiftSequenceConstraintRuleItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId, TargetRole = RoleLabel(r.TargetRole),
                ShiftTypeId1 = r.ShiftTypeId1, ShiftTypeName1 = ShiftName(r.ShiftTypeId1),
                // An empty second name makes PatternDisplay show a single shift type.
                ShiftTypeId2 = r.ShiftTypeId2, ShiftTypeName2 = r.ShiftTypeId2.HasValue ? ShiftName(r.ShiftTypeId2) : string.Empty,
                AvoidConsecutiveCount = r.AvoidConsecutiveCount, AvoidPriority = r.AvoidPriority,
                NgConsecutiveCount = r.NgConsecutiveCount, NgPriority = r.NgPriority, Description = r.Description
            }).ToList();
            // Staff names are looked up for both sides whatever the target type; the item view
            // model decides what to display.
            CombinationRules = App.DbContext.CombinationRules.Where(r => r.DepartmentId == deptId).ToList().Select(r => new CombinationRuleItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId,
                TargetTypeA = r.TargetTypeA, StaffIdA = r.StaffIdA, RoleA = r.RoleA, StaffNameA = StaffName(r.StaffIdA),
                TargetTypeB = r.TargetTypeB, StaffIdB = r.StaffIdB, RoleB = r.RoleB, StaffNameB = StaffName(r.StaffIdB),
                ShiftTypeId = r.ShiftTypeId, ShiftTypeName = ShiftName(r.ShiftTypeId), ConstraintType = r.ConstraintType, Priority = r.Priority
            }).ToList();
            // TargetRoleOrSkill is shown as stored, without RoleLabel, because the add command
            // never saves it empty.
            SkillMixRules = App.DbContext.SkillMixRules.Where(r => r.DepartmentId == deptId).ToList().Select(r => new SkillMixRuleItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId, TargetRoleOrSkill = r.TargetRoleOrSkill, MinRequiredCount = r.MinRequiredCount,
                ShiftTypeId = r.ShiftTypeId, ShiftTypeName = ShiftName(r.ShiftTypeId), IsHardConstraint = r.IsHardConstraint, Priority = r.Priority
            }).ToList();
            // A null StaffId shows "（指定なし）" without a lookup.
            StaffShiftLimitRules = App.DbContext.StaffShiftLimitRules.Where(r => r.DepartmentId == deptId).ToList().Select(r => new StaffShiftLimitRuleItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId, StaffId = r.StaffId, StaffName = r.StaffId.HasValue ? StaffName(r.StaffId.Value) : "（指定なし）",
                TargetSkill = RoleLabel(r.TargetSkill), ShiftTypeId = r.ShiftTypeId, ShiftTypeName = ShiftName(r.ShiftTypeId),
                MaxCount = r.MaxCount, MinCount = r.MinCount, MaxConsecutiveDays = r.MaxConsecutiveDays, MinConsecutiveDays = r.MinConsecutiveDays,
                MaxConsecutiveSets = r.MaxConsecutiveSets, Priority = r.Priority
            }).ToList();
            FairnessRules = App.DbContext.FairnessRules.Where(r => r.DepartmentId == deptId).ToList().Select(r => new FairnessRuleItemViewModel
            {
                Id = r.Id, DepartmentId = r.DepartmentId, RuleType = r.RuleType, TargetRole = RoleLabel(r.TargetRole),
                ShiftTypeId = r.ShiftTypeId, ShiftTypeName = ShiftName(r.ShiftTypeId), Priority = r.Priority
            }).ToList();
            // 役割別勤務制限は部署を持たないため全件を表示する
            StaffShiftConstraints = App.DbContext.StaffShiftConstraints.ToList().Select(c => new StaffShiftConstraintItemViewModel
            {
                Id = c.Id, TargetRole = RoleLabel(c.TargetRole), ShiftTypeId = c.ShiftTypeId, ShiftTypeName = ShiftName(c.ShiftTypeId),
                IsAllowed = c.IsAllowed, ApplyDays = c.ApplyDays, DayOfWeek = c.DayOfWeek, IsBeforeHoliday = c.IsBeforeHoliday
            }).ToList();
            // The ids are split and turned into names exactly as for demands.
            SummarySettings = App.DbContext.ShiftSummarySettings.Where(s => s.DepartmentId == deptId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList()
                .Select(s => new ShiftSummarySettingItemViewModel
                {
                    Id = s.Id, DepartmentId = s.DepartmentId, Name = s.Name, TargetShiftTypeIds = s.TargetShiftTypeIds,
                    TargetShiftTypeNames = ShiftNames(s.TargetShiftTypeIds.Split(','))
                }).ToList();
        }

        /// <summary>
        /// Looks up the row matching the department, year and month all at once; any change to one
        /// of them needs this reload.
        /// </summary>
        private void LoadMonthlyHoliday()
        {
            // Without a row for the month the solver uses 8 days, so 8 is shown.
            MonthlyHolidayCount = App.DbContext.DepartmentMonthlyHolidays
                .FirstOrDefault(h => h.DepartmentId == SelectedDepartmentId && h.Year == SelectedYear && h.Month == SelectedMonth)?.HolidayCount ?? 8;
        }

        /// <summary>
        /// Shared by every Add command: inserts through the generic Set, saves at once and
        /// refreshes only the lists, so the form keeps its values for the next entry.
        /// </summary>
        private void AddRow<T>(T entity) where T : class
        {
            App.DbContext.Set<T>().Add(entity);
            App.DbContext.SaveChanges();
            LoadRuleLists();
        }

        /// <summary>
        /// Saves checked days and shift types as comma lists; with Mon and Sat checked and ids 1
        /// and 3, ApplyDays is "Mon,Sat" and TargetShiftTypeIds is "1,3".
        /// </summary>
        [RelayCommand]
        private void AddDemand()
        {
            // Keys come out in DayKeys order, not in the order they were checked.
            var days = DemandDayItems.Where(i => i.IsSelected).Select(i => i.Key).ToList();
            var ids = DemandShiftTypeItems.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            if (WarnIf(days.Count == 0 || ids.Count == 0, "適用曜日と対象勤務を選択してください。")) return;
            // A negative maximum means no upper limit to the solver.
            if (WarnIf(DemandMinCount < 0 || (DemandMaxCount >= 0 && DemandMaxCount < DemandMinCount), "最低人数は0以上、最大人数は最低人数以上で入力してください。")) return;
            AddRow(new ShiftDemand
            {
                DepartmentId = SelectedDepartmentId, ApplyDays = string.Join(",", days), TargetShiftTypeIds = string.Join(",", ids),
                MinCount = DemandMinCount, MaxCount = DemandMaxCount, RequiredRoles = RoleValue(DemandRequiredRole), Priority = DemandPriority
            });
        }

        /// <summary>
        /// Inserts or updates the month's row; the count must lie between 0 and the number of days
        /// in the month, so a leap-year February allows up to 29.
        /// </summary>
        [RelayCommand]
        private void SaveMonthlyHoliday()
        {
            if (WarnIf(MonthlyHolidayCount < 0 || MonthlyHolidayCount > DateTime.DaysInMonth(SelectedYear, SelectedMonth), "休暇数は0から月の日数までで入力してください。")) return;
            var row = App.DbContext.DepartmentMonthlyHolidays
                .FirstOrDefault(h => h.DepartmentId == SelectedDepartmentId && h.Year == SelectedYear && h.Month == SelectedMonth);
            // Creates the row only when none exists for this department, year and month.
            if (row == null)
            {
                row = new DepartmentMonthlyHoliday { DepartmentId = SelectedDepartmentId, Year = SelectedYear, Month = SelectedMonth };
                App.DbContext.DepartmentMonthlyHolidays.Add(row);
            }
            row.HolidayCount = MonthlyHolidayCount;
            App.DbContext.SaveChanges();
            ModernDialog.ShowSuccess("完了", "休暇数を保存しました。");
        }

        /// <summary>
        /// Requires a preceding shift type and at least one checked next-day shift type.
        /// </summary>
        [RelayCommand]
        private void AddNextDayRule()
        {
            var ids = NextDayShiftTypeItems.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            if (WarnIf(NextDayPrecedingShiftTypeId == 0 || ids.Count == 0, "前日の勤務と翌日の勤務を選択してください。")) return;
            AddRow(new ShiftNextDayRule
            {
                DepartmentId = SelectedDepartmentId, PrecedingShiftTypeId = NextDayPrecedingShiftTypeId, TargetRole = RoleValue(NextDayTargetRole),
                // The list is what the solver reads; the single id is kept filled for older readers.
                RequiredNextShiftTypeId = ids[0], RequiredNextShiftTypeIds = string.Join(",", ids),
                IsForbidden = NextDayIsForbidden, Priority = NextDayPriority
            });
        }

        /// <summary>
        /// Requires the first shift type and at least one positive count; avoid 3 with NG 0 stores
        /// an avoid count of 3 and a null NG count.
        /// </summary>
        [RelayCommand]
        private void AddSequenceRule()
        {
            if (WarnIf(SequenceShiftTypeId1 == 0 || (SequenceAvoidCount <= 0 && SequenceNgCount <= 0), "勤務と、回避またはNGの連続回数を入力してください。")) return;
            AddRow(new ShiftSequenceConstraintRule
            {
                DepartmentId = SelectedDepartmentId, TargetRole = RoleValue(SequenceTargetRole),
                ShiftTypeId1 = SequenceShiftTypeId1, ShiftTypeId2 = SequenceShiftTypeId2 == 0 ? null : SequenceShiftTypeId2,
                AvoidConsecutiveCount = SequenceAvoidCount > 0 ? SequenceAvoidCount : null, AvoidPriority = SequenceAvoidPriority,
                NgConsecutiveCount = SequenceNgCount > 0 ? SequenceNgCount : null, NgPriority = SequenceNgPriority
            });
        }

        /// <summary>
        /// Both sides are required; matching keys are rejected only when they name a staff member.
        /// </summary>
        [RelayCommand]
        private void AddCombinationRule()
        {
            // The same role on both sides is valid (at most one holder per shift); the same staff member is not.
            if (WarnIf(CombinationTargetA == null || CombinationTargetB == null || (CombinationTargetA.Key == CombinationTargetB.Key && CombinationTargetA.TargetType == "Staff"),
                "相手Aと相手Bに別の対象を選択してください。")) return;
            // Neither is null here, because the check above returns otherwise.
            var a = CombinationTargetA!;
            var b = CombinationTargetB!;
            AddRow(new CombinationRule
            {
                DepartmentId = SelectedDepartmentId,
                TargetTypeA = a.TargetType, StaffIdA = a.StaffId, RoleA = a.RoleName,
                TargetTypeB = b.TargetType, StaffIdB = b.StaffId, RoleB = b.RoleName,
                ConstraintType = CombinationConstraintType, ShiftTypeId = CombinationShiftTypeId == 0 ? null : CombinationShiftTypeId,
                Priority = CombinationPriority
            });
        }

        /// <summary>
        /// RoleValue is used only to reject "全員"; the picked role text itself is stored.
        /// </summary>
        [RelayCommand]
        private void AddSkillMixRule()
        {
            if (WarnIf(RoleValue(SkillMixRole).Length == 0 || SkillMixMinCount < 1, "役割と必要人数（1以上）を入力してください。")) return;
            AddRow(new SkillMixRule
            {
                DepartmentId = SelectedDepartmentId, TargetRoleOrSkill = SkillMixRole, MinRequiredCount = SkillMixMinCount,
                ShiftTypeId = SkillMixShiftTypeId == 0 ? null : SkillMixShiftTypeId, Priority = SkillMixPriority
            });
        }

        /// <summary>
        /// Requires a shift type and min not above max for counts and consecutive days;
        /// MaxConsecutiveSets is stored as entered.
        /// </summary>
        [RelayCommand]
        private void AddStaffShiftLimitRule()
        {
            if (WarnIf(LimitShiftTypeId == 0 || LimitMinCount > LimitMaxCount || LimitMinConsecutiveDays > LimitMaxConsecutiveDays,
                "勤務を選択し、最小値は最大値以下で入力してください。")) return;
            AddRow(new StaffShiftLimitRule
            {
                DepartmentId = SelectedDepartmentId, StaffId = LimitStaffId == 0 ? null : LimitStaffId, TargetSkill = RoleValue(LimitTargetSkill),
                ShiftTypeId = LimitShiftTypeId, MinCount = LimitMinCount, MaxCount = LimitMaxCount,
                MinConsecutiveDays = LimitMinConsecutiveDays, MaxConsecutiveDays = LimitMaxConsecutiveDays,
                MaxConsecutiveSets = LimitMaxConsecutiveSets, Priority = LimitPriority
            });
        }

        /// <summary>
        /// The shift type is required only for the "ShiftTypeCount" type.
        /// </summary>
        [RelayCommand]
        private void AddFairnessRule()
        {
            bool byShiftType = FairRuleType == "ShiftTypeCount";
            if (WarnIf(byShiftType && FairShiftTypeId == 0, "勤務種回数平準化では対象勤務を選択してください。")) return;
            AddRow(new FairnessRule
            {
                DepartmentId = SelectedDepartmentId, RuleType = FairRuleType, ShiftTypeId = byShiftType ? FairShiftTypeId : null,
                TargetRole = RoleValue(FairTargetRole), Priority = FairPriority
            });
        }

        /// <summary>
        /// Saves no DepartmentId, so the constraint shows in every department's list.
        /// </summary>
        [RelayCommand]
        private void AddStaffShiftConstraint()
        {
            var days = ConstraintDayItems.Where(i => i.IsSelected).Select(i => i.Key).ToList();
            if (WarnIf(ConstraintShiftTypeId == 0 || days.Count == 0, "勤務と適用曜日を選択してください。")) return;
            AddRow(new StaffShiftConstraint
            {
                TargetRole = RoleValue(ConstraintTargetRole), ShiftTypeId = ConstraintShiftTypeId,
                IsAllowed = ConstraintIsAllowed, ApplyDays = string.Join(",", days)
            });
        }

        /// <summary>
        /// Requires a name and at least one shift type; the name is trimmed before saving.
        /// </summary>
        [RelayCommand]
        private void AddSummarySetting()
        {
            var ids = SummaryShiftTypeItems.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            if (WarnIf(string.IsNullOrWhiteSpace(SummaryName) || ids.Count == 0, "集計名と集計対象の勤務を入力してください。")) return;
            // A new column goes after the department's last one.
            int sortOrder = (App.DbContext.ShiftSummarySettings.Where(s => s.DepartmentId == SelectedDepartmentId).Select(s => (int?)s.SortOrder).Max() ?? 0) + 1;
            AddRow(new ShiftSummarySetting
            {
                DepartmentId = SelectedDepartmentId, Name = SummaryName.Trim(), TargetShiftTypeIds = string.Join(",", ids), SortOrder = sortOrder
            });
        }

        /// <summary>
        /// Inserts or updates the department's ConsecutiveLimitRule and AllStaffHolidayRule and
        /// writes both with a single SaveChanges.
        /// </summary>
        [RelayCommand]
        private void SaveDepartmentRule()
        {
            if (WarnIf(MinConsecutiveWorkDays > MaxConsecutiveWorkDays || MinConsecutiveHolidayDays > MaxConsecutiveHolidayDays, "連続日数の最小値は最大値以下で入力してください。")) return;
            // Only the first row per department is read or updated here.
            var limit = App.DbContext.ConsecutiveLimitRules.FirstOrDefault(r => r.DepartmentId == SelectedDepartmentId);
            if (limit == null)
            {
                limit = new ConsecutiveLimitRule { DepartmentId = SelectedDepartmentId };
                App.DbContext.ConsecutiveLimitRules.Add(limit);
            }
            limit.MaxConsecutiveWorkDays = MaxConsecutiveWorkDays;
            limit.MinConsecutiveWorkDays = MinConsecutiveWorkDays;
            limit.MaxConsecutiveHolidayDays = MaxConsecutiveHolidayDays;
            limit.MinConsecutiveHolidayDays = MinConsecutiveHolidayDays;
            limit.Priority = ConsecutivePriority;

            var holiday = App.DbContext.AllStaffHolidayRules.FirstOrDefault(r => r.DepartmentId == SelectedDepartmentId);
            if (holiday == null)
            {
                holiday = new AllStaffHolidayRule { DepartmentId = SelectedDepartmentId };
                App.DbContext.AllStaffHolidayRules.Add(holiday);
            }
            // Day keys joined by commas, e.g. "Sat,Sun,Holiday"; the solver looks for each day's key in this text.
            holiday.DayPattern = string.Join(",", AllStaffHolidayDayItems.Where(i => i.IsSelected).Select(i => i.Key));
            // If the consecutive-day values were rejected above, neither row is written.
            App.DbContext.SaveChanges();
            ModernDialog.ShowSuccess("完了", "保存しました。");
        }

        /// <summary>
        /// Deletes the entity behind a list row after confirmation, then reloads only the lists.
        /// </summary>
        [RelayCommand]
        private void Delete(object? item)
        {
            // The item is the selected row of one of the lists; its entity is found by id.
            object? entity = item switch
            {
                ShiftDemandItemViewModel r => App.DbContext.ShiftDemands.Find(r.Id),
                ShiftNextDayRuleItemViewModel r => App.DbContext.ShiftNextDayRules.Find(r.Id),
                ShiftSequenceConstraintRuleItemViewModel r => App.DbContext.ShiftSequenceConstraintRules.Find(r.Id),
                CombinationRuleItemViewModel r => App.DbContext.CombinationRules.Find(r.Id),
                SkillMixRuleItemViewModel r => App.DbContext.SkillMixRules.Find(r.Id),
                StaffShiftLimitRuleItemViewModel r => App.DbContext.StaffShiftLimitRules.Find(r.Id),
                FairnessRuleItemViewModel r => App.DbContext.FairnessRules.Find(r.Id),
                StaffShiftConstraintItemViewModel r => App.DbContext.StaffShiftConstraints.Find(r.Id),
                ShiftSummarySettingItemViewModel r => App.DbContext.ShiftSummarySettings.Find(r.Id),
                _ => null
            };
            // Null for an unknown item type or for a row already gone from the database; nothing
            // is asked or deleted then.
            if (entity == null) return;
            if (!ModernDialog.ShowConfirm("ルールの削除確認", "選択した設定を削除しますか？", "削除する", "キャンセル", true)) return;
            // Setting the state to Deleted removes any entity type without knowing its DbSet.
            App.DbContext.Entry(entity).State = System.Data.Entity.EntityState.Deleted;
            App.DbContext.SaveChanges();
            // Pickers and form fields are left as they are.
            LoadRuleLists();
        }
    }
}
