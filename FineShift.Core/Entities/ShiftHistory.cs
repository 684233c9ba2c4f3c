using System;

namespace FineShift.Core.Entities
{
    /// <summary>
    /// One generated roster draft for a department and month; its shifts are the ShiftResults
    /// whose HistoryId is this Id.
    /// </summary>
    public class ShiftHistory
    {
        public int Id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int DepartmentId { get; set; }

        // 作成日時
        public DateTime CreatedAt { get; set; }

        // ソルバーのペナルティ合計
        public long PenaltyScore { get; set; }

        // 採用済みか
        public bool IsAdopted { get; set; }

        // 編集ロック
        public bool IsLocked { get; set; }

        // 案A〜E などの表示名
        public string Label { get; set; } = string.Empty;
    }
}
