/*
 * Backs a staff maintenance screen: staff, departments and shift types are read from
 * App.DbContext, staff are shown filtered by department, and the selected staff member is copied
 * into the Edit* properties that Save writes back. Generated change hooks tie the pieces together:
 * selecting a staff member fills the edit fields, changing the edit department rebuilds the
 * shift-type checklist, and changing the filter updates AppState and reapplies the filter.
 * Commands that change data call SaveChanges and then LoadStaffs, so Staffs and FilteredStaffs
 * always come from the database. SortOrder values, spaced by 10, set the display order.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using System.Data.Entity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Entities;
using FineShift.Infrastructure.Csv;
using FineShift.UI.Views;

namespace FineShift.UI.ViewModels
{
    public partial class StaffViewModel : ObservableObject
    {
        /// <summary>
        /// Full list ordered by SortOrder then Id; LoadStaffs replaces the whole collection and
        /// FilteredStaffs is refilled from it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Staff> staffs = new ObservableCollection<Staff>();

        /// <summary>
        /// Cleared and refilled in place by ApplyFilter; MoveUp and MoveDown take neighbours from
        /// this order.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Staff> filteredStaffs = new ObservableCollection<Staff>();

        /// <summary>
        /// Null means the next Save inserts a new staff member; a non-null value copies into the
        /// edit fields through OnSelectedStaffChanged.
        /// </summary>
        [ObservableProperty]
        private Staff selectedStaff;

        [ObservableProperty]
        private string editName = string.Empty;

        [ObservableProperty]
        private string editStaffNumber = string.Empty;

        [ObservableProperty]
        private string editRoles = string.Empty;

        [ObservableProperty]
        private int editDepartmentId;

        [ObservableProperty]
        private bool editIsHolidayConstraintExcluded;

        [ObservableProperty]
        private bool editRestrictWeekendConsecutive;

        /// <summary>
        /// Kept as text so a blank field can mean no custom count; Save parses it to an int?.
        /// </summary>
        [ObservableProperty]
        private string editCustomHolidayCount = string.Empty;

        /// <summary>
        /// One item per working shift type that the edit department may use, rebuilt by
        /// LoadShiftTypeCheckItems.
        /// </summary>
        public ObservableCollection<ShiftTypeCheckItem> AllowedShiftTypeItems { get; } = new ObservableCollection<ShiftTypeCheckItem>();

        /// <summary>
        /// When true, Save stores an empty AllowedShiftTypeIds and ignores the check items.
        /// </summary>
        [ObservableProperty]
        private bool allowAllShiftTypes = true;

        public ObservableCollection<Department> AvailableDepartments { get; } = new ObservableCollection<Department>();

        /// <summary>
        /// Zero means every department, matching the placeholder entry added to FilterDepartments.
        /// </summary>
        [ObservableProperty]
        private int filterDepartmentId;

        public ObservableCollection<Department> FilterDepartments { get; } = new ObservableCollection<Department>();

        /// <summary>
        /// Cached so the checklist can be rebuilt on each department change without a query.
        /// </summary>
        private List<ShiftType> _allShiftTypes = new List<ShiftType>();

        /// <summary>
        /// The constructor never calls LoadShiftTypeCheckItems itself; the checklist is filled only
        /// if LoadDepartments changes EditDepartmentId from its default 0 and so fires
        /// OnEditDepartmentIdChanged.
        /// </summary>
        public StaffViewModel()
        {
            _allShiftTypes = App.DbContext.ShiftTypes.ToList();
            LoadDepartments();
            LoadStaffs();
        }

        private void LoadDepartments()
        {
            AvailableDepartments.Clear();
            FilterDepartments.Clear();
            // The Id 0 entry exists only in FilterDepartments, so it can be chosen as a filter but
            // never as a staff member's department.
            FilterDepartments.Add(new Department { Id = 0, Name = "すべて" });

            var depts = App.DbContext.Departments.AsNoTracking().ToList();
            foreach (var d in depts)
            {
                AvailableDepartments.Add(d);
                FilterDepartments.Add(d);
            }

            if (AvailableDepartments.Count > 0)
            {
                // The generated setter fires OnEditDepartmentIdChanged only when this differs from
                // the current value.
                EditDepartmentId = AvailableDepartments[0].Id;
            }
        }

        private void ApplyFilter()
        {
            FilteredStaffs.Clear();
            // The filtered sequence keeps the order of Staffs, so SortOrder order holds in both
            // views.
            var filtered = FilterDepartmentId == 0
                ? Staffs
                : Staffs.Where(s => s.DepartmentId == FilterDepartmentId);

            foreach (var s in filtered)
            {
                FilteredStaffs.Add(s);
            }
        }

        private void LoadShiftTypeCheckItems()
        {
            AllowedShiftTypeItems.Clear();
            // AllowedDepartmentIds is a comma list compared as strings: for department 3, "1,3"
            // splits to "1" and "3" and matches, while an empty or null list allows every
            // department.
            var depIdStr = EditDepartmentId.ToString();
            var allowed = _allShiftTypes.Where(st => 
                st.IsWorkingShift && 
                (string.IsNullOrEmpty(st.AllowedDepartmentIds) || st.AllowedDepartmentIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(depIdStr))
            ).ToList();
            foreach (var st in allowed)
            {
                // Each item starts allowed; OnSelectedStaffChanged or a later reset sets the real
                // flags.
                AllowedShiftTypeItems.Add(new ShiftTypeCheckItem
                {
                    ShiftTypeId = st.Id,
                    ShiftTypeName = st.Name,
                    IsAllowed = true
                });
            }
        }

        private void LoadStaffs()
        {
            // The query is tracked, so the Staff objects in Staffs are the context's own entities,
            // which Delete removes directly.
            var data = App.DbContext.Staffs.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            Staffs = new ObservableCollection<Staff>(data);
            ApplyFilter();
        }

        [RelayCommand]
        private void AddNew()
        {
            // OnSelectedStaffChanged returns early on null, so the fields are cleared here by
            // hand.
            SelectedStaff = null;
            EditName = string.Empty;
            EditStaffNumber = string.Empty;
            EditRoles = string.Empty;
            EditIsHolidayConstraintExcluded = false;
            EditRestrictWeekendConsecutive = false;
            EditCustomHolidayCount = string.Empty;
            AllowAllShiftTypes = true;
            foreach (var item in AllowedShiftTypeItems)
            {
                item.IsAllowed = true;
            }

            if (AvailableDepartments.Count > 0)
            {
                EditDepartmentId = AvailableDepartments[0].Id;
            }
        }

        [RelayCommand]
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(EditName))
            {
                ModernDialog.ShowWarning("入力エラー", "氏名を入力してください。");
                return;
            }

            // A blank field gives null, "5" gives 5, and "abc" shows a warning and stops before
            // anything is saved.
            int? customCount = null;
            if (!string.IsNullOrWhiteSpace(EditCustomHolidayCount))
            {
                if (int.TryParse(EditCustomHolidayCount, out int c))
                    customCount = c;
                else
                {
                    ModernDialog.ShowWarning("入力エラー", "個別公休数は整数で入力してください（空欄可）。");
                    return;
                }
            }

            var allowedTypeIdsValue = string.Empty;
            // Stored forms: empty means all types, "2,5" lists the allowed ids, and "NONE" marks
            // that nothing is ticked; "NONE" parses to -1 on reload, so no item gets checked.
            if (!AllowAllShiftTypes)
            {
                var allowedIds = AllowedShiftTypeItems.Where(item => item.IsAllowed).Select(item => item.ShiftTypeId.ToString());
                allowedTypeIdsValue = string.Join(",", allowedIds);
                if (string.IsNullOrEmpty(allowedTypeIdsValue))
                {
                    allowedTypeIdsValue = "NONE";
                }
            }

            // Captured before LoadStaffs replaces the collection, so the same staff member can be
            // selected again afterwards.
            var selectedId = SelectedStaff?.Id;

            if (SelectedStaff == null)
            {
                // A new member goes after the last one: with a maximum of 40 it gets 50, and on an
                // empty table it gets 10.
                var maxSort = App.DbContext.Staffs.Any() ? App.DbContext.Staffs.Max(s => s.SortOrder) : 0;
                var newStaff = new Staff
                {
                    Name = EditName,
                    StaffNumber = EditStaffNumber,
                    Roles = EditRoles,
                    DepartmentId = EditDepartmentId,
                    IsHolidayConstraintExcluded = EditIsHolidayConstraintExcluded,
                    RestrictWeekendConsecutive = EditRestrictWeekendConsecutive,
                    CustomHolidayCount = customCount,
                    AllowedShiftTypeIds = allowedTypeIdsValue,
                    SortOrder = maxSort + 10
                };
                App.DbContext.Staffs.Add(newStaff);
            }
            else
            {
                // Find returns the tracked entity; if none is found, the else branch marks
                // SelectedStaff itself as Modified so it is written in full.
                var staffInDb = App.DbContext.Staffs.Find(SelectedStaff.Id);
                if (staffInDb != null)
                {
                    staffInDb.Name = EditName;
                    staffInDb.StaffNumber = EditStaffNumber;
                    staffInDb.Roles = EditRoles;
                    staffInDb.DepartmentId = EditDepartmentId;
                    staffInDb.IsHolidayConstraintExcluded = EditIsHolidayConstraintExcluded;
                    staffInDb.RestrictWeekendConsecutive = EditRestrictWeekendConsecutive;
                    staffInDb.CustomHolidayCount = customCount;
                    staffInDb.AllowedShiftTypeIds = allowedTypeIdsValue;
                }
                else
                {
                    SelectedStaff.Name = EditName;
                    SelectedStaff.StaffNumber = EditStaffNumber;
                    SelectedStaff.Roles = EditRoles;
                    SelectedStaff.DepartmentId = EditDepartmentId;
                    SelectedStaff.IsHolidayConstraintExcluded = EditIsHolidayConstraintExcluded;
                    SelectedStaff.RestrictWeekendConsecutive = EditRestrictWeekendConsecutive;
                    SelectedStaff.CustomHolidayCount = customCount;
                    SelectedStaff.AllowedShiftTypeIds = allowedTypeIdsValue;
                    App.DbContext.Entry(SelectedStaff).State = EntityState.Modified;
                }
            }

            App.DbContext.SaveChanges();
            LoadStaffs();

            // After an insert selectedId is null, so the staff member with the largest Id is
            // selected.
            if (selectedId.HasValue && selectedId.Value > 0)
            {
                SelectedStaff = Staffs.FirstOrDefault(s => s.Id == selectedId.Value);
            }
            else
            {
                SelectedStaff = Staffs.OrderByDescending(s => s.Id).FirstOrDefault();
            }
        }

        [RelayCommand]
        private void Delete()
        {
            if (SelectedStaff == null) return;

            var result = ModernDialog.ShowConfirm(
                "職員の削除確認",
                $"「{SelectedStaff.Name}」を削除しますか？\n過去のシフトデータ等に含まれている場合は表示に影響する可能性があります。",
                "削除する",
                "キャンセル");

            if (result)
            {
                // SelectedStaff came from the tracked query in LoadStaffs, so it can be removed
                // without a lookup.
                App.DbContext.Staffs.Remove(SelectedStaff);
                App.DbContext.SaveChanges();
                LoadStaffs();
                // The edit fields keep their last values, because the change hook ignores null.
                SelectedStaff = null;
            }
        }

        [RelayCommand]
        private void ImportCsv()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV ファイル (*.csv)|*.csv",
                Title = "職員CSVをインポート"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var importer = new StaffCsvImporter();
                var importedStaffs = importer.Import(dialog.FileName);

                // Read once and raised locally per new row, because added rows are not in the
                // database until SaveChanges: with a maximum of 40, two new rows get 50 and 60.
                var maxSort = App.DbContext.Staffs.Any() ? App.DbContext.Staffs.Max(x => x.SortOrder) : 0;

                foreach (var s in importedStaffs)
                {
                    // Matching is by StaffNumber against saved rows, so a number repeated within
                    // one file adds a row for each occurrence. An update changes only the name,
                    // roles, holiday exclusion and custom count; the department, weekend rule,
                    // allowed types and sort order stay as they were.
                    var existing = App.DbContext.Staffs.FirstOrDefault(x => x.StaffNumber == s.StaffNumber);
                    if (existing != null)
                    {
                        existing.Name = s.Name;
                        existing.Roles = s.Roles;
                        existing.IsHolidayConstraintExcluded = s.IsHolidayConstraintExcluded;
                        existing.CustomHolidayCount = s.CustomHolidayCount;
                        App.DbContext.Entry(existing).State = EntityState.Modified;
                    }
                    else
                    {
                        maxSort += 10;
                        s.SortOrder = maxSort;
                        App.DbContext.Staffs.Add(s);
                    }
                }

                // One SaveChanges covers the whole file; the count shown includes updated rows as
                // well as added ones.
                App.DbContext.SaveChanges();
                LoadStaffs();
                ModernDialog.ShowSuccess("完了", $"{importedStaffs.Count} 件の職員をインポートしました。");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("エラー", $"インポートに失敗しました:\n{ex.Message}");
            }
        }

        [RelayCommand]
        private void ExportCsv()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CSV ファイル (*.csv)|*.csv",
                FileName = "staffs.csv",
                Title = "職員CSVをエクスポート"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var exporter = new StaffCsvImporter();
                // Every staff member is exported, whatever the department filter.
                exporter.Export(dialog.FileName, Staffs.ToList());
                ModernDialog.ShowSuccess("完了", "エクスポートが完了しました。");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("エラー", $"エクスポートに失敗しました:\n{ex.Message}");
            }
        }

        [RelayCommand]
        private void MoveUp()
        {
            if (SelectedStaff == null) return;
            // Under a filter, the neighbour is the next visible staff member of that department,
            // which may not be adjacent in the full order.
            var list = FilteredStaffs.ToList();
            int index = list.IndexOf(SelectedStaff);
            // Index 0 is already at the top, and -1 means the selection is not in the filtered
            // view.
            if (index <= 0) return;
            var prev = list[index - 1];
            SwapSortOrder(SelectedStaff, prev);
        }

        [RelayCommand]
        private void MoveDown()
        {
            if (SelectedStaff == null) return;
            var list = FilteredStaffs.ToList();
            int index = list.IndexOf(SelectedStaff);
            if (index < 0 || index >= list.Count - 1) return;
            var next = list[index + 1];
            SwapSortOrder(SelectedStaff, next);
        }

        /// <summary>
        /// Find and the list query return the same tracked instances, so the renumbering below
        /// already applies to dbA and dbB before their values are swapped. Duplicate values such as
        /// 10, 10, 30 first become 0, 10, 20, which makes the swap meaningful.
        /// </summary>
        private void SwapSortOrder(Staff a, Staff b)
        {
            var dbA = App.DbContext.Staffs.Find(a.Id);
            var dbB = App.DbContext.Staffs.Find(b.Id);
            if (dbA == null || dbB == null) return;

            // Every staff member is renumbered, also under a department filter, so the numbers
            // stay unique across departments and the unfiltered order is kept.
            var list = App.DbContext.Staffs.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();

            for (int i = 0; i < list.Count; i++)
            {
                list[i].SortOrder = i * 10;
            }

            // For example, a at 20 and b at 10 become 10 and 20.
            int temp = dbA.SortOrder;
            dbA.SortOrder = dbB.SortOrder;
            dbB.SortOrder = temp;

            App.DbContext.SaveChanges();
            LoadStaffs();
            // Reselected by Id because LoadStaffs built new collections.
            SelectedStaff = Staffs.FirstOrDefault(s => s.Id == a.Id);
        }

        /// <summary>
        /// Public reload: shift types are read again in SortOrder order, and the department filter
        /// is restored from AppState if that department still exists.
        /// </summary>
        public void LoadData()
        {
            _allShiftTypes = App.DbContext.ShiftTypes.AsNoTracking().OrderBy(st => st.SortOrder).ThenBy(st => st.Id).ToList();
            LoadDepartments();

            if (AppState.Instance.SelectedDepartmentId.HasValue &&
                FilterDepartments.Any(d => d.Id == AppState.Instance.SelectedDepartmentId.Value))
            {
                // Setting the filter fires OnFilterDepartmentIdChanged, which filters the old
                // Staffs; LoadStaffs below then refreshes both lists.
                FilterDepartmentId = AppState.Instance.SelectedDepartmentId.Value;
            }
            else
            {
                FilterDepartmentId = 0;
            }

            // Called explicitly because LoadDepartments may leave EditDepartmentId unchanged, and
            // then the change hook does not rebuild the checklist.
            LoadShiftTypeCheckItems();
            LoadStaffs();
        }

        [RelayCommand]
        private void OpenRoleTagDialog()
        {
            // Falls back to the main window when no window is active.
            var activeWindow = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            var dialog = new RoleTagEditDialog(EditDepartmentId, EditRoles)
            {
                Owner = activeWindow
            };
            if (dialog.ShowDialog() == true)
            {
                // The roles change only when the dialog returns true.
                EditRoles = dialog.ResultRoles;
            }
        }

        partial void OnSelectedStaffChanged(Staff value)
        {
            if (value == null) return;
            EditName = value.Name ?? string.Empty;
            EditStaffNumber = value.StaffNumber ?? string.Empty;
            EditRoles = value.Roles ?? string.Empty;
            // This may fire OnEditDepartmentIdChanged, which rebuilds the items and resets them to
            // allowed, so it must run before the staff member's own allowed list is applied below.
            EditDepartmentId = value.DepartmentId;
            EditIsHolidayConstraintExcluded = value.IsHolidayConstraintExcluded;
            EditRestrictWeekendConsecutive = value.RestrictWeekendConsecutive;
            EditCustomHolidayCount = value.CustomHolidayCount?.ToString() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(value.AllowedShiftTypeIds))
            {
                AllowAllShiftTypes = true;
                foreach (var item in AllowedShiftTypeItems)
                {
                    item.IsAllowed = true;
                }
            }
            else
            {
                AllowAllShiftTypes = false;
                // "2,x,5" gives 2, -1 and 5; -1 matches no shift type.
                var allowedIds = value.AllowedShiftTypeIds.Split(',').Select(s => int.TryParse(s.Trim(), out var id) ? id : -1).ToList();
                foreach (var item in AllowedShiftTypeItems)
                {
                    item.IsAllowed = allowedIds.Contains(item.ShiftTypeId);
                }
            }
        }

        /// <summary>
        /// A department change drops any earlier choices and goes back to allowing every type shown
        /// for that department.
        /// </summary>
        partial void OnEditDepartmentIdChanged(int value)
        {
            LoadShiftTypeCheckItems();
            AllowAllShiftTypes = true;
            foreach (var item in AllowedShiftTypeItems)
            {
                item.IsAllowed = true;
            }
        }

        partial void OnFilterDepartmentIdChanged(int value)
        {
            // Only a real department is remembered in AppState; the all entry clears it.
            if (value > 0)
            {
                AppState.Instance.SelectedDepartmentId = value;
            }
            else
            {
                AppState.Instance.SelectedDepartmentId = null;
            }
            ApplyFilter();
        }
    }
}
