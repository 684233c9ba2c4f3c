/*
 * Records which shift type one staff member actually worked on one date in the previous month.
 */
using System;

namespace FineShift.Core.Entities
{
    // 前月のシフト実績
    public class PreviousMonthData
    {
        public int Id { get; set; }

        // 記録があった人
        public int StaffId { get; set; }

        // 記録があった日
        public DateTime Date { get; set; }

        // 記録されたシフトタイプID
        public int ShiftTypeId { get; set; }
    }
}
