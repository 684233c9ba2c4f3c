/*
 * Requires at least MinRequiredCount staff with a given role or skill per department, optionally
 * on one shift type only. IsHardConstraint is derived from Priority being 10 or more. Setting it
 * to true raises Priority to 10, and setting it to false lowers Priority to 5. Setting it to its
 * current value leaves Priority unchanged, for example a priority of 7 or 15.
 */
namespace FineShift.Core.Entities
{
    public class SkillMixRule
    {
        public int Id { get; set; }

        // 適用組織 (0: 全組織共通, >0: 特定の組織)
        public int DepartmentId { get; set; }

        // 制約をかけたいスキル・役割名
        public string TargetRoleOrSkill { get; set; } = string.Empty;

        // 必要最低人数（必要人数）
        public int MinRequiredCount { get; set; } = 1;

        public int? ShiftTypeId { get; set; } // 対象シフトID (nullなら全シフト)

        // 優先度
        public int Priority { get; set; } = 10;

        // 優先度10以上をハード制約とみなす
        public bool IsHardConstraint { get => Priority >= 10; set { if (value != (Priority >= 10)) Priority = value ? 10 : 5; } }
    }
}
