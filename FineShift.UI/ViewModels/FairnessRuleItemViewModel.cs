/*
 * Plain data holders for rule rows and picker options. Only DayCheckItem raises change
 * notification, through the toolkit-generated IsSelected property backed by _isSelected.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels;

public class FairnessRuleItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string RuleType { get; set; } = string.Empty;
    public string TargetRole { get; set; } = string.Empty;
    public int? ShiftTypeId { get; set; }
    public string ShiftTypeName { get; set; } = string.Empty;
    public int Priority { get; set; }

    /// <summary>
    /// Only the exact string "ShiftTypeCount" gets the shift-count levelling label; any other
    /// RuleType, including empty, gets the weekend-off levelling label.
    /// </summary>
    public string RuleTypeLabel => RuleType == "ShiftTypeCount" ? "勤務種回数平準化" : "土日休み平準化";
}

public class FairRuleTypeItem
{
    public string Value { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
}

public class NextDayRuleTypeItem
{
    public bool IsForbidden { get; set; }
    public string Display { get; set; } = string.Empty;
}

public partial class DayCheckItem : ObservableObject
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    [ObservableProperty]
    private bool _isSelected;
}
