/*
 * Holds the grid data for entering shift requests, with one row object per staff member and one
 * cell object per day. Each cell stores a shift type id, its abbreviation and a three-state flag.
 * It derives its text and colours from those values. Because the display values are computed
 * properties, a change to any stored value raises PropertyChanged for all four, so bound cells
 * redraw. SetHope and Clear set or reset the three stored values together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FineShift.UI.ViewModels
{
    /// <summary>
    /// 1行（1人分）
    /// </summary>
    public class PreShiftRowItem
    {
        public int StaffId { get; set; }

        /// <summary>
        /// 表示名（View側DataTrigger用）
        /// </summary>
        public string StaffName { get; set; } = string.Empty;

        /// <summary>
        /// その人が選択肢として利用してよい勤務種別ID
        /// </summary>
        public HashSet<int>? AllowedWorkingShiftIds { get; set; }

        /// <summary>
        /// Holds the day cells of this row. This class sets neither their StaffId nor their Date.
        /// </summary>
        public List<PreShiftCellItem> Days { get; set; } = new();
    }

    /// <summary>
    /// 1セル（1日分）
    /// </summary>
    public partial class PreShiftCellItem : ObservableObject
    {
        [ObservableProperty]
        private int? _shiftTypeId;

        [ObservableProperty]
        private string _shiftAbbreviation = string.Empty;

        /// <summary>
        /// Has three states: null means no entry, true selects the Required brushes and false
        /// selects the Preferred ones. The derived properties depend only on this flag, plus
        /// ShiftAbbreviation for the text.
        /// </summary>
        [ObservableProperty]
        private bool? _isRequired;

        public int StaffId { get; set; }
        public DateTime Date { get; set; }

        // ===== 静的に保持するBrush =====
        private static readonly SolidColorBrush BgRequiredBrush = CreateFrozenBrush("#FFEBEE");
        private static readonly SolidColorBrush BgPreferredBrush = CreateFrozenBrush("#E3F2FD");
        private static readonly SolidColorBrush FgRequiredBrush = CreateFrozenBrush("#C62828");
        private static readonly SolidColorBrush FgPreferredBrush = CreateFrozenBrush("#1565C0");
        private static readonly SolidColorBrush BorderRequiredBrush = CreateFrozenBrush("#EF9A9A");
        private static readonly SolidColorBrush BorderPreferredBrush = CreateFrozenBrush("#90CAF9");

        /// <summary>
        /// Parses a hex colour string and freezes the brush. A frozen brush is read-only, so every
        /// cell can share these static instances without change tracking and from any thread.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Viewで表示するテキスト（Property）
        /// </summary>
        public string DisplayText => IsRequired == null ? "" : ShiftAbbreviation;

        /// <summary>
        /// 背景色（Property）
        /// </summary>
        public System.Windows.Media.Brush CellBackground =>
            IsRequired == null ? Brushes.Transparent
            : IsRequired == true ? BgRequiredBrush : BgPreferredBrush;

        /// <summary>
        /// 文字色（Property）
        /// </summary>
        public System.Windows.Media.Brush CellForeground =>
            IsRequired == null ? Brushes.Black
            : IsRequired == true ? FgRequiredBrush : FgPreferredBrush;

        /// <summary>
        /// 枠線（Property）
        /// </summary>
        public System.Windows.Media.Brush CellBorder =>
            IsRequired == null ? Brushes.Transparent
            : IsRequired == true ? BorderRequiredBrush : BorderPreferredBrush;

        /// <summary>
        /// The computed properties have no backing fields, so a change to a stored value must raise
        /// their notifications by hand. The generated setters call these hooks only when the new
        /// value differs from the old one.
        /// </summary>
        partial void OnShiftTypeIdChanged(int? value) => NotifyAllProperties();

        partial void OnShiftAbbreviationChanged(string value) => NotifyAllProperties();

        partial void OnIsRequiredChanged(bool? value) => NotifyAllProperties();

        public void SetHope(int shiftTypeId, string abbreviation, bool isRequired)
        {
            // The three setters notify up to three times, and the final call still notifies when
            // every value was already equal. For example, after SetHope(3, "D", false) DisplayText
            // is "D" and the Preferred brushes are used.
            ShiftTypeId = shiftTypeId;
            ShiftAbbreviation = abbreviation;
            IsRequired = isRequired;
            NotifyAllProperties();
        }

        public void Clear()
        {
            // After Clear, IsRequired is null. DisplayText is empty, the background and border are
            // transparent, and the text is black.
            ShiftTypeId = null;
            ShiftAbbreviation = string.Empty;
            IsRequired = null;
            NotifyAllProperties();
        }

        /// <summary>
        /// Raises change notices only for the four derived properties. The stored properties notify
        /// through their generated setters.
        /// </summary>
        private void NotifyAllProperties()
        {
            OnPropertyChanged(nameof(DisplayText));
            OnPropertyChanged(nameof(CellBackground));
            OnPropertyChanged(nameof(CellForeground));
            OnPropertyChanged(nameof(CellBorder));
        }
    }
}
