/*
 * Caps how often a shift type is assigned per department and skill, or per single staff member
 * when StaffId is set. It holds minimum and maximum counts and limits on consecutive runs. Maximum
 * consecutive days and sets default to 99, minimum consecutive days to 1, and Priority defaults to
 * 5 rather than 10.
 */
namespace FineShift.Core.Entities
{
    public class StaffShiftLimitRule
    {
        public int Id { get; set; }

        // 適用組織 (0: 全組織共通, >0: 特定の組織)
        public int DepartmentId { get; set; }

        // シフトタイプID
        public int ShiftTypeId { get; set; }

        // スキル・役割名
        public string TargetSkill { get; set; } = string.Empty;

        // 最大配置人数
        public int MaxCount { get; set; }

        // 最小配置人数
        public int MinCount { get; set; }

        // 特定のスタッフ単位に制限をかけたい場合（全体適用なら null）
        public int? StaffId { get; set; }

        // 連続最大日数
        public int MaxConsecutiveDays { get; set; } = 99;

        // 連続最小日数
        public int MinConsecutiveDays { get; set; } = 1;

        // 連続最大セット数
        public int MaxConsecutiveSets { get; set; } = 99;

        // 優先度
        public int Priority { get; set; } = 5;
    }
}
