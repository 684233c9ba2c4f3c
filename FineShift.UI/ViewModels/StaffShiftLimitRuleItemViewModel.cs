/*
 * Holds one limit row for a shift type, with an optional StaffId, a TargetSkill, count bounds,
 * consecutive-day and consecutive-set bounds, and a priority. These are stored as given.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels;

public class StaffShiftLimitRuleItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public int? StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public string TargetSkill { get; set; } = string.Empty;
    public int ShiftTypeId { get; set; }
    public string ShiftTypeName { get; set; } = string.Empty;
    public int MaxCount { get; set; }
    public int MinCount { get; set; }
    public int MaxConsecutiveDays { get; set; }
    public int MinConsecutiveDays { get; set; }
    public int MaxConsecutiveSets { get; set; }
    public int Priority { get; set; }
}
