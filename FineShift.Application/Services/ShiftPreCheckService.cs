/*
 * Checks a month's scheduling inputs before solving and returns a PreCheckResult whose
 * CriticalErrors list holds conflicts that cannot be satisfied and whose Warnings list holds
 * staffing-capacity notes. Check first builds shared lookups: staff by Id, shift types by Id, each
 * staff member's permitted shift-type set, and all pre-defined entries grouped by staff and
 * calendar day. Independent passes then read those lookups to test required (◎) requests against
 * permissions, role constraints, all-staff holiday rules, high-priority next-day rules, daily
 * demand head-counts and priority-10 combination rules. Every pass only appends messages and none
 * returns early, so one bad input can produce several messages. Role matching and combination
 * targeting are delegated to ShiftSolverService.HasRole and ResolveCombinationTargets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FineShift.Core.Entities;

namespace FineShift.Application.Services
{
    /// <summary>
    /// Holds no fields, so each call to Check works only from its arguments and the maps it builds
    /// for itself.
    /// </summary>
    public class ShiftPreCheckService
    {
        /// <summary>
        /// 全体のシフト条件を整理し、実行前にエラーや人員不足を事前チェックします
        /// </summary>
        public PreCheckResult Check(DateTime startDate,
            int daysInMonth,
            List<Staff> staffList,
            List<ShiftType> shiftTypes,
            List<ShiftDemand> demands,
            List<PreviousMonthData> previousMonthData,
            List<PreDefinedShift> preDefines,
            List<Holiday> holidays,
            List<ShiftNextDayRule> nextDayRules,
            List<StaffShiftConstraint> staffConstraints = null,
            List<AllStaffHolidayRule> allStaffHolidayRules = null,
            List<CombinationRule> combinationRules = null)
        {
            var result = new PreCheckResult();
            // ToDictionary throws on a repeated key, so staffList and shiftTypes must be non-null
            // and have unique Ids before any check runs.
            var staffMap = staffList.ToDictionary(s => s.Id);
            var shiftTypeMap = shiftTypes.ToDictionary(st => st.Id);

            // Optional lists become empty so that their passes simply find nothing; staffList,
            // shiftTypes and demands get no default and must be non-null.
            if (holidays == null) holidays = new List<Holiday>();
            if (preDefines == null) preDefines = new List<PreDefinedShift>();
            if (previousMonthData == null) previousMonthData = new List<PreviousMonthData>();
            if (nextDayRules == null) nextDayRules = new List<ShiftNextDayRule>();
            if (staffConstraints == null) staffConstraints = new List<StaffShiftConstraint>();
            if (allStaffHolidayRules == null) allStaffHolidayRules = new List<AllStaffHolidayRule>();
            if (combinationRules == null) combinationRules = new List<CombinationRule>();

            // A null value means the staff member has no restriction; otherwise the set holds the
            // positive Ids that parse, e.g. "3, 5,x" gives {3,5}. A string of only invalid entries
            // gives an empty set, not null, so every working shift then counts as not permitted.
            var staffAllowedMap = staffList.ToDictionary(
                s => s.Id,
                s => string.IsNullOrWhiteSpace(s.AllowedShiftTypeIds)
                    ? null
                    : s.AllowedShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => int.TryParse(x.Trim(), out var id) ? id : -1)
                        .Where(id => id > 0).ToHashSet()
            );

            // Only next-day rules with Priority 10 or more take part in the boundary and
            // within-month checks below; lower-priority rules are ignored here.
            var highPriorityRules = nextDayRules.Where(r => r.Priority >= 10).ToList();
            // The key uses Date.Date so entries with time parts still fall on one day; each list
            // keeps every entry for that staff and day, required or not.
            var preDefinesGroup = preDefines.GroupBy(p => (p.StaffId, p.Date.Date))
                                            .ToDictionary(g => g.Key, g => g.ToList());

            // ========================================================================
            // 矛盾：絶対希望（◎）の職員×日重複（複数勤務の同時確定）チェック
            // 同じ日に複数の勤務について◎が重複登録されている場合はエラーとする。
            // ========================================================================
            foreach (var g in preDefinesGroup)
            {
                // Two ◎ entries naming the same shift type count as one, so an error needs at
                // least two distinct shift types among the required entries.
                var reqs = g.Value.Where(p => p.IsRequired).ToList();
                if (reqs.Select(p => p.ShiftTypeId).Distinct().Count() <= 1) continue;

                var staff = staffMap.TryGetValue(g.Key.StaffId, out var s) ? s : null;
                string sName = staff?.Name ?? $"ID:{g.Key.StaffId}";
                string shiftNames = string.Join("」と「", reqs.Select(p =>
                    shiftTypeMap.TryGetValue(p.ShiftTypeId, out var st) ? st.Name : $"ID:{p.ShiftTypeId}").Distinct());
                result.CriticalErrors.Add($"❌ {sName} さん: {g.Key.Date:M/d} に複数の勤務（「{shiftNames}」）が絶対希望（◎）として重複登録されています。" +
                    "同じ日に複数の勤務を確定することはできません。どちらか一方の希望を取り消してください。");
            }

            // ========================================================================
            // 矛盾：絶対希望（◎）の勤務が、その部署での利用不可/職員に許可されていない
            // ========================================================================
            foreach (var pre in preDefines.Where(p => p.IsRequired))
            {
                var staff = staffMap.TryGetValue(pre.StaffId, out var s) ? s : null;
                // Requests that name an unknown staff member or shift type are skipped without a
                // message.
                if (staff == null || !shiftTypeMap.TryGetValue(pre.ShiftTypeId, out var shift)) continue;

                if (!string.IsNullOrWhiteSpace(shift.AllowedDepartmentIds))
                {
                    // Example: AllowedDepartmentIds "1,4" with a staff DepartmentId of 2 produces
                    // the department error; entries that fail to parse become -1.
                    var allowedDepts = shift.AllowedDepartmentIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(x => int.TryParse(x, out var id) ? id : -1).ToHashSet();
                    if (!allowedDepts.Contains(staff.DepartmentId))
                    {
                        result.CriticalErrors.Add($"❌ {staff.Name} さん: {pre.Date:M/d} に「{shift.Name}」が絶対希望（◎）として登録されていますが、" +
                            $"「{shift.Name}」は所属部署での利用が許可されていません。" +
                            "『部署管理』または『勤務種設定』の利用可能部署を見直すか、希望入力を修正してください。");
                    }
                }

                // The staff permission list is tested only for working shift types, so a required
                // non-working request is never rejected by it.
                if (shift.IsWorkingShift)
                {
                    // The staff came from staffMap, which was built from the same staffList, so
                    // this key is present.
                    var allowed = staffAllowedMap[staff.Id];
                    if (allowed != null && !allowed.Contains(pre.ShiftTypeId))
                    {
                        result.CriticalErrors.Add($"❌ {staff.Name} さん: {pre.Date:M/d} に「{shift.Name}」が絶対希望（◎）として登録されていますが、" +
                            $"『職員管理』でこの勤務種が許可されていません。" +
                            $"『職員管理』で「{shift.Name}」を許可するか、希望入力を見直してください。");
                    }
                }
            }

            // ========================================================================
            // 矛盾：各職員が絶対希望（◎）で登録した勤務が、その日の『役割別勤務制限』で該当役割×勤務として
            // 禁止されているパターンの検出（当日の曜日/祝日適用パターンに一致する制約のみ）
            // ========================================================================
            foreach (var constraint in staffConstraints.Where(c => !c.IsAllowed))
            {
                // Only constraints with IsAllowed false are scanned, and a constraint is skipped
                // when no staff member has its TargetRole.
                var targetStaffs = staffList.Where(s => ShiftSolverService.HasRole(s.Roles, constraint.TargetRole)).ToList();
                if (!targetStaffs.Any()) continue;

                // Day tokens are three-letter DayOfWeek prefixes such as "Mon", "Holiday",
                // "Before" plus a weekday, and "BeforeHoliday"; an empty ApplyDays matches no day.
                var applyDays = string.IsNullOrWhiteSpace(constraint.ApplyDays) ? new List<string>() : constraint.ApplyDays.Split(',').Select(x => x.Trim()).ToList();

                string shiftName = shiftTypeMap.TryGetValue(constraint.ShiftTypeId, out var st) ? st.Name : $"ID:{constraint.ShiftTypeId}";
                string roleLabel = string.IsNullOrEmpty(constraint.TargetRole) ? "全員" : constraint.TargetRole;

                for (int i = 0; i < daysInMonth; i++)
                {
                    var date = startDate.AddDays(i);
                    // A holiday replaces the weekday token, so a holiday Monday matches "Holiday"
                    // but not "Mon".
                    string dow = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : date.DayOfWeek.ToString().Substring(0, 3);

                    bool matchApplyDays = false;
                    // The Before tokens look only at a next day inside the month, so the last day
                    // can never match them. The next day's weekday is used even when that day is a
                    // holiday, so it can match both "BeforeMon" and "BeforeHoliday".
                    if (i < daysInMonth - 1)
                    {
                        var nextDate = date.AddDays(1);
                        bool nextIsHoliday = holidays.Any(h => h.Date.Date == nextDate.Date);
                        string nextDow = nextDate.DayOfWeek.ToString().Substring(0, 3);
                        if (applyDays.Contains("Before" + nextDow)) matchApplyDays = true;
                        if (nextIsHoliday && applyDays.Contains("BeforeHoliday")) matchApplyDays = true;
                    }

                    if (!(applyDays.Contains(dow) || matchApplyDays)) continue;

                    foreach (var staff in targetStaffs)
                    {
                        // Only a required entry of the constrained shift type counts; a
                        // non-required entry for that shift raises nothing.
                        if (preDefinesGroup.TryGetValue((staff.Id, date.Date), out var item) && item.FirstOrDefault(p => p.IsRequired && p.ShiftTypeId == constraint.ShiftTypeId) != null)
                        {
                            result.CriticalErrors.Add($"❌ {staff.Name} さん: {date:M/d} に「{shiftName}」が絶対希望（◎）として登録されていますが、" +
                                $"役割別勤務制限で「{roleLabel}」は該当日の「{shiftName}」勤務が禁止されています。" +
                                $"希望を見直すか、ルール設定を変更してください。");
                        }
                    }
                }
            }

            // ========================================================================
            // 矛盾：『全員一斉休日ルール』による絶対希望（◎）での出勤バッティング検出
            // （該当日の絶対希望が出勤であれば、休日と出勤が衝突する）
            // ========================================================================
            for (int i = 0; i < daysInMonth; i++)
            {
                var date = startDate.AddDays(i);
                string dow = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : date.DayOfWeek.ToString().Substring(0, 3);

                foreach (var rule in allStaffHolidayRules)
                {
                    // The rule matches when its DayPattern contains the day token computed above,
                    // which is "Holiday" on listed holidays.
                    if (rule.DayPattern.Contains(dow))
                    {
                        // All-staff holiday rules select staff by department only; roles play no
                        // part.
                        var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();
                        foreach (var staff in targetStaffs)
                        {
                            if (preDefinesGroup.TryGetValue((staff.Id, date.Date), out var item))
                            {
                                // Required non-working entries do not conflict with a holiday
                                // rule, and only the first required working entry is reported per
                                // staff and day.
                                var p = item.FirstOrDefault(x => x.IsRequired && shiftTypeMap.TryGetValue(x.ShiftTypeId, out var ws) && ws.IsWorkingShift);
                                if (p != null)
                                {
                                    string shName = shiftTypeMap.TryGetValue(p.ShiftTypeId, out var st) ? st.Name : $"ID:{p.ShiftTypeId}";
                                    result.CriticalErrors.Add($"❌ {staff.Name} さん: {date:M/d} に「{shName}」が絶対希望（◎）として登録されていますが、" +
                                        $"この日は『全員一斉休日ルール』で全員休みが指定されています。" +
                                        $"希望を取り消すか、一斉休日ルールを見直してください。");
                                }
                            }
                        }
                    }
                }
            }


            // ========================================================================
            // 矛盾：翌日必須ルール（高優先勤務種別）と前月末の状態の整合性チェック
            // （前月末 → 当月1日、および 当月中 → その翌日 の両方を検出対象とする）
            // ========================================================================
            var lastDayOfPrevMonth = startDate.AddDays(-1);
            // Only the day directly before startDate is read; two rows for one staff on that day
            // make ToDictionary throw.
            var prevDayShifts = previousMonthData
                .Where(p => p.Date.Date == lastDayOfPrevMonth.Date)
                .ToDictionary(p => p.StaffId, p => p.ShiftTypeId);

            // If a staff member has several required entries on the first day, only the first is
            // kept; such duplicates are already reported by the first pass.
            var firstDayPreDefines = preDefines
                .Where(p => p.Date.Date == startDate.Date && p.IsRequired)
                .GroupBy(p => p.StaffId)
                .ToDictionary(g => g.Key, g => g.First().ShiftTypeId);

            foreach (var staff in staffList)
            {
                if (prevDayShifts.TryGetValue(staff.Id, out int prevShiftId))
                {
                    var prevShiftName = shiftTypeMap.TryGetValue(prevShiftId, out var ps) ? ps.Name : $"ID:{prevShiftId}";
                    // A rule applies only when department, preceding shift type and role all match
                    // the staff member and the previous month's last shift.
                    var applicableRules = highPriorityRules
                        .Where(r => r.DepartmentId == staff.DepartmentId && r.PrecedingShiftTypeId == prevShiftId && ShiftSolverService.HasRole(staff.Roles, r.TargetRole))
                        .ToList();

                    foreach (var rule in applicableRules)
                    {
                        // A rule with no target shift types cannot be checked and is skipped.
                        var targetIds = rule.GetTargetNextShiftTypeIds();
                        if (!targetIds.Any()) continue;
                        string ruleDesc = !string.IsNullOrWhiteSpace(rule.Description) ? rule.Description : (rule.IsForbidden ? "翌日禁止ルール" : "翌日必須ルール");
                        string targetNames = string.Join("または", targetIds.Select(id => shiftTypeMap.TryGetValue(id, out var st) ? st.Name : $"ID:{id}"));

                        if (!rule.IsForbidden) // 翌日必須ルールの場合
                        {
                            var allowed = staffAllowedMap[staff.Id];
                            // The required follow-up is impossible only if no target is workable;
                            // a target counts as workable when it is unknown, non-working or
                            // permitted. Example: targets {7,8}, both working, permitted {3} gives
                            // an error, but if 8 is a non-working type there is none.
                            if (allowed != null && !targetIds.Any(tid => !shiftTypeMap.TryGetValue(tid, out var st) || !st.IsWorkingShift || allowed.Contains(tid)))
                            {
                                result.CriticalErrors.Add($"❌ {staff.Name} さん: 前月末({lastDayOfPrevMonth:M/d})が「{prevShiftName}」ですが、ルール「{ruleDesc}」で必須となる「{targetNames}」が職員管理で許可されていません。" +
                                    $"『職員管理』で「{targetNames}」を許可するか、前月末のシフトを見直してください。");
                            }

                            // A required first-day shift outside the target set cannot coexist
                            // with a must-follow rule.
                            if (firstDayPreDefines.TryGetValue(staff.Id, out int firstDayShiftId) &&
                                !targetIds.Contains(firstDayShiftId))
                            {
                                var firstDayShiftName = shiftTypeMap.TryGetValue(firstDayShiftId, out var fs) ? fs.Name : $"ID:{firstDayShiftId}";
                                result.CriticalErrors.Add($"❌ {staff.Name} さん: 前月末({lastDayOfPrevMonth:M/d})が「{prevShiftName}」のため{startDate:M/d}は「{targetNames}」が必須ですが、{startDate:M/d}に「{firstDayShiftName}」が確定登録されています（ルール「{ruleDesc}」と両立できません）。");
                            }
                        }
                        else // 翌日禁止ルールの場合
                        {
                            // For a forbidding rule the conflict is the reverse: the required
                            // first-day shift is one of the forbidden targets.
                            if (firstDayPreDefines.TryGetValue(staff.Id, out int firstDayShiftId) &&
                                targetIds.Contains(firstDayShiftId))
                            {
                                var firstDayShiftName = shiftTypeMap.TryGetValue(firstDayShiftId, out var fs) ? fs.Name : $"ID:{firstDayShiftId}";
                                result.CriticalErrors.Add($"❌ {staff.Name} さん: 前月末({lastDayOfPrevMonth:M/d})が「{prevShiftName}」のため{startDate:M/d}は「{firstDayShiftName}」が禁止されていますが、確定登録されています（ルール「{ruleDesc}」と両立できません）。");
                            }
                        }
                    }
                }
            }

            // The loop stops one day early so d1 is always inside the month; the boundary into day
            // one was handled above.
            for (int i = 0; i < daysInMonth - 1; i++)
            {
                var d0 = startDate.AddDays(i);
                var d1 = startDate.AddDays(i + 1);
                foreach (var staff in staffList)
                {
                    if (preDefinesGroup.TryGetValue((staff.Id, d0.Date), out var items0))
                    {
                        // Only the first required entry on d0 acts as the preceding shift.
                        var p0 = items0.FirstOrDefault(p => p.IsRequired);
                        if (p0 != null)
                        {
                            int curId = p0.ShiftTypeId;
                            var curName = shiftTypeMap.TryGetValue(curId, out var cs) ? cs.Name : $"ID:{curId}";
                            var allowed = staffAllowedMap[staff.Id];
                            // Only must-follow rules are tested against permissions here, since a
                            // forbidding rule cannot become impossible through a missing
                            // permission.
                            var applicableRules = highPriorityRules.Where(r => r.DepartmentId == staff.DepartmentId && r.PrecedingShiftTypeId == curId && !r.IsForbidden && ShiftSolverService.HasRole(staff.Roles, r.TargetRole)).ToList();

                            foreach (var rule in applicableRules)
                            {
                                var targetIds = rule.GetTargetNextShiftTypeIds();
                                // Uses the same workable-target test as the month-boundary check,
                                // with a staff member who has no restriction never raising this
                                // error.
                                if (targetIds.Any() && allowed != null && !targetIds.Any(tid => !shiftTypeMap.TryGetValue(tid, out var st) || !st.IsWorkingShift || allowed.Contains(tid)))
                                {
                                    string ruleDesc = !string.IsNullOrWhiteSpace(rule.Description) ? rule.Description : "翌日必須ルール";
                                    string targetNames = string.Join("または", targetIds.Select(id => shiftTypeMap.TryGetValue(id, out var st) ? st.Name : $"ID:{id}"));
                                    result.CriticalErrors.Add($"❌ {staff.Name} さん: {d0:M/d}が「{curName}」ですが、ルール「{ruleDesc}」で必須となる翌日（{d1:M/d}）の「{targetNames}」が職員管理で許可されていません。" +
                                        $"『職員管理』で「{targetNames}」を許可するか、希望を見直してください。");
                                }
                            }

                            // The pair comparison runs only when both d0 and d1 carry a required
                            // entry.
                            if (preDefinesGroup.TryGetValue((staff.Id, d1.Date), out var items1))
                            {
                                var p1 = items1.FirstOrDefault(p => p.IsRequired);
                                if (p1 != null)
                                {
                                    int nextId = p1.ShiftTypeId;
                                    var nextName = shiftTypeMap.TryGetValue(nextId, out var ns) ? ns.Name : $"ID:{nextId}";
                                    // Unlike the permission check, this list keeps forbidding
                                    // rules too, because a fixed d1 shift can break either kind.
                                    var applicableRules1 = highPriorityRules.Where(r => r.DepartmentId == staff.DepartmentId && r.PrecedingShiftTypeId == curId && ShiftSolverService.HasRole(staff.Roles, r.TargetRole)).ToList();

                                    foreach (var rule in applicableRules1)
                                    {
                                        var targetIds = rule.GetTargetNextShiftTypeIds();
                                        if (targetIds.Any())
                                        {
                                            string ruleDesc = !string.IsNullOrWhiteSpace(rule.Description) ? rule.Description : (rule.IsForbidden ? "翌日禁止ルール" : "翌日必須ルール");
                                            string targetNames = string.Join("または", targetIds.Select(id => shiftTypeMap.TryGetValue(id, out var st) ? st.Name : $"ID:{id}"));

                                            if (!rule.IsForbidden)
                                            {
                                                // Must-follow rule: the fixed next shift has to be
                                                // one of the targets.
                                                if (!targetIds.Contains(nextId))
                                                {
                                                    result.CriticalErrors.Add($"❌ {staff.Name} さん: {d0:M/d}が「{curName}」のため翌日{d1:M/d}は「{targetNames}」が必須ですが、{d1:M/d}に「{nextName}」が絶対希望（◎）として登録されています（ルール「{ruleDesc}」と両立できません）。");
                                                }
                                            }
                                            else
                                            {
                                                // Forbidding rule: the fixed next shift must not be
                                                // one of the targets.
                                                if (targetIds.Contains(nextId))
                                                {
                                                    result.CriticalErrors.Add($"❌ {staff.Name} さん: {d0:M/d}が「{curName}」のため翌日{d1:M/d}は「{nextName}」が禁止されていますが、{d1:M/d}に絶対希望（◎）として登録されています（ルール「{ruleDesc}」と両立できません）。");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // ========================================================================
            // 人員不足事前計算チェック
            // ========================================================================
            for (int i = 0; i < daysInMonth; i++)
            {
                var date = startDate.AddDays(i);
                bool isHoliday = holidays.Any(h => h.Date.Date == date.Date);
                // dow is the matching token, while dowLabel on the next line is only the Japanese
                // weekday or holiday mark shown in messages.
                string dow = isHoliday ? "Holiday" : date.DayOfWeek.ToString().Substring(0, 3);
                string dowLabel = isHoliday ? "祝" : date.DayOfWeek switch { DayOfWeek.Monday => "月", DayOfWeek.Tuesday => "火", DayOfWeek.Wednesday => "水", DayOfWeek.Thursday => "木", DayOfWeek.Friday => "金", DayOfWeek.Saturday => "土", DayOfWeek.Sunday => "日", _ => "" };

                // The first required entry per staff on this day is what the head-count treats as
                // fixed.
                var dayPre = preDefines.Where(p => p.Date.Date == date.Date && p.IsRequired)
                                       .GroupBy(p => p.StaffId)
                                       .ToDictionary(g => g.Key, g => g.First().ShiftTypeId);

                // Staff fixed to a known non-working shift cannot fill any demand that day.
                var offStaffIds = dayPre.Where(kv => shiftTypeMap.TryGetValue(kv.Value, out var st) && !st.IsWorkingShift).Select(kv => kv.Key).ToHashSet();

                foreach (var d in demands)
                {
                    // Demands with MinCount of zero or less need no staff and are not checked.
                    if (d.MinCount <= 0) continue;

                    bool isPreviousDayTarget = false;
                    // Day matching uses the same tokens and next-day rules as the role-constraint
                    // pass.
                    var applyDays = string.IsNullOrWhiteSpace(d.ApplyDays) ? new List<string>() : d.ApplyDays.Split(',').Select(x => x.Trim()).ToList();
                    if (i < daysInMonth - 1)
                    {
                        var nextDate = date.AddDays(1);
                        var nextIsHoliday = holidays.Any(h => h.Date.Date == nextDate.Date);
                        var nextDow = nextDate.DayOfWeek.ToString().Substring(0, 3);
                        if (applyDays.Contains("Before" + nextDow)) isPreviousDayTarget = true;
                        if (nextIsHoliday && applyDays.Contains("BeforeHoliday")) isPreviousDayTarget = true;
                    }

                    if (!applyDays.Contains(dow) && !isPreviousDayTarget) continue;
                    // A null target string counts as empty; unparsable entries are dropped, and a
                    // demand with no target Ids is skipped.
                    var targetIds = (d.TargetShiftTypeIds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(x => int.TryParse(x.Trim(), out var id) ? id : -1)
                                        .Where(id => id >= 0).ToList();
                    if (targetIds.Count == 0) continue;

                    var targetNames = string.Join("/", targetIds.Select(id => shiftTypeMap.TryGetValue(id, out var st) ? st.Name : $"ID:{id}"));

                    // Counts staff who could fill this demand: same department, matching role, not
                    // fixed to a non-working shift, fixed (if at all) to one of the targets, and
                    // permitted at least one target. Each demand is counted on its own, so one
                    // person can count toward several demands on the same day.
                    var potential = 0;
                    foreach (var s in staffList)
                    {
                        if (s.DepartmentId != d.DepartmentId || !ShiftSolverService.HasRole(s.Roles, d.RequiredRoles)) continue;
                        if (offStaffIds.Contains(s.Id)) continue;

                        if (dayPre.TryGetValue(s.Id, out int reqTypeId))
                        {
                            // A staff member fixed to a shift outside the targets is excluded,
                            // including one fixed to an unknown shift type.
                            if (!targetIds.Contains(reqTypeId)) continue;
                        }

                        var allowed = staffAllowedMap[s.Id];
                        // This test checks every target Id against the permission set, whether or
                        // not the target is a working shift.
                        if (allowed != null && !targetIds.Any(tid => allowed.Contains(tid))) continue;

                        potential++;
                    }

                    // Example: MinCount 3 with potential 2 is a shortage, potential 3 is a
                    // zero-margin notice, and 4 or more adds nothing; both go to Warnings, not
                    // CriticalErrors.
                    if (potential < d.MinCount)
                    {
                        result.Warnings.Add($"❌ {date:M/d}({dowLabel}) [{targetNames}]: 必要 {d.MinCount}名 に対し 可能 {potential}名（不足）");
                    }
                    else if (potential == d.MinCount)
                    {
                        result.Warnings.Add($"⚠️ {date:M/d}({dowLabel}) [{targetNames}]: 必要 {d.MinCount}名 / 可能 {potential}名（余裕 0名）");
                    }
                }
            }

            // ========================================================================
            // 矛盾：組合せ設定（優先度10）の絶対希望（◎）との両立不能チェック
            // 同時配置NGの組合せでは、両者が同じ勤務を◎で登録している日をエラーとする。
            // 同時配置必須の組合せでは、◎の勤務へ配置可能な相手側の職員が1人もいない日をエラーとする。
            // ========================================================================
            foreach (var combo in combinationRules.Where(r => r.Priority >= 10))
            {
                // Each side is resolved into staff by ResolveCombinationTargets; if either side is
                // empty, the rule is skipped.
                var targetsA = ShiftSolverService.ResolveCombinationTargets(staffList, combo.TargetTypeA, combo.StaffIdA, combo.RoleA, combo.DepartmentId);
                var targetsB = ShiftSolverService.ResolveCombinationTargets(staffList, combo.TargetTypeB, combo.StaffIdB, combo.RoleB, combo.DepartmentId);
                if (!targetsA.Any() || !targetsB.Any()) continue;

                // A rule without a ShiftTypeId covers every working shift type.
                var targetShiftIds = combo.ShiftTypeId.HasValue
                    ? new HashSet<int> { combo.ShiftTypeId.Value }
                    : shiftTypes.Where(st => st.IsWorkingShift).Select(st => st.Id).ToHashSet();

                // For a staff-type side B the label is the first resolved staff member's name,
                // falling back to the raw Id; for a role-type side it names the role.
                string targetBLabel = !string.Equals(combo.TargetTypeB, "Role", StringComparison.OrdinalIgnoreCase)
                    ? (targetsB.FirstOrDefault()?.Name ?? $"ID:{combo.StaffIdB}")
                    : $"役割「{combo.RoleB}」";

                for (int i = 0; i < daysInMonth; i++)
                {
                    var date = startDate.AddDays(i);

                    // NG combinations are handled in this block, which ends with continue so the
                    // require-together checks below run only for required combinations.
                    if (!combo.IsRequireTogether)
                    {
                        // Pairs are keyed by (smaller Id, larger Id) and reset each day, so a pair
                        // found from both sides is reported once. Example: staff 4 in A and 9 in
                        // B, and 9 in A and 4 in B, both give key (4,9).
                        var checkedPairs = new HashSet<(int, int)>();
                        foreach (var sA in targetsA)
                        {
                            foreach (var sB in targetsB)
                            {
                                if (sA.Id == sB.Id) continue;
                                var pairKey = sA.Id < sB.Id ? (sA.Id, sB.Id) : (sB.Id, sA.Id);
                                if (!checkedPairs.Add(pairKey)) continue;

                                if (preDefinesGroup.TryGetValue((sA.Id, date.Date), out var itemsA) &&
                                    preDefinesGroup.TryGetValue((sB.Id, date.Date), out var itemsB))
                                {
                                    // Only A's first required entry of a covered shift type is
                                    // compared; B must have a required entry of that same type for
                                    // an error.
                                    var reqA = itemsA.FirstOrDefault(p => p.IsRequired && targetShiftIds.Contains(p.ShiftTypeId));
                                    if (reqA != null &&
                                        itemsB.FirstOrDefault(p => p.IsRequired && p.ShiftTypeId == reqA.ShiftTypeId) != null)
                                    {
                                        string shName = shiftTypeMap.TryGetValue(reqA.ShiftTypeId, out var stn) ? stn.Name : $"ID:{reqA.ShiftTypeId}";
                                        result.CriticalErrors.Add($"❌ {sA.Name} さん・{sB.Name} さん: {date:M/d} に両方とも「{shName}」が絶対希望（◎）として登録されていますが、" +
                                            $"組合せ設定（優先度10）で同時配置が禁止（NG）されています。希望または組合せルールを見直してください。");
                                    }
                                }
                            }
                        }
                        continue;
                    }

                    foreach (var sA in targetsA)
                    {
                        if (!preDefinesGroup.TryGetValue((sA.Id, date.Date), out var itemsA)) continue;
                        var reqA = itemsA.FirstOrDefault(p => p.IsRequired && targetShiftIds.Contains(p.ShiftTypeId));
                        if (reqA == null) continue;

                        var shId = reqA.ShiftTypeId;
                        var shName = shiftTypeMap.TryGetValue(shId, out var stn) ? stn.Name : $"ID:{shId}";
                        // An unknown shift type is treated as working so that B's permission list
                        // is still checked.
                        var isWorking = shiftTypeMap.TryGetValue(shId, out var st) ? st.IsWorkingShift : true;

                        // candidatesB に1人以上いるかをチェック
                        var candidatesB = targetsB.Where(sB =>
                        {
                            // A staff member cannot serve as their own partner.
                            if (sB.Id == sA.Id) return false;
                            
                            if (isWorking)
                            {
                                var allowed = staffAllowedMap[sB.Id];
                                if (allowed != null && !allowed.Contains(shId)) return false;
                            }

                            if (preDefinesGroup.TryGetValue((sB.Id, date.Date), out var itemsB))
                            {
                                var reqB = itemsB.FirstOrDefault(p => p.IsRequired);
                                // A partner whose required entry names a different shift is ruled
                                // out; a partner with no required entry that day, or a matching
                                // one, stays a candidate.
                                if (reqB != null && reqB.ShiftTypeId != shId) return false;
                            }
                            return true;
                        }).ToList();

                        // The error fires only when every B candidate has been ruled out for this
                        // day and shift.
                        if (candidatesB.Count == 0)
                        {
                            result.CriticalErrors.Add($"❌ {sA.Name} さん: {date:M/d} に「{shName}」が絶対希望（◎）として登録されており、" +
                                $"組合せ設定（優先度10）で「{targetBLabel}」との同シフト配置が必須ですが、" +
                                $"この日に「{shName}」へ配置可能な「{targetBLabel}」の職員が1人もいません（別シフトの絶対希望または未許可）。");
                        }
                    }
                }
            }

            // The result carries every message from all passes; empty lists mean no check found a
            // problem.
            return result;
        }
    }
}
