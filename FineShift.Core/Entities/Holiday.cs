using System;

namespace FineShift.Core.Entities
{
    /// <summary>
    /// A public holiday; only active ones count for "Holiday" day keys.
    /// </summary>
    public class Holiday
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }
}
