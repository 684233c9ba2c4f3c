using System;
using System.Collections.Generic;
using System.Linq;

namespace FineShift.Core.Entities
{
    /// <summary>
    /// States what may or must follow a given shift on the next day.
    /// </summary>
    public class ShiftNextDayRule
    {
        public int Id { get; set; }

        // 適用組織 (0: 全組織共通, >0: 特定の組織)
        public int DepartmentId { get; set; }

        // もし（前の日）このシフトをやったら
        public int PrecedingShiftTypeId { get; set; }

        // ターゲットロール (カンマ区切り / 空文字列は全スタッフ対象)
        // 例:
        // - "Staff"           -> Staff ロールのスタッフのみに適用
        // - "Manager"         -> Manager ロールのスタッフのみに適用
        // - "Staff,Manager"   -> Staff と Manager 両方に適用（カンマ区切り）
        // - ""                -> 全スタッフに適用（共通対象）
        public string TargetRole { get; set; } = string.Empty;

        // 翌日のシフト（単一指定）
        public int RequiredNextShiftTypeId { get; set; }

        // 対象となる次の日のシフトタイプID一覧（カンマ区切り）
        // 空文字列の場合は RequiredNextShiftTypeId をフォールバックとして使用
        public string RequiredNextShiftTypeIds { get; set; } = string.Empty;

        // 禁止フラグ
        public bool IsForbidden { get; set; }

        // 複数ターゲット対応のヘルパーメソッド
        // RequiredNextShiftTypeIds が空の場合は単一 RequiredNextShiftTypeId を List に変換して返す
        public List<int> GetTargetNextShiftTypeIds()
        {
            // A non-empty list takes precedence. Unparsable or non-positive entries and duplicates
            // are dropped, so "3, x,3,0,5" gives [3, 5].
            if (!string.IsNullOrWhiteSpace(RequiredNextShiftTypeIds))
                return RequiredNextShiftTypeIds
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => { int.TryParse(s.Trim(), out int id); return id; })
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
            // Falls back to the single ID. Zero or a negative value means no target, so an empty
            // list is returned.
            if (RequiredNextShiftTypeId > 0)
                return new List<int> { RequiredNextShiftTypeId };
            return new List<int>();
        }

        // 優先度
        public int Priority { get; set; } = 10;

        // ルールの説明（UIでの表示用）
        public string Description { get; set; } = string.Empty;
    }
}
