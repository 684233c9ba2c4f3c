namespace FineShift.Core.Entities
{
    /// <summary>
    /// One staff member of a department, with the roles and shift types the solver reads.
    /// </summary>
    public class Staff
    {
        public int Id { get; set; }

        // 職員番号
        public string StaffNumber { get; set; } = string.Empty;

        // 氏名
        public string Name { get; set; } = string.Empty;

        // 所属組織ID
        public int DepartmentId { get; set; }

        // 役割（カンマ区切り）
        public string Roles { get; set; } = string.Empty;

        // スキル（カンマ区切り）
        public string Skills { get; set; } = string.Empty;

        // 公休数の制約から除外するか
        public bool IsHolidayConstraintExcluded { get; set; }

        // 個別の公休数（null なら部署の設定に従う）
        public int? CustomHolidayCount { get; set; }

        // 許可する勤務種別ID（カンマ区切り / 空文字列は全種別）
        public string AllowedShiftTypeIds { get; set; } = string.Empty;

        // 表示順序
        public int SortOrder { get; set; }

        // 週末の連続勤務を制限するか
        public bool RestrictWeekendConsecutive { get; set; }
    }
}
