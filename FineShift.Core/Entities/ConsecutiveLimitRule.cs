/*
 * Holds one department's limits on consecutive working days and consecutive off days, plus a
 * priority. By default, runs are one to five working days and one to three off days.
 */
namespace FineShift.Core.Entities
{
    public class ConsecutiveLimitRule
    {
        public int Id { get; set; }

        // 適用組織
        public int DepartmentId { get; set; }

        // 出勤（ON）の連続上限/下限
        public int MaxConsecutiveWorkDays { get; set; } = 5;
        public int MinConsecutiveWorkDays { get; set; } = 1;

        // 休み（OFF）の連続上限/下限
        public int MaxConsecutiveHolidayDays { get; set; } = 3;
        public int MinConsecutiveHolidayDays { get; set; } = 1;

        // 優先度
        public int Priority { get; set; } = 10;
    }
}
