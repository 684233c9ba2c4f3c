/*
 * Pairs a department id with a weekday pattern string marking holidays for all staff; nothing here
 * parses the pattern.
 */
namespace FineShift.Core.Entities
{
    public class AllStaffHolidayRule
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; } // 0: 全組織共通, >0: 特定の組織
        // 曜日のビットパターン (例: "1000001" = 日曜と土曜が休日)
        public string DayPattern { get; set; } = string.Empty;
    }
}
