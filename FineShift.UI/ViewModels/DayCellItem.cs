/*
 * Holds the data for one shift-grid row: each ShiftRowItem carries its day cells and the summary
 * counts shown at the end of the row. The cell fields and Count use CommunityToolkit's
 * [ObservableProperty], so the generated properties raise change notifications and bound views
 * refresh when a shift, its colors, a violation flag or the request status changes.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels
{
    /// <summary>
    /// How a cell's shift stands against that staff member's request for the day.
    /// </summary>
    public enum HopeFulfillmentStatus
    {
        None,
        Fulfilled,
        UnfulfilledRequired,
        UnfulfilledOptional
    }

    /// <summary>
    /// 集計列に表示する名称と件数を保持する集計アイテム
    /// </summary>
    public partial class SummaryCountItem : ObservableObject
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Only Count notifies. Name is a plain property, so changing it after binding does not
        /// refresh the view.
        /// </summary>
        [ObservableProperty]
        private int _count;
    }

    /// <summary>
    /// DashboardView の個別シフトセルを表す ObservableObject 派生クラス
    /// </summary>
    public partial class DayCellItem : ObservableObject
    {
        /// <summary>対象の日付</summary>
        public DateTime Date { get; set; }

        [ObservableProperty]
        private int _shiftTypeId;

        [ObservableProperty]
        private string _abbreviation = string.Empty;

        /// <summary>
        /// Opaque ARGB color used until a shift type assigns its own background.
        /// </summary>
        [ObservableProperty]
        private string _colorCode = "#FF607D8B";

        /// <summary>
        /// Opaque white text by default.
        /// </summary>
        [ObservableProperty]
        private string _textColorCode = "#FFFFFFFF";

        [ObservableProperty]
        private bool _isViolation;

        [ObservableProperty]
        private HopeFulfillmentStatus _fulfillmentStatus;

        /// <summary>希望休・希望勤務ツールチップ用テキスト</summary>
        [ObservableProperty]
        private string _hopeText = string.Empty;

        [ObservableProperty]
        private bool _isDemandShortfall;
    }

    /// <summary>
    /// シフト表の1行（スタッフ行 または 集計行）のデータ ViewModel
    /// </summary>
    public class ShiftRowItem
    {
        public int StaffId { get; set; }
        public string StaffName { get; set; } = string.Empty;
        public bool IsSummaryRow { get; set; }
        public string StaffRoles { get; set; } = string.Empty;
        /// <summary>
        /// Plain lists: adding or removing cells after binding raises no notification. Only
        /// property changes inside a cell do.
        /// </summary>
        public List<DayCellItem> Days { get; set; } = new List<DayCellItem>();

        /// <summary>1行の末尾に集計列を表示するためのリスト</summary>
        public List<SummaryCountItem> SummaryCounts { get; set; } = new List<SummaryCountItem>();
    }
}
