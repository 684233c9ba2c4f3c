/*
 * Lists the departments from App.DbContext and edits one at a time: picking a department copies
 * its name and description into the edit fields, Save writes them back, and Delete removes it
 * after a confirmation. SelectedDepartment is the shared switch: when it is null Save inserts a
 * new row, otherwise it updates the selected tracked entity. Each change is followed by
 * SaveChanges and a full reload of the list, so the shown collection always holds fresh instances
 * from the context.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Entities;
using FineShift.UI.Views;
using System.Collections.ObjectModel;
using System.Linq;

namespace FineShift.UI.ViewModels
{
    // ===== 部署管理ViewModel =====
    public partial class DepartmentViewModel : ObservableObject
    {
        /// <summary>
        /// The collection is replaced as a whole on every load rather than edited in place, so any
        /// earlier reference to it goes stale after a save or delete.
        /// </summary>
        [ObservableProperty] private ObservableCollection<Department> _departments = new();
        /// <summary>
        /// Null means the next Save inserts; otherwise Save overwrites this very entity, which the
        /// context is tracking.
        /// </summary>
        [ObservableProperty] private Department? _selectedDepartment;
        [ObservableProperty] private string _editName = string.Empty;
        [ObservableProperty] private string _editDescription = string.Empty;

        public DepartmentViewModel()
        {
            // The list is read as soon as the view model is built, so App.DbContext must already
            // be usable at that point.
            LoadDepartments();
        }

        /// <summary>
        /// Lets the view ask for a fresh read, for example after other screens have changed
        /// departments.
        /// </summary>
        public void LoadData() => LoadDepartments();

        private void LoadDepartments()
        {
            // ThenBy on Id keeps the order stable among departments that share a SortOrder.
            var list = App.DbContext.Departments.OrderBy(d => d.SortOrder).ThenBy(d => d.Id).ToList();
            Departments = new ObservableCollection<Department>(list);
        }

        /// <summary>
        /// Runs after SelectedDepartment changes; the null checks turn a missing name or
        /// description into an empty field.
        /// </summary>
        partial void OnSelectedDepartmentChanged(Department? value)
        {
            // A null selection leaves the edit fields unchanged, so AddNew resets them itself.
            if (value == null) return;
            EditName = value.Name ?? string.Empty;
            EditDescription = value.Description ?? string.Empty;
        }

        [RelayCommand]
        private void AddNew()
        {
            // With no selection, Save inserts a new department.
            SelectedDepartment = null;
            EditName = string.Empty;
            EditDescription = string.Empty;
        }

        [RelayCommand]
        private void Save()
        {
            // A blank or whitespace-only name stops here, before anything touches the database.
            if (string.IsNullOrWhiteSpace(EditName))
            {
                ModernDialog.ShowWarning("入力エラー", "部署名を入力してください。");
                return;
            }

            Department target;
            // The Any check covers an empty table, which has no maximum to read, so the first
            // department gets SortOrder 10.
            if (SelectedDepartment == null)
            {
                // A new department goes after the last one, as with shift types.
                var maxSortOrder = App.DbContext.Departments.Any()
                    ? App.DbContext.Departments.Max(d => d.SortOrder)
                    : 0;
                // The step of 10 leaves gaps between neighbours: with the current maximum at 30,
                // the new department gets 40.
                target = new Department
                {
                    Name = EditName,
                    Description = EditDescription,
                    SortOrder = maxSortOrder + 10
                };
                App.DbContext.Departments.Add(target);
            }
            else
            {
                target = SelectedDepartment;
                target.Name = EditName;
                target.Description = EditDescription;
                // Marking the whole entity Modified makes SaveChanges write all of its columns,
                // not only the ones that change tracking noticed.
                App.DbContext.Entry(target).State = System.Data.Entity.EntityState.Modified;
            }

            App.DbContext.SaveChanges();
            // The list is reloaded after the save, so the insert's new Id is already set when the
            // next line reselects it.
            LoadDepartments();
            // The list was rebuilt, so the saved department is selected again by Id.
            SelectedDepartment = Departments.FirstOrDefault(d => d.Id == target.Id);
            ModernDialog.ShowSuccess("完了", "保存しました。");
        }

        [RelayCommand]
        private void Delete()
        {
            // With nothing selected there is nothing to delete and no dialog opens.
            if (SelectedDepartment == null) return;

            if (ModernDialog.ShowConfirm(
                "部署の削除確認",
                $"「{SelectedDepartment.Name}」を削除しますか？",
                "削除する",
                "キャンセル",
                isDanger: true))
            {
                // Only the department row is removed here; nothing in this method touches rows in
                // other tables.
                App.DbContext.Departments.Remove(SelectedDepartment);
                App.DbContext.SaveChanges();
                LoadDepartments();
                // The old instance is no longer in the reloaded list, so the selection is cleared
                // rather than kept pointing at it.
                SelectedDepartment = null;
            }
        }
    }
}
