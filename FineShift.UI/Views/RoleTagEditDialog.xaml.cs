/*
 * Runs a modal dialog for editing a comma-separated role/tag string. The ordered CurrentTags list,
 * which the user can reorder, is kept in step with a checkbox list of every tag already used by
 * staff in the same department. Changes in either direction are mirrored. The
 * _isUpdatingCheckboxes flag stops checkbox updates made in code from re-entering the
 * Checked/Unchecked handlers. OK joins CurrentTags back into ResultRoles, and Cancel leaves
 * ResultRoles empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FineShift.Core.Entities;

namespace FineShift.UI.Views
{
    /// <summary>
    /// RoleTagEditDialog の部署内タグ選択項目
    /// </summary>
    public class DeptTagItem : INotifyPropertyChanged
    {
        public string Name { get; set; } = string.Empty;
        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public partial class RoleTagEditDialog : Window
    {
        public string ResultRoles { get; private set; } = string.Empty;

        /// <summary>
        /// Set around code-driven IsChecked changes so DeptTag_Checked/Unchecked ignore them and do
        /// not add or remove tags a second time.
        /// </summary>
        private bool _isUpdatingCheckboxes = false;

        private ObservableCollection<string> CurrentTags { get; } = new ObservableCollection<string>();
        private List<DeptTagItem> DeptTagItems { get; set; } = new List<DeptTagItem>();

        public RoleTagEditDialog(int departmentId, string currentRoles)
        {
            InitializeComponent();

            // The string is split on commas, trimmed and stripped of empties, but not
            // de-duplicated: "A, ,A" yields two "A" entries.
            if (!string.IsNullOrWhiteSpace(currentRoles))
            {
                var tags = currentRoles.Split(',')
                                       .Select(r => r.Trim())
                                       .Where(r => !string.IsNullOrEmpty(r));
                foreach (var t in tags)
                {
                    CurrentTags.Add(t);
                }
            }

            CurrentTagsListBox.ItemsSource = CurrentTags;

            LoadDeptTags(departmentId);
        }

        private void LoadDeptTags(int departmentId)
        {
            try
            {
                // ToList loads the staff rows first, so splitting and trimming of Roles run in
                // memory. Distinct and OrderBy then give one sorted entry per tag.
                var allRoles = App.DbContext.Staffs
                    .AsNoTracking()
                    .Where(s => s.DepartmentId == departmentId)
                    .ToList()
                    .SelectMany(s => (s.Roles ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(r => r.Trim())
                    .Where(r => !string.IsNullOrEmpty(r))
                    .Distinct()
                    .OrderBy(r => r)
                    .ToList();

                // Any Checked events raised while the initial check states are bound are ignored.
                _isUpdatingCheckboxes = true;

                DeptTagItems = allRoles.Select(tag => new DeptTagItem
                {
                    Name = tag,
                    IsChecked = CurrentTags.Contains(tag)
                }).ToList();

                DeptTagsItemsControl.ItemsSource = DeptTagItems;

                _isUpdatingCheckboxes = false;
            }
            catch (Exception ex)
            {
                // On failure the checkbox list stays as it was, and the current tags can still be
                // edited and saved.
                ModernDialog.ShowError("エラー", "部署内の役割・タグの取得に失敗しました:\n" + ex.Message, "閉じる", this);
            }
        }

        private void AddTag_Click(object sender, RoutedEventArgs e)
        {
            var newTag = NewTagTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(newTag)) return;

            // String equality here is case-sensitive, so "Lead" and "lead" count as different
            // tags.
            if (CurrentTags.Contains(newTag))
            {
                ModernDialog.ShowWarning("情報", "既に同じタグが追加されています。", "閉じる", this);
                return;
            }

            CurrentTags.Add(newTag);
            NewTagTextBox.Clear();

            // When the new tag is also a department tag, its box is ticked with the handlers
            // suppressed, because the tag was already added above.
            var match = DeptTagItems.FirstOrDefault(i => i.Name == newTag);
            if (match != null)
            {
                _isUpdatingCheckboxes = true;
                match.IsChecked = true;
                _isUpdatingCheckboxes = false;
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // The button sits in the list item template, so its DataContext is the tag string
            // itself.
            if ((sender as Button)?.DataContext is not string tag) return;
            var index = CurrentTags.IndexOf(tag);
            // -1 means the tag was not found and 0 means it is already first; either way nothing
            // moves.
            if (index <= 0) return;
            CurrentTags.Move(index, index - 1);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is not string tag) return;
            var index = CurrentTags.IndexOf(tag);
            // With three tags, index 2 is last (2 >= 3 - 1), so the move is skipped.
            if (index < 0 || index >= CurrentTags.Count - 1) return;
            CurrentTags.Move(index, index + 1);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is not string tag) return;
            // Remove drops only the first matching entry.
            CurrentTags.Remove(tag);

            var match = DeptTagItems.FirstOrDefault(i => i.Name == tag);
            if (match != null)
            {
                _isUpdatingCheckboxes = true;
                match.IsChecked = false;
                _isUpdatingCheckboxes = false;
            }
        }

        private void DeptTag_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingCheckboxes) return;
            if ((sender as CheckBox)?.DataContext is not DeptTagItem deptTag) return;

            // Guards against a duplicate when the tag was already typed in by hand.
            if (!CurrentTags.Contains(deptTag.Name))
            {
                CurrentTags.Add(deptTag.Name);
            }
        }

        private void DeptTag_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingCheckboxes) return;
            if ((sender as CheckBox)?.DataContext is not DeptTagItem deptTag) return;

            CurrentTags.Remove(deptTag.Name);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Joined with "," and no spaces, in the order left by the up and down moves, e.g.
            // ["B","A"] gives "B,A".
            ResultRoles = string.Join(",", CurrentTags);
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
