/*
 * Holds one pairing rule between targets A and B. Each target is either a role or one staff
 * member, chosen by its TargetType string. Keys and display text are computed from the stored
 * fields on every read, so they reflect whatever the setters last assigned.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels;

public class CombinationRuleItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }

    public string TargetTypeA { get; set; } = "Staff";
    public int StaffIdA { get; set; }
    public string RoleA { get; set; } = string.Empty;
    public string StaffNameA { get; set; } = string.Empty;

    public string TargetTypeB { get; set; } = "Staff";
    public int StaffIdB { get; set; }
    public string RoleB { get; set; } = string.Empty;
    public string StaffNameB { get; set; } = string.Empty;

    /// <summary>
    /// TargetType is compared ignoring case, and any value other than "Role" falls back to the
    /// staff form. For example, "role" with RoleA "Leader" gives "Role:Leader", while "Staff" with
    /// StaffIdA 7 gives "Staff:7".
    /// </summary>
    public string KeyA => string.Equals(TargetTypeA, "Role", StringComparison.OrdinalIgnoreCase) ? $"Role:{RoleA}" : $"Staff:{StaffIdA}";
    public string KeyB => string.Equals(TargetTypeB, "Role", StringComparison.OrdinalIgnoreCase) ? $"Role:{RoleB}" : $"Staff:{StaffIdB}";

    public string TargetDisplayA => string.Equals(TargetTypeA, "Role", StringComparison.OrdinalIgnoreCase) ? $"[役割] {RoleA}" : $"[職員] {StaffNameA}";
    public string TargetDisplayB => string.Equals(TargetTypeB, "Role", StringComparison.OrdinalIgnoreCase) ? $"[役割] {RoleB}" : $"[職員] {StaffNameB}";

    public int? ShiftTypeId { get; set; }
    public string ShiftTypeName { get; set; } = string.Empty;
    public string ConstraintType { get; set; } = "AvoidTogether";
    /// <summary>
    /// Only the exact, case-sensitive "RequireTogether" counts as a required pair; the default and
    /// every other value display as a prohibition.
    /// </summary>
    public string ConstraintTypeDisplay => ConstraintType == "RequireTogether" ? "必須(ペア)" : "禁止(NG)";
    public string ConditionDisplay => ConstraintType == "RequireTogether"
        ? $"「{TargetDisplayA}」が入る時は「{TargetDisplayB}」も同シフトに必須"
        : $"「{TargetDisplayA}」×「{TargetDisplayB}」の同シフト同時配置NG";
    public int Priority { get; set; } = 10;
    /// <summary>
    /// A priority below 10 is shown as its number, and 10 or above gets an absolute label, so 12
    /// also displays as 10.
    /// </summary>
    public string PriorityDisplay => Priority < 10 ? $"{Priority}" : (ConstraintType == "RequireTogether" ? "10 (絶対必須)" : "10 (絶対NG)");
}
