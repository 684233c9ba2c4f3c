namespace FineShift.Core.Entities
{
    /// <summary>
    /// A count column of the roster screen: how many of the listed shift types each row holds.
    /// </summary>
    public class ShiftSummarySetting
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }

        // 集計名
        public string Name { get; set; } = string.Empty;

        // 集計対象のシフトタイプID（カンマ区切り）
        public string TargetShiftTypeIds { get; set; } = string.Empty;

        // 表示順序
        public int SortOrder { get; set; }
    }
}
