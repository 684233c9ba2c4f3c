/*
 * Limits back-to-back repeats of shift A, or of shifts A and B, for a department and role. It has
 * two thresholds: a soft avoid count weighted by AvoidPriority (default 5) and a stricter NG count
 * weighted by NgPriority (default 10). Either count, and shift B, may be null.
 */
namespace FineShift.Core.Entities
{
    public class ShiftSequenceConstraintRule
    {
        public int Id { get; set; }

        // 適用組織 (0: 全組織共通, >0: 特定の組織)
        public int DepartmentId { get; set; }

        // ターゲットロール (ShiftNextDayRule と同様)
        public string TargetRole { get; set; } = string.Empty;

        // シフトパターンA
        public int ShiftTypeId1 { get; set; }

        // シフトパターンB
        public int? ShiftTypeId2 { get; set; }

        // 回避する連続回数
        public int? AvoidConsecutiveCount { get; set; }

        // 絶対に避ける連続回数
        public int? NgConsecutiveCount { get; set; }

        // 避けるペナルティの重さ（通常5）
        public int AvoidPriority { get; set; } = 5;

        // 絶対に避けるペナルティの重さ（通常10）
        public int NgPriority { get; set; } = 10;

        // ルールの説明（UIでの表示用）
        public string Description { get; set; } = string.Empty;
    }
}
