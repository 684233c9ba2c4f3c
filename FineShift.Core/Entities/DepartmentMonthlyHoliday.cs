namespace FineShift.Core.Entities
{
    /// <summary>
    /// The number of days off each staff member of a department gets in one month.
    /// </summary>
    public class DepartmentMonthlyHoliday
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }

        // 公休数
        public int HolidayCount { get; set; }
    }
}
