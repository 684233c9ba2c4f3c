namespace FineShift.Core.Entities
{
    /// <summary>
    /// A department (ward or section) that owns its staff, demands and rules.
    /// </summary>
    public class Department
    {
        public int Id { get; set; }

        // 部署名
        public string Name { get; set; } = string.Empty;

        // 説明
        public string Description { get; set; } = string.Empty;

        // 表示順序
        public int SortOrder { get; set; }
    }
}
