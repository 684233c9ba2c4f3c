/*
 * Holds process-wide UI selections in one lazily created instance. Year and month start at today's
 * date, and the department choice is read from the saved settings when the instance is built and
 * written back to them whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FineShift.Core.Entities;

namespace FineShift.UI
{
    public class AppState
    {
        private static AppState? _instance;
        public static AppState Instance => _instance ??= new AppState();

        public int SelectedYear { get; set; }
        public int SelectedMonth { get; set; }

        private int? _selectedDepartmentId;
        public int? SelectedDepartmentId
        {
            get => _selectedDepartmentId;
            set
            {
                // Writes to the settings file only on a real change, so assigning the same id
                // again causes no disk write.
                if (_selectedDepartmentId != value)
                {
                    _selectedDepartmentId = value;
                    WindowSettings.SaveSelectedDepartmentId(value);
                }
            }
        }

        /// <summary>
        /// The saved department while it is still listed, else the first listed one, which then
        /// becomes the saved one; null when no department is listed.
        /// </summary>
        public int? ResolveDepartmentId(IList<Department> departments)
        {
            if (SelectedDepartmentId.HasValue && departments.Any(d => d.Id == SelectedDepartmentId.Value))
                return SelectedDepartmentId;
            if (departments.Count == 0) return null;
            // Going through the setter saves the fallback; e.g. a saved id of 5 with departments
            // [2, 3] returns 2 and stores 2.
            SelectedDepartmentId = departments[0].Id;
            return SelectedDepartmentId;
        }

        private AppState()
        {
            SelectedYear = DateTime.Today.Year;
            SelectedMonth = DateTime.Today.Month;

            // 永続化設定から前回選択部署をロード
            var settings = WindowSettings.Load();
            if (settings.SelectedDepartmentId.HasValue)
            {
                // Assigns the field and not the property, so loading does not trigger a save back
                // to the same file.
                _selectedDepartmentId = settings.SelectedDepartmentId;
            }
        }
    }
}
