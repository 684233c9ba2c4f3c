namespace FineShift.Core.Entities
{
    /// <summary>
    /// Evens out a count across the staff of a department: "ShiftTypeCount" counts ShiftTypeId,
    /// "WeekendHoliday" counts days off on weekends.
    /// </summary>
    public class FairnessRule
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }

        // 対象シフトID（WeekendHoliday では null）
        public int? ShiftTypeId { get; set; }

        // "ShiftTypeCount" or "WeekendHoliday"
        public string RuleType { get; set; } = string.Empty;

        // 優先度
        public int Priority { get; set; } = 5;

        // 対象ロール（空文字列は全員）
        public string TargetRole { get; set; } = string.Empty;
    }
}
