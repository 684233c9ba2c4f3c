/*
 * Stores one generated assignment of a staff member, date and shift type, tagged with a history
 * id.
 */
using System;

namespace FineShift.Core.Entities
{
    public class ShiftResult
    {
        public int HistoryId { get; set; }
        public int StaffId { get; set; }
        public DateTime Date { get; set; }
        public int ShiftTypeId { get; set; }
    }
}
