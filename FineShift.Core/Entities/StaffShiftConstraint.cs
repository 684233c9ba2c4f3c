/*
 * Allows or forbids a shift type for staff with a given role, optionally limited to certain
 * weekdays. Weekdays can be given as one DayOfWeek value or as a comma-separated string of day
 * names, and an IsBeforeHoliday flag is also stored.
 */
using System;

namespace FineShift.Core.Entities
{
    // スタッフ属性・曜日によるシフトの許可/禁止
    public class StaffShiftConstraint
    {
        public int Id { get; set; }

        // シフトタイプID
        public int ShiftTypeId { get; set; }

        public bool IsAllowed { get; set; }

        // 曜日指定
        public DayOfWeek? DayOfWeek { get; set; }

        // スタッフ属性。空文字(対象は全員)など
        public string TargetRole { get; set; } = string.Empty;

        // カンマ区切りで指定（例: "月,火,水,木,金"）
        public string ApplyDays { get; set; } = string.Empty;

        public bool IsBeforeHoliday { get; set; }
    }
}
