/*
 * Defines a shift kind with a display name, abbreviation, colors, working and half-day flags, a
 * start hour and a sort order. It also holds adjacency rules: a preferred next-day shift, a
 * comma-separated list of forbidden next-day shifts, and a preferred previous-day shift, each with
 * its own priority. An empty AllowedDepartmentIds makes the shift available to every department.
 */
namespace FineShift.Core.Entities
{
    public class ShiftType
    {
        // シフトの種類を識別するためのユニークな番号
        public int Id { get; set; }

        // シフトの正式名称（UIに表示される）
        // 例：「日勤」「夜勤Aパターン」
        public string Name { get; set; } = string.Empty;

        // 表の中に小さく表示される記号
        // 例：「日」「夜A」「休」
        public string Abbreviation { get; set; } = string.Empty;

        // 枠を塗る色（カラーコード）
        public string ColorCode { get; set; } = "#FFFFFFFF";

        // 文字の色（カラーコード）
        public string TextColorCode { get; set; } = "#FF000000";

        // 勤務シフトかどうか
        public bool IsWorkingShift { get; set; }

        // 組織ごとに使用可能なシフトを切り分けたい場合に使用
        // 空文字列の場合は「全組織で使用可能」
        public string AllowedDepartmentIds { get; set; } = string.Empty;

        // 半休扱いかどうかのフラグ
        public bool IsHalfDay { get; set; }

        // シフトの開始時刻（時）
        public int StartTimeHours { get; set; }

        // 次日指定
        public int? NextDayShiftTypeId { get; set; }    // 単一の次日指定
        public int SetPriority { get; set; } = 10;     // 次日指定の優先度
        public string ForbiddenNextDayShiftTypeIds { get; set; } = string.Empty; // 禁止する次日指定のカンマ区切りIDリスト
        public int ForbiddenPriority { get; set; } = 10; // 禁止する次日指定の優先度

        // 前日指定
        public int? PreviousDayShiftTypeId { get; set; }   // 単一の前日指定
        /// <summary>
        /// Weights PreviousDayShiftTypeId the same way SetPriority weights NextDayShiftTypeId;
        /// defaults to 10.
        /// </summary>
        public int PreviousSetPriority { get; set; } = 10;   // 前日指定の優先度

        // 表示順序
        public int SortOrder { get; set; }
    }
}
