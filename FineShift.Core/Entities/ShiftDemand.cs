/*
 * Sets the minimum and maximum number of staff for a department on chosen weekdays and shift
 * types, with optional required roles. Days, shift ids and roles are stored as comma-separated
 * strings, and nothing here parses them.
 */
namespace FineShift.Core.Entities
{
    public class ShiftDemand
    {
        public int Id { get; set; }

        // 対象組織ID
        public int DepartmentId { get; set; }

        // 適用曜日（カンマ区切り）
        public string ApplyDays { get; set; } = string.Empty;

        // 対象のシフトタイプID（カンマ区切り）
        public string TargetShiftTypeIds { get; set; } = string.Empty;

        // 最低配置人数
        public int MinCount { get; set; }

        // 最大配置人数
        public int MaxCount { get; set; }

        // --- スキル（役割）制約 ---
        // カンマ区切りの必要スキル/役割名。
        public string RequiredRoles { get; set; } = string.Empty;

        // 優先度
        public int Priority { get; set; } = 10;
    }
}
