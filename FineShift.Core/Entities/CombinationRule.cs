/*
 * Describes a pairing rule between two sides, each either one staff member or a role, that should
 * avoid or require working together, optionally only on one shift type. Each side keeps both a
 * staff id and a role; its target-type string picks which one applies. IsRequireTogether matches
 * "RequireTogether" exactly, so any other ConstraintType value counts as not required.
 */
namespace FineShift.Core.Entities
{
    public class CombinationRule
    {
        public int Id { get; set; }

        // 対象組織ID
        public int DepartmentId { get; set; }

        // --- 相手A ---
        public string TargetTypeA { get; set; } = "Staff"; // "Staff" or "Skill"
        public int StaffIdA { get; set; }                  // TargetTypeAが"Staff"の場合に使用
        public string RoleA { get; set; } = string.Empty;  // TargetTypeAが"Skill"の場合に使用

        // --- 相手B ---
        public string TargetTypeB { get; set; } = "Staff";
        public int StaffIdB { get; set; }
        public string RoleB { get; set; } = string.Empty;

        // --- ルールの種類 ---
        public string ConstraintType { get; set; } = "AvoidTogether"; // "AvoidTogether" or "RequireTogether"

        // --- シフト指定（任意） ---
        // 特定のシフトタイプにのみ適用する場合にIDをセット。指定がない場合は全シフトに適用。
        public int? ShiftTypeId { get; set; }

        // --- ソルバーへの指示 ---
        // 優先度
        public int Priority { get; set; } = 10;

        // UIおよびロジック用簡易プロパティ
        public bool IsRequireTogether => ConstraintType == "RequireTogether";
    }
}
