/*
 * Scores one month of finished shift assignments against many scheduling rules and returns an
 * EvaluationResult with alerts, a compliance rate, severity counts, the dates with too few people
 * and a penalty score. Check first builds lookups keyed by (staff id, calendar date), shift type
 * id and staff id. It then runs a fixed series of independent rule sections, each reading those
 * lookups and the rule lists. Every section adds to the same violations list and to three running
 * totals: checks, violations and penalty. Rules with a priority turn it into a penalty through
 * GetPenaltyWeight, while hard rules add fixed 100000-sized amounts. Alerts are finally sorted by
 * the date parsed from their DateString, then by staff name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FineShift.Core.Entities;

namespace FineShift.Application.Services
{
    /// <summary>
    /// Has no fields, so Check depends only on its arguments and one instance can score any number
    /// of schedules one after another.
    /// </summary>
    public class ShiftRuleCheckerService
    {
        /// <summary>
        /// Turns a rule priority into a penalty weight. Priorities of 10 or more give 10000 and
        /// priorities of 1 or less give 10. Between them the weight grows by a factor of 1.8 per
        /// step and is truncated to int: priority 2 gives 18, priority 5 gives 10 × 1.8^4 =
        /// 104.976, so 104, and priority 9 gives 10 × 1.8^8 ≈ 1101.996, so 1101. Even the largest
        /// weight stays well below the flat 100000 and 50000 amounts that the demand, holiday-count
        /// and other hard checks add.
        /// </summary>
        private int GetPenaltyWeight(int priority)
        {
            if (priority >= 10) return 10000;
            if (priority <= 1) return 10;
            // The cast truncates toward zero, so fractional weights are rounded down, never up.
            return (int)(10 * Math.Pow(1.8, priority - 1));
        }
        /// <summary>
        /// Evaluates the schedule in results over the daysInMonth days that start at startDate,
        /// where day d is startDate.AddDays(d). The required lists are enumerated without null
        /// checks. The optional lists from skillMixRules onward may be null, and their sections are
        /// then skipped. previousMonthData is only ever read for dates before startDate and is
        /// reached through null-conditional calls in most places. The monthly labels and the
        /// department holiday lookup use startDate's Year and Month, so startDate is expected to
        /// lie in the month being scored.
        /// </summary>
        public EvaluationResult Check(
            List<ShiftResult> results,
            DateTime startDate,
            int daysInMonth,
            List<Staff> staffList,
            List<ShiftType> shiftTypes,
            List<ShiftDemand> demands,
            List<Holiday> holidays,
            List<StaffShiftLimitRule> staffShiftLimitRules,
            List<AllStaffHolidayRule> allStaffHolidayRules,
            List<ConsecutiveLimitRule> consecutiveLimitRules,
            List<DepartmentMonthlyHoliday> departmentMonthlyHolidays,
            List<FairnessRule> fairnessRules,
            List<PreviousMonthData> previousMonthData,
            List<SkillMixRule> skillMixRules = null,
            List<PreDefinedShift> preDefinedShifts = null,
            List<ShiftSequenceConstraintRule> sequenceRules = null,
            List<ShiftNextDayRule> nextDayRules = null,
            List<StaffShiftConstraint> staffConstraints = null,
            List<CombinationRule> combinationRules = null)
        {
            // The alerts collected here are the only per-violation detail returned. shortfallDates
            // is a set, so a date short on several demands is listed once.
            var violations = new List<RuleViolationAlert>();
            var shortfallDates = new HashSet<DateTime>();

            // totalChecks and totalViolations together give the compliance rate. Some sections
            // count a check for every condition they evaluate. Others, such as the consecutive-run
            // sections, raise both counters only at the moment a violation is found. Every path
            // that raises totalViolations also raises totalChecks, so violations can never
            // outnumber checks.
            int totalChecks = 0;
            int totalViolations = 0;
            // Kept as long because 100000-per-unit penalties are summed over every day, staff
            // member and rule, and that total can pass int's range on a large department.
            long penaltyScore = 0;

            // Keys on the date part only, so any time of day in ShiftResult.Date is ignored.
            // ToDictionary throws on duplicate keys, so results may hold at most one shift per
            // staff member per calendar day. A missing key means no assignment, and each section
            // decides how to treat that case.
            var resultIndex = results.ToDictionary(
                r => (r.StaffId, r.Date.Date),
                r => r.ShiftTypeId
            );

            // Both dictionaries also throw on duplicate ids. Shift types not present here are
            // treated as unknown, and most sections then skip the day or show "ID:n" instead of a
            // name.
            var shiftTypeIndex = shiftTypes.ToDictionary(s => s.Id);
            var staffDict = staffList.ToDictionary(s => s.Id);

            // デマンド（人員配置）ルールチェック
            for (int d = 0; d < daysInMonth; d++)
            {
                // AddDays keeps startDate's time of day, which is why each lookup below uses
                // date.Date.
                var date = startDate.AddDays(d);
                // Builds the label that rule ApplyDays tokens are matched against. A date in
                // holidays becomes "Holiday" and replaces its weekday. Any other date becomes the
                // first three letters of the English DayOfWeek name, e.g. "Mon" or "Sat". So a
                // demand listing only "Mon" does not apply on a Monday that is a holiday.
                string dayDetail = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : date.DayOfWeek.ToString().Substring(0, 3);

                foreach (var demand in demands)
                {
                    // 翌日が休日かどうか、または翌日が曜日指定されていたりするかをチェック
                    bool isPreviousDayTarget = false;
                    // ApplyDays is a comma list of tokens, trimmed and then matched exactly and
                    // case-sensitively. Blank ApplyDays gives no tokens, so that demand never
                    // applies on any day.
                    var applyDaysList = string.IsNullOrWhiteSpace(demand.ApplyDays) ? new List<string>() : demand.ApplyDays.Split(',').Select(s => s.Trim()).ToList();
                    // "Before…" tokens need the next day's label, and that label is built only
                    // while the next day lies inside the month. So the last day of the month never
                    // matches "BeforeSat" or "BeforeHoliday", whatever follows it.
                    if (d < daysInMonth - 1)
                    {
                        var nextDate = date.AddDays(1);
                        bool isNextDayHoliday = holidays.Any(h => h.Date.Date == nextDate.Date);
                        // The next day's label is always the plain weekday, even when that day is
                        // a holiday, so "BeforeSun" still matches a Saturday whose Sunday is a
                        // holiday.
                        string nextDayDetail = nextDate.DayOfWeek.ToString().Substring(0, 3);

                        // Example: ApplyDays "Sat, BeforeHoliday" applies on every non-holiday
                        // Saturday, and also on any in-month day whose next day is in holidays.
                        if (applyDaysList.Contains("Before" + nextDayDetail))
                        {
                            isPreviousDayTarget = true;
                        }
                        if (isNextDayHoliday && applyDaysList.Contains("BeforeHoliday"))
                        {
                            isPreviousDayTarget = true;
                        }
                    }

                    // A demand applies if the day's own label or a "Before…" token matches, and it
                    // is then checked once for that day.
                    if (applyDaysList.Contains(dayDetail) || isPreviousDayTarget)
                    {
                        // TargetShiftTypeIds is a comma list. Entries that do not parse become -1
                        // and are then dropped, so "3, x, 5" yields {3, 5}. Id 0 is kept here.
                        var targetTypes = demand.TargetShiftTypeIds
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.TryParse(s.Trim(), out var id) ? id : -1)
                            .Where(id => id >= 0).ToHashSet();

                        // Counts only staff in the demand's department who hold its RequiredRoles
                        // according to ShiftSolverService.HasRole and who are assigned one of the
                        // target types on this date. Staff with no assignment that day add
                        // nothing.
                        int actualCount = 0;
                        foreach (var staff in staffList)
                        {
                            if (staff.DepartmentId == demand.DepartmentId &&
                                ShiftSolverService.HasRole(staff.Roles, demand.RequiredRoles))
                            {
                                if (resultIndex.TryGetValue((staff.Id, date.Date), out var stid))
                                {
                                    if (targetTypes.Contains(stid)) actualCount++;
                                }
                            }
                        }
                        // Counted whether the demand passes or fails, once per applicable demand
                        // per day.
                        totalChecks++;
                        // Unknown ids appear as "ID:n" in the message, so an alert can still be
                        // read when the shift type list does not have the id.
                        var targetTypeNames = string.Join(", ", targetTypes.Select(tid => shiftTypeIndex.TryGetValue(tid, out var st) ? st.Name : $"ID:{tid}"));
                        // A shortfall costs a flat 100000 per missing person whatever the
                        // priority. MinCount 3 with 1 assigned adds 200000. Priority only decides
                        // Critical (10 or more) or Warn.
                        if (actualCount < demand.MinCount)
                        {
                            totalViolations++;
                            string severity = demand.Priority >= 10 ? "Critical" : "Warn";
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = "（全体）",
                                DateString = date.ToString("M/d(ddd)"),
                                Message = $"【人員不足】{targetTypeNames}: 必要{demand.MinCount}人に対し{actualCount}人",
                                Severity = severity
                            });
                            // Recorded for the caller through DemandShortfallDates. Overstaffing
                            // is not recorded here.
                            shortfallDates.Add(date.Date);
                            penaltyScore += (demand.MinCount - actualCount) * 100000L;
                        }
                        else if (demand.MaxCount >= 0 && actualCount > demand.MaxCount)
                        {
                            // Reached only when MaxCount is zero or more, so a negative MaxCount
                            // turns off the upper bound. Each person over the cap adds 50000:
                            // MaxCount 4 with 6 assigned adds 100000. This alert is always Warn,
                            // whatever the priority.
                            totalViolations++;
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = "（全体）",
                                DateString = date.ToString("M/d(ddd)"),
                                Message = $"【人員超過】{targetTypeNames}: 上限{demand.MaxCount}人に対し{actualCount}人",
                                Severity = "Warn"
                            });
                            penaltyScore += (actualCount - demand.MaxCount) * 50000L;
                        }
                    }
                }
            }

            // 職員ごとの公休数、連続制限、全員休みルール
            foreach (var staff in staffList)
            {
                // 公休数チェックの除外対象はスキップ
                if (staff.IsHolidayConstraintExcluded) continue;

                // 公休数チェック
                int targetHolidays = staff.CustomHolidayCount ?? 
                                     (departmentMonthlyHolidays.FirstOrDefault(dh => dh.DepartmentId == staff.DepartmentId && dh.Year == startDate.Year && dh.Month == startDate.Month)?.HolidayCount ?? 8);
                
                // The target comes from the staff member's CustomHolidayCount if set. Otherwise it
                // comes from the department's DepartmentMonthlyHoliday row for startDate's year
                // and month, and failing both it is 8. In the loop below, a half-day type adds 0.5
                // whether or not it is a working shift. A full non-working type adds 1. Days with
                // no assignment or an unknown type add nothing, so leaving days empty lowers
                // actualOff.
                double actualOff = 0;
                for (int d = 0; d < daysInMonth; d++)
                {
                    var date = startDate.AddDays(d);
                    if (resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && shiftTypeIndex.TryGetValue(stId, out var si))
                    {
                        if (si.IsHalfDay) actualOff += 0.5;
                        else if (!si.IsWorkingShift) actualOff += 1;
                    }
                }
                totalChecks++;
                // The 0.1 tolerance absorbs the .5 steps that half-days bring, so only a real
                // difference fails, in either direction. The penalty is 100000 per day of
                // difference: target 9 with 7.5 taken adds 150000.
                if (Math.Abs(actualOff - targetHolidays) > 0.1)
                {
                    totalViolations++;
                    violations.Add(new RuleViolationAlert
                    {
                        StaffName = staff.Name,
                        DateString = $"{startDate.Month}月全体",
                        Message = $"【公休数不一致】目標{targetHolidays}日に対し実際{actualOff}日",
                        Severity = "Critical"
                    });
                    penaltyScore += (long)(Math.Abs(actualOff - targetHolidays) * 100000);
                }
            }

            // 全員休み (AllStaffHolidayRule)
            for (int d = 0; d < daysInMonth; d++)
            {
                // Days are labelled the same way as in the demand section, so a holiday date
                // matches only "Holiday" and not its weekday.
                var date = startDate.AddDays(d);
                string dayDetail = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : date.DayOfWeek.ToString().Substring(0, 3);

                foreach (var rule in allStaffHolidayRules)
                {
                    // DayPattern is tested with Contains against the label directly, with no comma
                    // splitting or trimming as for ApplyDays.
                    if (!rule.DayPattern.Contains(dayDetail)) continue;

                    // Covers every staff member of the rule's department, without role filtering,
                    // and also staff excluded from the monthly holiday count.
                    var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();
                    foreach (var staff in targetStaffs)
                    {
                        // One check per staff member, rule and matching day. An unassigned day or
                        // an unknown shift type passes. Only a working shift fails, as Critical
                        // with 100000.
                        totalChecks++;
                        if (resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && shiftTypeIndex.TryGetValue(stId, out var si))
                        {
                            if (si.IsWorkingShift)
                            {
                                totalViolations++;
                                violations.Add(new RuleViolationAlert
                                {
                                    StaffName = staff.Name,
                                    DateString = date.ToString("M/d(ddd)"),
                                    Message = $"【全員休みルール違反】この日は休みのはずが {si.Name} が割り当てられています",
                                    Severity = "Critical"
                                });
                                penaltyScore += 100000;
                            }
                        }
                    }
                }
            }

            // 職員ごと特定シフト制限 (StaffShiftLimitRule)
            foreach (var rule in staffShiftLimitRules)
            {
                // Narrows the department's staff by StaffId if the rule has one. Failing that, it
                // narrows by TargetSkill, an exact trimmed match against a comma entry in Roles,
                // done inline here rather than through HasRole. With neither set, the rule covers
                // the whole department.
                var targets = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();
                if (rule.StaffId.HasValue)
                {
                    targets = targets.Where(s => s.Id == rule.StaffId.Value).ToList();
                }
                else if (!string.IsNullOrEmpty(rule.TargetSkill))
                {
                    targets = targets.Where(s => !string.IsNullOrEmpty(s.Roles) && s.Roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(sk => sk.Trim()).Contains(rule.TargetSkill.Trim())).ToList();
                }

                // Resolved once per rule and reused by the monthly, consecutive, set and
                // minimum-run messages below.
                string shiftName = shiftTypeIndex.TryGetValue(rule.ShiftTypeId, out var stType) ? stType.Name : $"ID:{rule.ShiftTypeId}";

                foreach (var staff in targets)
                {
                    // Counts this month's days assigned exactly the rule's shift type, with no
                    // previous-month days included.
                    int totalInMonth = 0;
                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var date = startDate.AddDays(d);
                        if (resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && stId == rule.ShiftTypeId)
                        {
                            totalInMonth++;
                        }
                    }

                    // 月間回数判定 (30日に無制限指定(999)でない場合のみ)
                    if (rule.MaxCount < daysInMonth)
                    {
                        // MaxCount here also acts as the switch: any value at or above daysInMonth
                        // disables the cap. The excess times the weight is added: MaxCount 4, 6
                        // assignments, priority 5 gives 2 × 104 = 208.
                        totalChecks++;
                        if (totalInMonth > rule.MaxCount)
                        {
                            totalViolations++;
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = staff.Name,
                                DateString = $"{startDate.Month}月全体",
                                Message = $"【月間回数超過】{shiftName}: 上限{rule.MaxCount}回に対し{totalInMonth}回",
                                Severity = rule.Priority >= 10 ? "Critical" : "Warn"
                            });
                            penaltyScore += (totalInMonth - rule.MaxCount) * GetPenaltyWeight(rule.Priority);
                        }
                    }

                    // 月間下限回数判定 (下限が指定されている場合のみ)
                    if (rule.MinCount > 0)
                    {
                        // Only a positive MinCount is enforced. The shortfall times the weight is
                        // added: MinCount 3, 1 assignment, priority 2 gives 2 × 18 = 36.
                        totalChecks++;
                        if (totalInMonth < rule.MinCount)
                        {
                            totalViolations++;
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = staff.Name,
                                DateString = $"{startDate.Month}月全体",
                                Message = $"【月間回数不足】{shiftName}: 下限{rule.MinCount}回に対し{totalInMonth}回",
                                Severity = rule.Priority >= 10 ? "Critical" : "Warn"
                            });
                            penaltyScore += (rule.MinCount - totalInMonth) * GetPenaltyWeight(rule.Priority);
                        }
                    }

                    // 連続回数判定
                    if (rule.MaxConsecutiveDays < daysInMonth)
                    {
                        // Enabled only when MaxConsecutiveDays is below daysInMonth. The run test
                        // works on one flag per day: the maxConsec days before startDate taken
                        // from previousMonthData, followed by every day of the month.
                        int maxConsec = rule.MaxConsecutiveDays;
                        var boolDays = new List<bool>();
                        // Exactly maxConsec previous days are enough, because any run entering the
                        // month already exceeds the cap once those days are all set. A missing
                        // previous-month record counts as not the target shift.
                        for (int i = -maxConsec; i < 0; i++)
                        {
                            var pastDate = startDate.AddDays(i);
                            var pastData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == pastDate.Date);
                            boolDays.Add(pastData != null && pastData.ShiftTypeId == rule.ShiftTypeId);
                        }

                        for (int d = 0; d < daysInMonth; d++)
                        {
                            var date = startDate.AddDays(d);
                            boolDays.Add(resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && stId == rule.ShiftTypeId);
                        }

                        int consecutiveCount = 0;
                        // Flag index i stands for startDate + (i - maxConsec). The count can only
                        // pass maxConsec once at least maxConsec + 1 flags have been read, so i -
                        // maxConsec is never negative and every alert falls inside the month.
                        for (int i = 0; i < boolDays.Count; i++)
                        {
                            if (boolDays[i])
                            {
                                consecutiveCount++;
                                // Fires on every day the run stays over the cap, not once per run.
                                // With a cap of 3, a run of 5 gives alerts on its 4th and 5th
                                // days, each adding the weight. A cap of 0 makes every matching
                                // day an alert.
                                if (consecutiveCount > maxConsec)
                                {
                                    int d = i - maxConsec;
                                    var date = startDate.AddDays(d);
                                    // Here the check is counted only when it fails, so both
                                    // counters rise together.
                                    totalChecks++;
                                    totalViolations++;
                                    violations.Add(new RuleViolationAlert
                                    {
                                        StaffName = staff.Name,
                                        DateString = date.ToString("M/d(ddd)"),
                                        Message = $"【連続種別超過】{shiftName}: {consecutiveCount}日連続（上限{maxConsec}日）",
                                        Severity = rule.Priority >= 10 ? "Critical" : "Warn"
                                    });
                                    penaltyScore += GetPenaltyWeight(rule.Priority);
                                }
                            }
                            else
                            {
                                consecutiveCount = 0;
                            }
                        }
                    }

                    // 翌日セット連続回数判定
                    if (shiftTypeIndex.TryGetValue(rule.ShiftTypeId, out var targetSt))
                    {
                        // Applies only when the rule's shift type names a NextDayShiftTypeId and
                        // MaxConsecutiveSets is below daysInMonth. setBools[i] is true when day i
                        // holds the rule's shift and day i+1 holds that next-day type. Sets that
                        // begin in the previous month are not looked at.
                        if (targetSt.NextDayShiftTypeId is int nextDayTypeId && rule.MaxConsecutiveSets < daysInMonth)
                        {
                            int maxSets = rule.MaxConsecutiveSets;
                            var setBools = new bool[daysInMonth - 1];
                            for (int i = 0; i < daysInMonth - 1; i++)
                            {
                                var d1 = startDate.AddDays(i);
                                var d2 = startDate.AddDays(i + 1);
                                bool isPair1 = resultIndex.TryGetValue((staff.Id, d1.Date), out var id1) && id1 == rule.ShiftTypeId;
                                bool isPair2 = resultIndex.TryGetValue((staff.Id, d2.Date), out var id2) && id2 == nextDayTypeId;
                                setBools[i] = isPair1 && isPair2;
                            }
                            // A set takes two days, so back-to-back sets start two days apart.
                            // Scanning even start days (offset 0) and odd start days (offset 1)
                            // separately follows each chain, and a gap resets it. Example: sets
                            // starting on days 0, 2 and 4 with a cap of 2 give one alert, on day
                            // 4.
                            for (int offset = 0; offset < 2; offset++)
                            {
                                int consecSets = 0;
                                for (int i = offset; i < daysInMonth - 1; i += 2)
                                {
                                    if (setBools[i])
                                    {
                                        consecSets++;
                                        if (consecSets > maxSets)
                                        {
                                            // The alert is dated on the first day of the set that
                                            // exceeds the cap, and the weight is added once for
                                            // each such set.
                                            var date = startDate.AddDays(i);
                                            totalChecks++;
                                            totalViolations++;
                                            violations.Add(new RuleViolationAlert
                                            {
                                                StaffName = staff.Name,
                                                DateString = date.ToString("M/d(ddd)"),
                                                Message = $"【セット連続超過】{shiftName}-{shiftTypeIndex[nextDayTypeId].Name}: {consecSets}連続セット（上限{maxSets}セット）",
                                                Severity = rule.Priority >= 10 ? "Critical" : "Warn"
                                            });
                                            penaltyScore += GetPenaltyWeight(rule.Priority);
                                        }
                                    }
                                    else
                                    {
                                        consecSets = 0;
                                    }
                                }
                            }
                        }
                    }

                    // 対象シフト種別の最小連続回数チェック (≥2 または ≥3日など)
                    if (rule.MinConsecutiveDays > 1)
                    {
                        // Enforced only when MinConsecutiveDays is above 1. The flag list always
                        // covers six previous-month days, each taken as not the target if no
                        // record exists, followed by the month's days. Each entry keeps its date
                        // so that the blocks keep their dates too.
                        int minConsec = rule.MinConsecutiveDays;
                        var boolDays = new List<(bool isTarget, DateTime date)>();
                        for (int i = -6; i < 0; i++)
                        {
                            var pastDate = startDate.AddDays(i);
                            var pastData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == pastDate.Date);
                            boolDays.Add((pastData != null && pastData.ShiftTypeId == rule.ShiftTypeId, pastDate));
                        }
                        for (int d = 0; d < daysInMonth; d++)
                        {
                            var date = startDate.AddDays(d);
                            bool isTargetDay = resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && stId == rule.ShiftTypeId;
                            boolDays.Add((isTargetDay, date));
                        }

                        // Splits the flags into blocks of back-to-back target days. A non-target
                        // day closes the open block, and the last open block is added after the
                        // loop.
                        var blocks = new List<List<DateTime>>();
                        var currentBlock = new List<DateTime>();
                        foreach (var b in boolDays)
                        {
                            if (b.isTarget) currentBlock.Add(b.date);
                            else
                            {
                                if (currentBlock.Count > 0) blocks.Add(currentBlock);
                                currentBlock = new List<DateTime>();
                            }
                        }
                        if (currentBlock.Count > 0) blocks.Add(currentBlock);

                        if (blocks.Count > 0)
                        {
                            // firstBlockDate is startDate minus six days and lastBlockDate is the
                            // month's last day. Only blocks lying strictly between them are
                            // judged, so a block that could extend past the data at either end is
                            // never called short. Blocks lying wholly in the six previous days
                            // still qualify.
                            var firstBlockDate = boolDays[0].date;
                            var lastBlockDate = startDate.AddDays(daysInMonth - 1);
                            
                            foreach (var block in blocks)
                            {
                                // 月初・月末スタート・ラストを含む連続は除外。内部で途切れているかつ最小連続未満のケースのみ検出
                                if (block.First() > firstBlockDate && block.Last() < lastBlockDate)
                                {
                                    // Example: minimum 3, a 2-day block on days 10 and 11 at
                                    // priority 5 adds (3 − 2) × 104 = 104. The alert shows the
                                    // block's first and last dates.
                                    if (block.Count < minConsec)
                                    {
                                        totalChecks++;
                                        totalViolations++;
                                        violations.Add(new RuleViolationAlert
                                        {
                                            StaffName = staff.Name,
                                            DateString = $"{block.First():M/d}〜{block.Last():M/d}",
                                            Message = $"【連続種別不足】{shiftName}: {block.Count}日連続（下限{minConsec}日）",
                                            Severity = rule.Priority >= 10 ? "Critical" : "Warn"
                                        });
                                        penaltyScore += (minConsec - block.Count) * GetPenaltyWeight(rule.Priority);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 連続勤務・連続公休制限チェック
            foreach (var staff in staffList)
            {
                // Uses the first limit rule for the staff member's department. Without one, the
                // work cap is 5, the holiday cap is 99 (disabled below), the alerts are Warn and
                // each one costs 100000.
                var limitRule = consecutiveLimitRules.FirstOrDefault(r => r.DepartmentId == staff.DepartmentId);
                int maxWork = limitRule?.MaxConsecutiveWorkDays ?? 5;
                int maxHol = limitRule?.MaxConsecutiveHolidayDays ?? 99;

                int currentWork = 0;
                int currentHol = 0;

                // 前月データから最大31日前まで遡って調査
                if (previousMonthData != null && previousMonthData.Count > 0)
                {
                    // Day −1 decides whether a work run or a holiday run is being counted. Earlier
                    // days extend the run only while they are the same kind. The walk stops at a
                    // missing record, an unknown shift type, a change of kind, or 31 days back.
                    // Example: −1 and −2 worked and −3 off gives currentWork 2.
                    for (int i = -1; i >= -31; i--)
                    {
                        var pastDate = startDate.AddDays(i);
                        var pastData = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == pastDate.Date);
                        if (pastData == null) break;

                        if (!shiftTypeIndex.TryGetValue(pastData.ShiftTypeId, out var stype)) break;

                        if (i == -1)
                        {
                            if (stype.IsWorkingShift) currentWork = 1;
                            else currentHol = 1;
                        }
                        else
                        {
                            if (currentWork > 0)
                            {
                                if (!stype.IsWorkingShift) break;
                                currentWork++;
                            }
                            else if (currentHol > 0)
                            {
                                if (stype.IsWorkingShift) break;
                                currentHol++;
                            }
                        }
                    }
                }

                // A day with no assignment or an unknown shift type counts as a holiday day, so it
                // breaks work runs and lengthens holiday runs.
                for (int d = 0; d < daysInMonth; d++)
                {
                    var date = startDate.AddDays(d);
                    bool isWorkingDay = false;
                    if (resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && shiftTypeIndex.TryGetValue(stId, out var si))
                    {
                        isWorkingDay = si.IsWorkingShift;
                    }

                    if (isWorkingDay)
                    {
                        currentWork++;
                        currentHol = 0;
                    }
                    else
                    {
                        currentHol++;
                        currentWork = 0;
                    }

                    // 連続勤務超過
                    if (maxWork > 0 && maxWork < 99 && currentWork > maxWork)
                    {
                        // A cap is enforced only if it is between 1 and 98. The alert repeats on
                        // each day past the cap: cap 5 gives alerts on the 6th, 7th and later days
                        // of a run. With no rule, limitRule?.Priority is null, the comparison is
                        // false, and the alert is Warn although it costs 100000.
                        totalChecks++;
                        totalViolations++;
                        string severity = limitRule?.Priority >= 10 ? "Critical" : "Warn";
                        violations.Add(new RuleViolationAlert
                        {
                            StaffName = staff.Name,
                            DateString = date.ToString("M/d(ddd)"),
                            Message = $"【連勤超過】{currentWork}日連続勤務（上限{maxWork}日）",
                            Severity = severity
                        });
                        penaltyScore += limitRule != null ? GetPenaltyWeight(limitRule.Priority) : 100000;
                    }

                    // 連続公休超過
                    if (maxHol > 0 && maxHol < 99 && currentHol > maxHol)
                    {
                        // This is the same per-day rule as the work cap, applied to holiday runs.
                        // Without a rule the default of 99 leaves it switched off.
                        totalChecks++;
                        totalViolations++;
                        violations.Add(new RuleViolationAlert
                        {
                            StaffName = staff.Name,
                            DateString = date.ToString("M/d(ddd)"),
                            Message = $"【連休超過】{currentHol}日連続休暇（上限{maxHol}日）",
                            Severity = limitRule?.Priority >= 10 ? "Critical" : "Warn"
                        });
                        penaltyScore += limitRule != null ? GetPenaltyWeight(limitRule.Priority) : 100000;
                    }
                }

                // A minimum of 1, the default when no rule exists, means any block length is
                // acceptable, and the section below is skipped unless one of the minimums is above
                // 1.
                int minWork = limitRule?.MinConsecutiveWorkDays ?? 1;
                int minHol = limitRule?.MinConsecutiveHolidayDays ?? 1;

                if (minWork > 1 || minHol > 1)
                {
                    // 前月データと今月のデータを1つに連結
                    var allDaysRecords = new List<(bool isWork, DateTime date)>();
                    // Up to six previous days are added, but only those with a record, which
                    // differs from the minimum-run check above. An unknown type there counts as
                    // not working. With no previous data, the list starts at startDate.
                    for (int i = -6; i < 0; i++)
                    {
                        var pastDate = startDate.AddDays(i);
                        var pastData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == pastDate.Date);
                        if (pastData != null)
                        {
                            var stype = shiftTypes.FirstOrDefault(s => s.Id == pastData.ShiftTypeId);
                            allDaysRecords.Add((stype != null && stype.IsWorkingShift, pastDate));
                        }
                    }
                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var date = startDate.AddDays(d);
                        bool isWork = false;
                        // As in the maximum checks, an unassigned or unknown day counts as not
                        // working.
                        if (resultIndex.TryGetValue((staff.Id, date.Date), out var stId) && shiftTypeIndex.TryGetValue(stId, out var st))
                        {
                            isWork = st.IsWorkingShift;
                        }
                        allDaysRecords.Add((isWork, date));
                    }

                    // 連続する同じステータスの塊（ブロック）に分割
                    var blocks = new List<(bool isWork, List<DateTime> days)>();
                    if (allDaysRecords.Count > 0)
                    {
                        // Groups the records into blocks that alternate work and non-work, each
                        // with its dates. For W W O W W the blocks are [W W], [O], [W W].
                        bool curr = allDaysRecords[0].isWork;
                        var currDays = new List<DateTime> { allDaysRecords[0].date };
                        for (int i = 1; i < allDaysRecords.Count; i++)
                        {
                            if (allDaysRecords[i].isWork == curr)
                            {
                                currDays.Add(allDaysRecords[i].date);
                            }
                            else
                            {
                                blocks.Add((curr, currDays));
                                curr = allDaysRecords[i].isWork;
                                currDays = new List<DateTime> { allDaysRecords[i].date };
                            }
                        }
                        blocks.Add((curr, currDays));
                    }

                    if (blocks.Count > 0)
                    {
                        // A block is judged only if it starts after the first record and ends
                        // before the month's last day, because a block touching either edge may
                        // run on into days not in the list.
                        var firstBlockDate = allDaysRecords[0].date;
                        var lastBlockDate = startDate.AddDays(daysInMonth - 1);
                        // Again a missing rule gives Warn, because a null priority compares as
                        // false.
                        string sev = limitRule?.Priority >= 10 ? "Critical" : "Warn";

                        foreach (var blk in blocks)
                        {
                            // 連続ブロックの先頭と末尾がスタート日(月初頭)かつエンド日(月末)を含まない場合のみチェック
                            bool hasNoEdgeConstraint = blk.days.First() > firstBlockDate && blk.days.Last() < lastBlockDate;
                            
                            if (hasNoEdgeConstraint)
                            {
                                if (blk.isWork)
                                {
                                    if (minWork > 1 && blk.days.Count < minWork)
                                    {
                                        totalChecks++;
                                        totalViolations++;
                                        violations.Add(new RuleViolationAlert
                                        {
                                            StaffName = staff.Name,
                                            DateString = $"{blk.days.First():M/d}〜{blk.days.Last():M/d}",
                                            Message = $"【連勤不足】{blk.days.Count}日連続勤務（下限{minWork}日）",
                                            Severity = sev
                                        });
                                        // Example: minimum 3 work days, a 2-day work block at
                                        // priority 2 adds (3 − 2) × 18 = 18. With no rule, each
                                        // missing day costs 100000.
                                        penaltyScore += (minWork - blk.days.Count) * (limitRule != null ? GetPenaltyWeight(limitRule.Priority) : 100000);
                                    }
                                }
                                else
                                {
                                    if (minHol > 1 && blk.days.Count < minHol)
                                    {
                                        totalChecks++;
                                        totalViolations++;
                                        violations.Add(new RuleViolationAlert
                                        {
                                            StaffName = staff.Name,
                                            DateString = $"{blk.days.First():M/d}〜{blk.days.Last():M/d}",
                                            Message = $"【連休不足】{blk.days.Count}日連続休暇（下限{minHol}日）",
                                            Severity = sev
                                        });
                                        // Example: minimum 2 holidays, a single day off between
                                        // two work blocks gives one alert, dated on that day,
                                        // adding (2 − 1) × weight.
                                        penaltyScore += (minHol - blk.days.Count) * (limitRule != null ? GetPenaltyWeight(limitRule.Priority) : 100000);
                                    }
                                }
                            }
                        }
                    }
                }

                // 土日連続出勤の禁止チェック
                if (staff.RestrictWeekendConsecutive)
                {
                    // Takes only Saturdays whose Sunday still falls in the month, because d stops
                    // one day short of the end. A Saturday on the month's last day is left out.
                    var weekendPairs = new List<(DateTime Sat, DateTime Sun)>();
                    for (int d = 0; d < daysInMonth - 1; d++)
                    {
                        var date = startDate.AddDays(d);
                        if (date.DayOfWeek == DayOfWeek.Saturday)
                        {
                            weekendPairs.Add((date, date.AddDays(1)));
                        }
                    }

                    if (weekendPairs.Any())
                    {
                        // Finds the Sunday on or before startDate and the Saturday before it, and
                        // looks both up in previousMonthData. Example: a month starting on
                        // Wednesday looks back three and four days.
                        var prevSun = startDate;
                        while (prevSun.DayOfWeek != DayOfWeek.Sunday) prevSun = prevSun.AddDays(-1);
                        var prevSat = prevSun.AddDays(-1);

                        // The earlier weekend counts as worked if either day has a working shift.
                        // A missing record or an unknown type counts as not worked.
                        bool prevWeekendWorked = false;
                        var satData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == prevSat.Date);
                        var sunData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == prevSun.Date);
                        if (satData != null)
                        {
                            var st = shiftTypes.FirstOrDefault(s => s.Id == satData.ShiftTypeId);
                            if (st != null && st.IsWorkingShift) prevWeekendWorked = true;
                        }
                        if (sunData != null)
                        {
                            var st = shiftTypes.FirstOrDefault(s => s.Id == sunData.ShiftTypeId);
                            if (st != null && st.IsWorkingShift) prevWeekendWorked = true;
                        }

                        // The same either-day test is applied to each in-month weekend, in
                        // calendar order, so index i+1 is always the next weekend.
                        var weekendWorked = new List<bool>();
                        foreach (var pair in weekendPairs)
                        {
                            bool workedInPair = false;
                            if (resultIndex.TryGetValue((staff.Id, pair.Sat.Date), out var satSid) && shiftTypeIndex.TryGetValue(satSid, out var satSt) && satSt.IsWorkingShift)
                                workedInPair = true;
                            if (resultIndex.TryGetValue((staff.Id, pair.Sun.Date), out var sunSid) && shiftTypeIndex.TryGetValue(sunSid, out var sunSt) && sunSt.IsWorkingShift)
                                workedInPair = true;
                            weekendWorked.Add(workedInPair);
                        }

                        // Links the earlier weekend to the month's first full weekend only, with
                        // the alert dated on that Saturday.
                        if (prevWeekendWorked && weekendWorked.Count > 0 && weekendWorked[0])
                        {
                            totalChecks++;
                            totalViolations++;
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = staff.Name,
                                DateString = weekendPairs[0].Sat.ToString("M/d(ddd)"),
                                Message = "【週末連勤違反】2週連続で週末に出勤しています（前月末からの連続）",
                                Severity = "Critical"
                            });
                            penaltyScore += 100000;
                        }

                        // Every pair of back-to-back worked weekends is flagged on the later
                        // Saturday. Three worked weekends in a row give two alerts, each Critical
                        // with 100000.
                        for (int i = 0; i < weekendWorked.Count - 1; i++)
                        {
                            if (weekendWorked[i] && weekendWorked[i + 1])
                            {
                                totalChecks++;
                                totalViolations++;
                                violations.Add(new RuleViolationAlert
                                {
                                    StaffName = staff.Name,
                                    DateString = weekendPairs[i + 1].Sat.ToString("M/d(ddd)"),
                                    Message = "【週末連勤違反】2週連続で週末に出勤しています",
                                    Severity = "Critical"
                                });
                                penaltyScore += 100000;
                            }
                        }
                    }
                }
            }

            // 平準化 (FairnessRule)
            foreach (var rule in fairnessRules)
            {
                // Targets department staff that HasRole accepts for TargetRole.
                var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId && ShiftSolverService.HasRole(s.Roles, rule.TargetRole)).ToList();

                if (rule.RuleType == "ShiftTypeCount" && rule.ShiftTypeId.HasValue)
                {
                    int fairShiftId = rule.ShiftTypeId.Value;
                    // For a shift-count rule, staff whose AllowedShiftTypeIds leaves out the
                    // rule's shift are dropped, so they do not pull the minimum down. A blank list
                    // counts as allowing every shift.
                    targetStaffs = targetStaffs.Where(s =>
                    {
                        if (string.IsNullOrWhiteSpace(s.AllowedShiftTypeIds)) return true;
                        return s.AllowedShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(x => int.TryParse(x.Trim(), out var id) && id == fairShiftId);
                    }).ToList();
                }

                // A spread needs at least two people, so a rule matching fewer staff adds no
                // check.
                if (targetStaffs.Count > 1)
                {
                    var counts = new List<int>();
                    string itemName = "";

                    // Only the two RuleType values handled below produce counts. Any other value
                    // leaves counts empty, so nothing is checked or counted.
                    if (rule.RuleType == "ShiftTypeCount" && rule.ShiftTypeId.HasValue)
                    {
                        itemName = (shiftTypeIndex.TryGetValue(rule.ShiftTypeId.Value, out var st) ? st.Name : $"ID:{rule.ShiftTypeId.Value}") + "回数";
                        foreach (var staff in targetStaffs)
                        {
                            int count = 0;
                            for (int d = 0; d < daysInMonth; d++)
                            {
                                var date = startDate.AddDays(d);
                                if (resultIndex.TryGetValue((staff.Id, date.Date), out var sId) && sId == rule.ShiftTypeId.Value)
                                {
                                    count++;
                                }
                            }
                            counts.Add(count);
                        }
                    }
                    else if (rule.RuleType == "WeekendHoliday")
                    {
                        itemName = "土日休み回数";
                        foreach (var staff in targetStaffs)
                        {
                            int count = 0;
                            for (int d = 0; d < daysInMonth; d++)
                            {
                                var date = startDate.AddDays(d);
                                // Holidays count as weekend days here. Only days with a known
                                // non-working shift are counted, so unassigned weekend days add
                                // nothing.
                                bool isWeekend = holidays.Any(h => h.Date.Date == date.Date) || date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
                                if (isWeekend)
                                {
                                    if (resultIndex.TryGetValue((staff.Id, date.Date), out var sId) && shiftTypeIndex.TryGetValue(sId, out var st) && !st.IsWorkingShift)
                                    {
                                        count++;
                                    }
                                }
                            }
                            counts.Add(count);
                        }
                    }

                    if (counts.Count > 0)
                    {
                        // Compares the largest and smallest count among target staff. Counts of 2,
                        // 4 and 5 give a difference of 3, one more than 1 is a violation, and at
                        // priority 5 it adds (3 − 1) × 104 = 208.
                        int max = counts.Max();
                        int min = counts.Min();
                        int diff = max - min;

                        totalChecks++;
                        if (diff > 1)
                        {
                            totalViolations++;
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = "（全体）",
                                DateString = $"{startDate.Month}月全体",
                                Message = $"【平準化ばらつき】{itemName}: 職員間で最大{max}回〜最小{min}回と {diff}回の差があります（目標1回以内）",
                                Severity = rule.Priority >= 10 ? "Critical" : "Warn"
                            });
                            penaltyScore += (diff - 1) * GetPenaltyWeight(rule.Priority);
                        }
                    }
                }
            }

            // PreDefined シフト希望（絶対希望休/希望勤務）
            if (preDefinedShifts != null)
            {
                // Every entry counts as a check. An entry fails only when the staff member has an
                // assignment that day that differs from the requested type. An unassigned day
                // passes.
                foreach (var pd in preDefinedShifts)
                {
                    totalChecks++;
                    if (resultIndex.TryGetValue((pd.StaffId, pd.Date.Date), out var actualShiftId) && actualShiftId != pd.ShiftTypeId)
                    {
                        totalViolations++;
                        // A staff id not in staffList still gets an alert, under "ID:n".
                        var staff = staffDict.TryGetValue(pd.StaffId, out var s) ? s : null;
                        string typeName = shiftTypeIndex.TryGetValue(pd.ShiftTypeId, out var requestedType) ? requestedType.Name : $"ID:{pd.ShiftTypeId}";
                        string actualTypeName = shiftTypeIndex.TryGetValue(actualShiftId, out var actualType) ? actualType.Name : $"ID:{actualShiftId}";

                        string severity = pd.IsRequired ? "Critical" : "Warn";
                        string msg = pd.IsRequired ? "【希望休違反 (絶対)】" : "【希望休違反 (できれば)】";

                        violations.Add(new RuleViolationAlert
                        {
                            StaffName = staff?.Name ?? $"ID:{pd.StaffId}",
                            DateString = pd.Date.ToString("M/d(ddd)"),
                            Message = $"{msg} {typeName}の希望に対し、{actualTypeName}が割り当てられています。",
                            Severity = severity
                        });
                        // A required entry is Critical and costs 100000. An optional one is Warn
                        // and costs a flat 160, not scaled by any priority.
                        penaltyScore += pd.IsRequired ? 100000L : 160L;
                    }
                }
            }

            // スキルミックス (SkillMixRule)
            if (skillMixRules != null)
            {
                foreach (var rule in skillMixRules)
                {
                    // Counts only department staff that HasRole accepts for TargetRoleOrSkill. A
                    // rule that matches nobody is skipped, and it adds no checks and no alerts.
                    var deptStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId && ShiftSolverService.HasRole(s.Roles, rule.TargetRoleOrSkill)).ToList();
                    if (!deptStaffs.Any()) continue;

                    // With no ShiftTypeId the rule counts anyone on any working shift type, taken
                    // from the full shiftTypes list.
                    var targetShiftIds = rule.ShiftTypeId.HasValue 
                        ? new HashSet<int> { rule.ShiftTypeId.Value } 
                        : shiftTypes.Where(st => st.IsWorkingShift).Select(st => st.Id).ToHashSet();

                    string shiftName = rule.ShiftTypeId.HasValue
                        ? (shiftTypeIndex.TryGetValue(rule.ShiftTypeId.Value, out var stType) ? stType.Name : $"ID:{rule.ShiftTypeId.Value}")
                        : "何らかの出勤";

                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var date = startDate.AddDays(d);
                        // One check per rule per day, including days on which the rule passes.
                        totalChecks++;
                        
                        int actualCount = deptStaffs.Count(s => resultIndex.TryGetValue((s.Id, date.Date), out var sId) && targetShiftIds.Contains(sId));

                        if (actualCount < rule.MinRequiredCount)
                        {
                            totalViolations++;
                            string sev = rule.Priority >= 10 ? "Critical" : "Warn";
                            violations.Add(new RuleViolationAlert
                            {
                                StaffName = "（全体）",
                                DateString = date.ToString("M/d(ddd)"),
                                Message = $"【スキルミックス違反】[{rule.TargetRoleOrSkill}]展開 {shiftName}: 必要{rule.MinRequiredCount}人に対し{actualCount}人しか配置できませんでした。",
                                Severity = sev
                            });
                            // The shortfall times the weight is added: MinRequiredCount 2, 0
                            // present, priority 5 adds 208.
                            penaltyScore += (rule.MinRequiredCount - actualCount) * GetPenaltyWeight(rule.Priority);
                        }
                    }
                }
            }

            // シフト遷移・相性禁止ルール
            if (sequenceRules != null && sequenceRules.Any())
            {
                foreach (var rule in sequenceRules)
                {
                    // Targets department staff that HasRole accepts for TargetRole, the same
                    // filter as the fairness and next-day rules.
                    var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId && ShiftSolverService.HasRole(s.Roles, rule.TargetRole)).ToList();

                    string shift1Name = shiftTypeIndex.TryGetValue(rule.ShiftTypeId1, out var st1) ? st1.Name : "不明";
                    // The name of the second shift is null when ShiftTypeId2 is unset or unknown.
                    // The pattern label then shows only the first shift.
                    string shift2Name = rule.ShiftTypeId2 != null && shiftTypeIndex.TryGetValue(rule.ShiftTypeId2.Value, out var st2) ? st2.Name : null;
                    string patternName = shift2Name != null ? $"「{shift1Name} ➔ {shift2Name}」" : $"「{shift1Name}」";

                    foreach (var staff in targetStaffs)
                    {
                        if (rule.ShiftTypeId2 == null)
                        {
                            // 単一シフト連続
                            int consecCount = 0;
                            // With no second shift, the rule limits runs of a single shift type
                            // inside the month. The run resets on any other shift or an empty day,
                            // and previous-month days are not counted.
                            for (int d = 0; d < daysInMonth; d++)
                            {
                                var date = startDate.AddDays(d);
                                if (resultIndex.TryGetValue((staff.Id, date.Date), out var sId) && sId == rule.ShiftTypeId1)
                                {
                                    consecCount++;
                                }
                                else
                                {
                                    consecCount = 0;
                                }

                                // A check is counted every day for every target staff member,
                                // whether or not the shift matches.
                                totalChecks++;
                                // Uses equality, not greater-than, so each run reaches the NG
                                // length only once. NG 3 with a run of 5 gives one alert, on the
                                // run's third day. NG takes priority over the avoid test because
                                // of the else.
                                if (rule.NgConsecutiveCount.HasValue && rule.NgConsecutiveCount > 0 && consecCount == rule.NgConsecutiveCount)
                                {
                                    totalViolations++;
                                    string sev = rule.NgPriority >= 10 ? "Critical" : "Warn";
                                    penaltyScore += GetPenaltyWeight(rule.NgPriority);
                                    violations.Add(new RuleViolationAlert
                                    {
                                        StaffName = staff.Name,
                                        DateString = date.ToString("M/d(ddd)"),
                                        Severity = sev,
                                        Message = $"【連続抑制NG】{patternName}が{consecCount}日連続しています（制限: {rule.NgConsecutiveCount}日以上不可）"
                                    });
                                }
                                else if (rule.AvoidConsecutiveCount.HasValue && rule.AvoidConsecutiveCount > 0 && consecCount == rule.AvoidConsecutiveCount)
                                {
                                    // NG判定と同じ回数の場合は重複させない
                                    if (rule.NgConsecutiveCount.HasValue && rule.AvoidConsecutiveCount == rule.NgConsecutiveCount)
                                    {
                                        // continue only moves on to the next day, since nothing
                                        // else follows in the loop body.
                                        continue;
                                    }

                                    // Avoid alerts are always Warn and use AvoidPriority for their
                                    // weight, kept apart from NgPriority.
                                    totalViolations++;
                                    penaltyScore += GetPenaltyWeight(rule.AvoidPriority);
                                    violations.Add(new RuleViolationAlert
                                    {
                                        StaffName = staff.Name,
                                        DateString = date.ToString("M/d(ddd)"),
                                        Severity = "Warn",
                                        Message = $"【連続抑制回避】{patternName}が{consecCount}日連続しています（回避制限: {rule.AvoidConsecutiveCount}日）"
                                    });
                                }
                            }
                        }
                        else
                        {
                            // 隣接2シフトペア連続
                            int consecPairCount = 0;
                            // Counts back-to-back (first, second) pairs. After a match, d++ makes
                            // the next pair start two days later, so A B A B counts as 2 sets and
                            // the shared days are not reused. A day that does not start a pair
                            // resets the count.
                            for (int d = 0; d < daysInMonth - 1; d++)
                            {
                                var date1 = startDate.AddDays(d);
                                var date2 = startDate.AddDays(d + 1);
                                bool matchesPair = (resultIndex.TryGetValue((staff.Id, date1.Date), out var sid1) && sid1 == rule.ShiftTypeId1 &&
                                                    resultIndex.TryGetValue((staff.Id, date2.Date), out var sid2) && sid2 == rule.ShiftTypeId2.Value);

                                if (matchesPair)
                                {
                                    consecPairCount++;

                                    // In pair mode a check is counted only for days that start a
                                    // matching pair.
                                    totalChecks++;
                                    if (rule.NgConsecutiveCount.HasValue && rule.NgConsecutiveCount > 0 && consecPairCount == rule.NgConsecutiveCount)
                                    {
                                        totalViolations++;
                                        string sev = rule.NgPriority >= 10 ? "Critical" : "Warn";
                                        penaltyScore += GetPenaltyWeight(rule.NgPriority);
                                        violations.Add(new RuleViolationAlert
                                        {
                                            StaffName = staff.Name,
                                            DateString = date2.ToString("M/d(ddd)"),
                                            Severity = sev,
                                            Message = $"【連続抑制NG】{patternName}ペアが{consecPairCount}連続セット発生しています（制限: {rule.NgConsecutiveCount}セット以上不可）"
                                        });
                                    }
                                    else if (rule.AvoidConsecutiveCount.HasValue && rule.AvoidConsecutiveCount > 0 && consecPairCount == rule.AvoidConsecutiveCount)
                                    {
                                        // Gives the same no-duplicate rule as the single-shift
                                        // branch, written as one condition instead of a continue.
                                        if (!rule.NgConsecutiveCount.HasValue || rule.AvoidConsecutiveCount != rule.NgConsecutiveCount)
                                        {
                                            totalViolations++;
                                            penaltyScore += GetPenaltyWeight(rule.AvoidPriority);
                                            violations.Add(new RuleViolationAlert
                                            {
                                                StaffName = staff.Name,
                                                DateString = date2.ToString("M/d(ddd)"),
                                                Severity = "Warn",
                                                Message = $"【連続抑制回避】{patternName}ペアが{consecPairCount}連続セット発生しています（回避制限: {rule.AvoidConsecutiveCount}セット）"
                                            });
                                        }
                                    }

                                    // ペアの2日目は次のペアの開始日にしない
                                    d++;
                                }
                                else
                                {
                                    consecPairCount = 0;
                                }
                            }
                        }
                    }
                }
            }

            // 翌日禁止・翌日必須ルール (ShiftNextDayRule)
            if (nextDayRules != null && nextDayRules.Any())
            {
                foreach (var rule in nextDayRules)
                {
                    var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId && ShiftSolverService.HasRole(s.Roles, rule.TargetRole)).ToList();

                    // Rules whose target set is empty are skipped entirely.
                    var targetNextShiftIds = rule.GetTargetNextShiftTypeIds();
                    if (targetNextShiftIds.Any())
                    {
                        string precedingName = shiftTypeIndex.TryGetValue(rule.PrecedingShiftTypeId, out var stP) ? stP.Name : "不明";
                        string targetNames = string.Join("/", targetNextShiftIds.Select(id => shiftTypeIndex.TryGetValue(id, out var st) ? st.Name : $"ID:{id}"));

                        foreach (var staff in targetStaffs)
                        {
                            // 今月内の連続チェック
                            for (int d = 0; d < daysInMonth - 1; d++)
                            {
                                var date1 = startDate.AddDays(d);
                                var date2 = startDate.AddDays(d + 1);
                                // Only days whose shift is the preceding type count as checks. A
                                // next day with no assignment passes for both forbidden and
                                // required rules. The loop stops one day early, so the month's
                                // last day is not paired with the following month.
                                if (resultIndex.TryGetValue((staff.Id, date1.Date), out var sid1) && sid1 == rule.PrecedingShiftTypeId)
                                {
                                    totalChecks++;
                                    if (resultIndex.TryGetValue((staff.Id, date2.Date), out var sid2))
                                    {
                                        string sid2Name = shiftTypeIndex.TryGetValue(sid2, out var st2) ? st2.Name : "不明";
                                        // A forbidden rule fails when the next shift is in the
                                        // target set. A required rule fails when it is not, so any
                                        // other next shift breaks a required rule.
                                        if (rule.IsForbidden)
                                        {
                                            if (targetNextShiftIds.Contains(sid2))
                                            {
                                                totalViolations++;
                                                string sev = rule.Priority >= 10 ? "Critical" : "Warn";
                                                penaltyScore += GetPenaltyWeight(rule.Priority);
                                                violations.Add(new RuleViolationAlert
                                                {
                                                    StaffName = staff.Name,
                                                    DateString = date1.ToString("M/d(ddd)"),
                                                    Severity = sev,
                                                    Message = $"【翌日禁止違反】{precedingName}の翌日に禁止されている「{sid2Name}」が割り当てられています"
                                                });
                                            }
                                        }
                                        else
                                        {
                                            if (!targetNextShiftIds.Contains(sid2))
                                            {
                                                totalViolations++;
                                                string sev = rule.Priority >= 10 ? "Critical" : "Warn";
                                                penaltyScore += GetPenaltyWeight(rule.Priority);
                                                violations.Add(new RuleViolationAlert
                                                {
                                                    StaffName = staff.Name,
                                                    DateString = date1.ToString("M/d(ddd)"),
                                                    Severity = sev,
                                                    Message = $"【翌日必須違反】{precedingName}の翌日は「{targetNames}」である必要がありますが、{sid2Name} が割り当てられています"
                                                });
                                            }
                                        }
                                    }
                                }
                            }

                            // 前月末から今月初めまたぎのチェック
                            var lastDayOfPrevMonth = startDate.AddDays(-1);
                            // Covers only the boundary between the previous month's last day and
                            // startDate, using previousMonthData for the first day. The alert date
                            // shows both days.
                            var prevData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == lastDayOfPrevMonth.Date);
                            if (prevData != null && prevData.ShiftTypeId == rule.PrecedingShiftTypeId)
                            {
                                totalChecks++;
                                if (resultIndex.TryGetValue((staff.Id, startDate.Date), out var currSid))
                                {
                                    string currName = shiftTypeIndex.TryGetValue(currSid, out var currSt) ? currSt.Name : "不明";
                                    if (rule.IsForbidden)
                                    {
                                        if (targetNextShiftIds.Contains(currSid))
                                        {
                                            totalViolations++;
                                            string sev = rule.Priority >= 10 ? "Critical" : "Warn";
                                            penaltyScore += GetPenaltyWeight(rule.Priority);
                                            violations.Add(new RuleViolationAlert
                                            {
                                                StaffName = staff.Name,
                                                DateString = $"{lastDayOfPrevMonth:M/d(ddd)}➔{startDate:M/d(ddd)}",
                                                Severity = sev,
                                                Message = $"【翌日禁止違反】前月末{precedingName}の翌日に禁止されている「{currName}」が割り当てられています"
                                            });
                                        }
                                    }
                                    else
                                    {
                                        if (!targetNextShiftIds.Contains(currSid))
                                        {
                                            totalViolations++;
                                            string sev = rule.Priority >= 10 ? "Critical" : "Warn";
                                            penaltyScore += GetPenaltyWeight(rule.Priority);
                                            violations.Add(new RuleViolationAlert
                                            {
                                                StaffName = staff.Name,
                                                DateString = $"{lastDayOfPrevMonth:M/d(ddd)}➔{startDate:M/d(ddd)}",
                                                Severity = sev,
                                                Message = $"【翌日必須違反】前月末{precedingName}の翌日は「{targetNames}」である必要がありますが、{currName} が割り当てられています"
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 職員ごとの勤務形態（施設内許可勤務）違反チェック
            foreach (var staff in staffList)
            {
                // A null set means the staff member has no restriction list, and then only the
                // department check below applies.
                HashSet<int> allowedIds = null;
                if (!string.IsNullOrWhiteSpace(staff.AllowedShiftTypeIds))
                {
                    // Unlike the demand parsing, this drops id 0 as well as entries that do not
                    // parse.
                    allowedIds = staff.AllowedShiftTypeIds
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.TryParse(s.Trim(), out var id) ? id : -1)
                        .Where(id => id > 0)
                        .ToHashSet();
                }

                for (int d = 0; d < daysInMonth; d++)
                {
                    var date = startDate.AddDays(d);
                    if (resultIndex.TryGetValue((staff.Id, date.Date), out var sId) && shiftTypeIndex.TryGetValue(sId, out var sh))
                    {
                        // Only working shifts are checked against the staff member's allowed list,
                        // so days off never break it.
                        if (sh.IsWorkingShift && allowedIds != null)
                        {
                            totalChecks++;
                            if (!allowedIds.Contains(sId))
                            {
                                totalViolations++;
                                penaltyScore += 100000;
                                violations.Add(new RuleViolationAlert
                                {
                                    StaffName = staff.Name,
                                    DateString = date.ToString("M/d(ddd)"),
                                    Severity = "Critical",
                                    Message = $"【未許可勤務違反】職員管理で許可されていない「{sh.Name}」が割り当てられています"
                                });
                            }
                        }

                        // A shift type that lists departments can be used only by staff of those
                        // departments, and this applies to non-working types too. Entries that do
                        // not parse become -1 and match no department.
                        if (!string.IsNullOrWhiteSpace(sh.AllowedDepartmentIds))
                        {
                            var allowedDeptIds = sh.AllowedDepartmentIds
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => int.TryParse(s.Trim(), out var id) ? id : -1)
                                .ToHashSet();

                            totalChecks++;
                            if (!allowedDeptIds.Contains(staff.DepartmentId))
                            {
                                totalViolations++;
                                penaltyScore += 100000;
                                violations.Add(new RuleViolationAlert
                                {
                                    StaffName = staff.Name,
                                    DateString = date.ToString("M/d(ddd)"),
                                    Severity = "Critical",
                                    Message = $"【部署外勤務違反】所属部署で利用できない「{sh.Name}」が割り当てられています"
                                });
                            }
                        }
                    }
                }
            }

            // 職員ごとの役割別シフト制限違反チェック (StaffShiftConstraint)
            if (staffConstraints != null && staffConstraints.Any())
            {
                // Only constraints with IsAllowed false are enforced. Target staff are chosen by
                // role alone, from every department.
                foreach (var c in staffConstraints.Where(x => !x.IsAllowed))
                {
                    var targetStaffs = staffList.Where(s => ShiftSolverService.HasRole(s.Roles, c.TargetRole)).ToList();
                    if (!targetStaffs.Any()) continue;

                    // Uses the same ApplyDays tokens and "Before…" handling as the demand section,
                    // including the labelling of holidays.
                    var applyDaysList = string.IsNullOrWhiteSpace(c.ApplyDays)
                        ? new List<string>()
                        : c.ApplyDays.Split(',').Select(s => s.Trim()).ToList();

                    string shiftName = shiftTypeIndex.TryGetValue(c.ShiftTypeId, out var stType) ? stType.Name : $"ID:{c.ShiftTypeId}";

                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var date = startDate.AddDays(d);
                        string dayDetail = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : date.DayOfWeek.ToString().Substring(0, 3);

                        bool isPreviousDayTarget = false;
                        if (d < daysInMonth - 1)
                        {
                            var nextDate = date.AddDays(1);
                            bool isNextDayHoliday = holidays.Any(h => h.Date.Date == nextDate.Date);
                            string nextDayDetail = nextDate.DayOfWeek.ToString().Substring(0, 3);

                            if (applyDaysList.Contains("Before" + nextDayDetail)) isPreviousDayTarget = true;
                            if (isNextDayHoliday && applyDaysList.Contains("BeforeHoliday")) isPreviousDayTarget = true;
                        }

                        if (applyDaysList.Contains(dayDetail) || isPreviousDayTarget)
                        {
                            foreach (var staff in targetStaffs)
                            {
                                // One check per target staff member on each matching day. Being
                                // assigned the forbidden shift is Critical and costs 100000.
                                totalChecks++;
                                if (resultIndex.TryGetValue((staff.Id, date.Date), out var sId) && sId == c.ShiftTypeId)
                                {
                                    totalViolations++;
                                    penaltyScore += 100000;
                                    violations.Add(new RuleViolationAlert
                                    {
                                        StaffName = staff.Name,
                                        DateString = date.ToString("M/d(ddd)"),
                                        Severity = "Critical",
                                        Message = $"【役割別制限違反】禁止されている「{shiftName}」が割り当てられています"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // 組合せに対する相性NGと必須ルールの違反チェック
            if (combinationRules != null && combinationRules.Any())
            {
                foreach (var rule in combinationRules)
                {
                    // Both target sets come from ShiftSolverService.ResolveCombinationTargets,
                    // which uses the rule's target type, staff id, role and department for each
                    // side.
                    var targetsA = ShiftSolverService.ResolveCombinationTargets(staffList, rule.TargetTypeA, rule.StaffIdA, rule.RoleA, rule.DepartmentId);
                    var targetsB = ShiftSolverService.ResolveCombinationTargets(staffList, rule.TargetTypeB, rule.StaffIdB, rule.RoleB, rule.DepartmentId);

                    // If either side resolves to nobody, the rule adds no checks.
                    if (!targetsA.Any() || !targetsB.Any()) continue;

                    var targetShiftIds = rule.ShiftTypeId.HasValue 
                        ? new HashSet<int> { rule.ShiftTypeId.Value } 
                        : shiftTypes.Where(st => st.IsWorkingShift).Select(st => st.Id).ToHashSet();

                    string severity = rule.Priority >= 10 ? "Critical" : "Warn";
                    // A priority of 10 or more costs 100000 here, not the 10000 GetPenaltyWeight
                    // would give.
                    int penaltyWeight = rule.Priority >= 10 ? 100000 : GetPenaltyWeight(rule.Priority);
                    bool requireTogether = rule.IsRequireTogether;

                    // For the message only: the role name when side B is a role, otherwise the
                    // first resolved B staff name, or "ID:n" if there is none.
                    string bName = string.Equals(rule.TargetTypeB, "Role", StringComparison.OrdinalIgnoreCase)
                        ? $"役割[{rule.RoleB}]"
                        : (targetsB.FirstOrDefault()?.Name ?? $"ID:{rule.StaffIdB}");

                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var date = startDate.AddDays(d);

                        if (!requireTogether)
                        {
                            // When both sides name the same role (role names compared after
                            // trimming, case-sensitively), the rule means that at most one such
                            // staff member may take each target shift on a day. Side A alone is
                            // used for the count.
                            if (string.Equals(rule.TargetTypeA, "Role", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(rule.TargetTypeB, "Role", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(rule.RoleA?.Trim(), rule.RoleB?.Trim(), StringComparison.Ordinal))
                            {
                                foreach (var shId in targetShiftIds)
                                {
                                    var assignedSameShift = targetsA.Where(s =>
                                        resultIndex.TryGetValue((s.Id, date.Date), out var sId) && sId == shId).ToList();

                                    // One check per target shift type per day.
                                    totalChecks++;
                                    
                                    if (assignedSameShift.Count > 1)
                                    {
                                        string shName = shiftTypeIndex.TryGetValue(shId, out var stObj) ? stObj.Name : $"ID:{shId}";
                                        string names = string.Join("・", assignedSameShift.Select(s => s.Name));
                                        totalViolations++;
                                        // Each person beyond the first is charged: three on one
                                        // shift gives 2 × penaltyWeight, but still a single alert
                                        // naming all three.
                                        penaltyScore += (assignedSameShift.Count - 1) * penaltyWeight;
                                        violations.Add(new RuleViolationAlert
                                        {
                                            StaffName = names,
                                            DateString = date.ToString("M/d(ddd)"),
                                            Severity = severity,
                                            Message = $"【相性NG違反】役割[{rule.RoleA}]の職員（{names}）が同じ「{shName}」に{assignedSameShift.Count}名同時配置されています（上限1名）"
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // 異なる対象同士の相性NG
                                var checkedPairs = new HashSet<(int, int)>();
                                foreach (var sA in targetsA)
                                {
                                    foreach (var sB in targetsB)
                                    {
                                        if (sA.Id == sB.Id) continue;

                                        var pairKey = sA.Id < sB.Id ? (sA.Id, sB.Id) : (sB.Id, sA.Id);
                                        if (!checkedPairs.Add(pairKey)) continue;

                                        if (resultIndex.TryGetValue((sA.Id, date.Date), out var shA) && 
                                            resultIndex.TryGetValue((sB.Id, date.Date), out var shB))
                                        {
                                            // A check is counted only when both people have an
                                            // assignment that day. The pair fails when both hold
                                            // the same shift and that shift is a target.
                                            totalChecks++;
                                            if (shA == shB && targetShiftIds.Contains(shA))
                                            {
                                                string shName = shiftTypeIndex.TryGetValue(shA, out var stObj) ? stObj.Name : $"ID:{shA}";
                                                totalViolations++;
                                                penaltyScore += penaltyWeight;
                                                violations.Add(new RuleViolationAlert
                                                {
                                                    StaffName = $"{sA.Name}・{sB.Name}",
                                                    DateString = date.ToString("M/d(ddd)"),
                                                    Severity = severity,
                                                    Message = $"【相性NG違反】{sA.Name}さんと{sB.Name}さんが同じ「{shName}」に配置されています"
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // 組合せ必須（IsRequireTogether = true）の違反チェック
                            // 役割Aの職員が対象シフトに出勤しているが、役割Bの職員が1名も同じシフトに配置されていない場合に違反
                            foreach (var staffA in targetsA)
                            {
                                // Each A staff member on a target shift needs at least one B staff
                                // member, other than themselves, on the exact same shift id that
                                // day.
                                if (resultIndex.TryGetValue((staffA.Id, date.Date), out var shiftIdA))
                                {
                                    if (targetShiftIds.Contains(shiftIdA))
                                    {
                                        totalChecks++;
                                        if (!targetsB.Any(sB => sB.Id != staffA.Id && resultIndex.TryGetValue((sB.Id, date.Date), out var sbId) && sbId == shiftIdA))
                                        {
                                            string shName = shiftTypeIndex.TryGetValue(shiftIdA, out var stObj) ? stObj.Name : $"ID:{shiftIdA}";
                                            totalViolations++;
                                            penaltyScore += penaltyWeight;
                                            violations.Add(new RuleViolationAlert
                                            {
                                                StaffName = staffA.Name,
                                                DateString = date.ToString("M/d(ddd)"),
                                                Severity = severity,
                                                Message = $"【組合せ必須違反】{staffA.Name}さんが「{shName}」に配置されていますが、ペア必須の「{bName}」が同じシフトに配置されていません"
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // スコア計算
            int compliantCount = totalChecks - totalViolations;
            // Gives a percentage rounded to one decimal, or 100 when nothing was checked. Since
            // violations never exceed checks, the result stays between 0 and 100. Example: 200
            // checks and 7 violations give 193 / 200 × 100 = 96.5.
            double rate = totalChecks > 0 ? Math.Round((double)compliantCount / totalChecks * 100, 1) : 100.0;

            // The severity counts compare the exact strings "Critical" and "Warn", the only two
            // values the sections above assign.
            return new EvaluationResult
            {
                ComplianceRate = rate,
                CriticalViolationCount = violations.Count(a => a.Severity == "Critical"),
                WarnViolationCount = violations.Count(a => a.Severity == "Warn"),
                TotalCheckCount = totalChecks,
                Alerts = violations.OrderBy(a => AlertDateKey(a.DateString)).ThenBy(a => a.StaffName).ToList(),
                DemandShortfallDates = shortfallDates,
                PenaltyScore = penaltyScore
            };
        }

        /// <summary>
        /// Orders alerts by the month and day their DateString starts with, so "6/2(火)" comes
        /// before "6/10(水)"; a month-wide alert ("6月全体") follows that month's days.
        /// </summary>
        private static int AlertDateKey(string dateString)
        {
            // The key is month × 100 + day, e.g. "6/2(火)" gives 602. A month-wide string gives 99
            // as its day, e.g. 699. A span such as "6/3〜6/5" sorts by its start at 603. A
            // cross-month next-day alert sorts by its earlier date. Strings with no leading number
            // go last with int.MaxValue.
            var m = Regex.Match(dateString, @"^(\d+)(?:/(\d+)|月)");
            if (!m.Success) return int.MaxValue;
            return int.Parse(m.Groups[1].Value) * 100 + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 99);
        }
    }
}
