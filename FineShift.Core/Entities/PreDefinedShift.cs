/*
 * Pins one staff member to a shift type on a date, where off days are shift types too. IsRequired
 * flags the pin as mandatory.
 */
using System;

namespace FineShift.Core.Entities
{
    public class PreDefinedShift
    {
        public int Id { get; set; }

        // 固定先の人
        public int StaffId { get; set; }

        // いつか
        public DateTime Date { get; set; }

        // どのシフト（休みもここに含まれる）
        public int ShiftTypeId { get; set; }

        // 強制フラグ
        public bool IsRequired { get; set; }
    }
}
