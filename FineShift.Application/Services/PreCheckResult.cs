using System.Collections.Generic;

namespace FineShift.Application.Services
{
    /// <summary>
    /// What ShiftPreCheckService finds before solving: critical errors make the month unsolvable,
    /// warnings mark days where the demand is tight.
    /// </summary>
    public class PreCheckResult
    {
        public List<string> CriticalErrors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public bool HasCriticalErrors => CriticalErrors.Count > 0;
        public bool HasWarnings => Warnings.Count > 0;
    }
}
