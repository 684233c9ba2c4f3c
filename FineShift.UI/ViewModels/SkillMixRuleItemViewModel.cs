/*
 * Holds one skill-mix rule row: a role or skill, a minimum count, an optional shift type, a
 * hard-or-soft flag and a priority.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels;

public class SkillMixRuleItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string TargetRoleOrSkill { get; set; } = string.Empty;
    public int MinRequiredCount { get; set; }
    public int? ShiftTypeId { get; set; }
    public string ShiftTypeName { get; set; } = string.Empty;
    public bool IsHardConstraint { get; set; }
    public int Priority { get; set; }
}
