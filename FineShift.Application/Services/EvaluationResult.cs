/*
 * Plain data holders with no logic: an alert record with placeholder text defaults, and a result
 * grouping counts, a rate, a score, alerts and dates.
 */
using System;
using System.Collections.Generic;

namespace FineShift.Application.Services
{
    public class RuleViolationAlert
    {
        public string StaffName { get; set; } = "-";
        public string DateString { get; set; } = "-";
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Severity is a free string, so nothing here keeps it in step with the two violation
        /// counters.
        /// </summary>
        public string Severity { get; set; } = "Warn";
    }

    public class EvaluationResult
    {
        public double ComplianceRate { get; set; }
        public int CriticalViolationCount { get; set; }
        public int WarnViolationCount { get; set; }
        public int TotalCheckCount { get; set; }
        public long PenaltyScore { get; set; }
        public List<RuleViolationAlert> Alerts { get; set; } = new List<RuleViolationAlert>();
        /// <summary>
        /// As a set, it keeps each date once, however often it is added.
        /// </summary>
        public HashSet<DateTime> DemandShortfallDates { get; set; } = new HashSet<DateTime>();
    }
}
