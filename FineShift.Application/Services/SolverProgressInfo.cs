/*
 * Plain mutable holder for four solver progress figures, with no validation or behaviour.
 */
namespace FineShift.Application.Services
{
    public class SolverProgressInfo
    {
        public long PenaltyScore { get; set; }
        public long Branches { get; set; }
        public int CriticalViolations { get; set; }
        public int WarnViolations { get; set; }
    }
}
