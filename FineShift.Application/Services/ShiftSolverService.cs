/*
 * Builds a one-month shift roster as a CP-SAT model and minimizes its total penalty. Generate
 * makes a baseline assignment, passes it to BuildAndSolveOnce as solver hints, and keeps the
 * result only when a feasible or optimal solution comes back. BuildAndSolveOnce creates one
 * Boolean per staff, day and shift type in a shared dictionary. It adds hard rules with model.Add
 * and soft rules as penalty variables in one shared list, which the two static Apply helpers also
 * append to before the sum is minimized. While Solve runs, a background task polls for
 * cancellation and a callback reports each new solution's penalty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.OrTools.Sat;
using FineShift.Core.Entities;

namespace FineShift.Application.Services
{
    /// <summary>
    /// Google OR-Tools CP-SAT ライブラリを使用したシフト作成アルゴリズム。
    /// ハード制約とソフト制約（優先度1〜10によるペナルティ重み付け）を統合し、ペナルティ合計を最小化します。
    /// </summary>
    public class ShiftSolverService
    {
        /// <summary>
        /// Turns a rule priority into an objective weight. Priority 10 or more gives 10000 and
        /// priority 1 or less gives 10. Values from 2 to 9 grow by a factor of 1.8 per step and are
        /// truncated by the int cast: priority 2 gives 18, priority 5 gives 10 * 10.4976 = 104, and
        /// priority 9 gives 10 * 110.1996 = 1101. Between 9 and 10 the weight jumps about ninefold,
        /// so a priority-10 soft rule outweighs several lower-priority violations together.
        /// </summary>
        private static int GetPenaltyWeight(int priority)
        {
            if (priority >= 10) return 10000; // Hard constraint-like high priority
            if (priority <= 1) return 10; // Very low priority
            return (int)(10 * Math.Pow(1.8, priority - 1)); // exponentially scaling weight
        }

        /// <summary>
        /// 職員の所属する職種・職務のカンマ区切り文字列の中に、対象となる職種・職務（カンマ区切り文字列）が
        /// 1つでも含まれているか、または対象が「（全員）」や空のいずれかであるかを判定します。
        /// </summary>
        public static bool HasRole(string staffRoles, string targetRoles)
        {
            // This check comes before the staff check. A null, blank or all-staff target therefore
            // matches every staff member, including one whose role string is empty. Callers that
            // pass such a target apply their rule to everyone they have already filtered by
            // department.
            if (string.IsNullOrWhiteSpace(targetRoles) || targetRoles == "全員" || targetRoles == "（全員）")
            {
                return true;
            }

            // A staff member with no roles never matches a specific target, so rules aimed at
            // named roles skip them.
            if (string.IsNullOrWhiteSpace(staffRoles))
            {
                return false;
            }

            // Both sides are split on commas, trimmed, and stripped of blank entries. Matching is
            // ordinal, so it is case- and width-sensitive. For example, staff roles "A, B" against
            // target "B,C" return true through the shared "B", while "b" would not match "B".
            var staffRoleSet = staffRoles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                         .Select(r => r.Trim())
                                         .Where(r => !string.IsNullOrEmpty(r))
                                         .ToHashSet(StringComparer.Ordinal);

            var targetRoleSet = targetRoles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(r => r.Trim())
                                           .Where(r => !string.IsNullOrEmpty(r));

            return targetRoleSet.Any(t => staffRoleSet.Contains(t));
        }

        /// <summary>
        /// Returns the staff that one side of a combination rule covers. The type "Role" is matched
        /// case-insensitively and selects every staff member whose roles match roleName, restricted
        /// to ruleDepartmentId unless that value is 0. Any other type value looks up a single staff
        /// member by staffId. Callers test the result with Any(), so an empty list disables the
        /// rule.
        /// </summary>
        public static List<Staff> ResolveCombinationTargets(List<Staff> staffList, string targetType, int staffId, string roleName, int ruleDepartmentId)
        {
            if (string.Equals(targetType, "Role", StringComparison.OrdinalIgnoreCase))
            {
                // A blank role name returns an empty list here. Without this, HasRole would treat
                // the blank target as matching every staff member.
                if (string.IsNullOrWhiteSpace(roleName)) return new List<Staff>();
                return staffList.Where(s =>
                    (ruleDepartmentId == 0 || s.DepartmentId == ruleDepartmentId) &&
                    HasRole(s.Roles, roleName)
                ).ToList();
            }
            else
            {
                // Only the first staff member with that id is used. An unknown id yields an empty
                // list rather than null.
                var s = staffList.FirstOrDefault(x => x.Id == staffId);
                return s != null ? new List<Staff> { s } : new List<Staff>();
            }
        }

        /// <summary>
        /// Produces a 0/1 hint for every (staff, day, shift type) key, with exactly one 1 per
        /// staff-day. This matches the one-shift-per-day constraint, so the hint describes a
        /// complete roster even if it breaks other rules.
        /// </summary>
        private Dictionary<(int staffId, int dayIndex, int shiftTypeId), long> CreateBaselineShift(
            DateTime startDate,
            int daysInMonth,
            List<Staff> staffList,
            List<ShiftType> shiftTypes,
            List<PreDefinedShift> preDefinedShifts,
            List<Holiday> holidays)
        {
            var hints = new Dictionary<(int staffId, int dayIndex, int shiftTypeId), long>();
            // The default working shift is the first type whose name contains "日" or which is
            // marked as working; otherwise it is the first type of all. The off shift is the first
            // non-working type, or else the last type. With an empty shiftTypes list, First throws
            // here, before BuildAndSolveOnce's own empty check runs.
            var workShift = shiftTypes.FirstOrDefault(s => s.Name.Contains("日") || s.IsWorkingShift) ?? shiftTypes.First();
            var holidayShift = shiftTypes.FirstOrDefault(s => !s.IsWorkingShift) ?? shiftTypes.Last();
            
            foreach (var staff in staffList)
            {
                for (int d = 0; d < daysInMonth; d++)
                {
                    int assignedShiftId = workShift.Id;
                    
                    // 事前定義された必須指定があれば採用
                    var pre = preDefinedShifts.FirstOrDefault(p => p.StaffId == staff.Id && (p.Date - startDate).Days == d && p.IsRequired);
                    // Precedence per day: a required predefined shift wins, then a holiday date
                    // gives the off shift, and otherwise the default working shift is used.
                    // Non-required predefined shifts do not affect the hint. The day offset is the
                    // whole-day difference from startDate, so a required entry dated before the
                    // period never matches.
                    if (pre != null)
                    {
                        assignedShiftId = pre.ShiftTypeId;
                    }
                    else if (holidays.Any(h => h.Date.Date == startDate.AddDays(d).Date))
                    {
                        // 祝日は全体休
                        assignedShiftId = holidayShift.Id;
                    }
                    
                    // Every shift type is written for the day, with 1 only for the chosen id, so
                    // no stale key from another type can remain set.
                    foreach (var sType in shiftTypes)
                    {
                        hints[(staff.Id, d, sType.Id)] = (sType.Id == assignedShiftId) ? 1 : 0;
                    }
                }
            }
            return hints;
        }

        /// <summary>
        /// シフト作成結果と最終ペナルティスコアを返します
        /// </summary>
        public (List<ShiftResult> Results, long PenaltyScore) Generate(
            DateTime startDate,
            int daysInMonth,
            List<Staff> staffList,
            List<ShiftType> shiftTypes,
            List<ShiftDemand> demands,
            List<PreviousMonthData> previousMonthData,
            List<PreDefinedShift> preDefinedShifts,
            List<Holiday> holidays,
            List<CombinationRule> combinationRules,
            List<StaffShiftConstraint> staffConstraints,
            List<SkillMixRule> skillMixRules,
            List<DepartmentMonthlyHoliday> departmentMonthlyHolidays,
            List<StaffShiftLimitRule> staffShiftLimitRules,
            List<AllStaffHolidayRule> allStaffHolidayRules,
            List<ConsecutiveLimitRule> consecutiveLimitRules,
            List<FairnessRule> fairnessRules,
            List<ShiftSequenceConstraintRule> sequenceRules = null,
            List<ShiftNextDayRule> nextDayRules = null,
            double maxTimeInSeconds = 15.0,
            Func<bool> cancelRequested = null,
            Action<SolverProgressInfo> onProgress = null)
        {
            // A null delegate becomes one that never cancels. The polling task in
            // BuildAndSolveOnce can then call it without a null check.
            var isCancelRequested = cancelRequested ?? (() => false);
            var hintValues = CreateBaselineShift(startDate, daysInMonth, staffList, shiftTypes, preDefinedShifts, holidays);

            // The model is built and solved once with mutationCount 0. Null sequence and next-day
            // rule lists are replaced with empty lists, so the Apply helpers always receive a
            // list.
            var (solverStatus, penaltyScore, workVars, solver, results) = BuildAndSolveOnce(
                startDate, daysInMonth, staffList, shiftTypes, demands, previousMonthData,
                preDefinedShifts, holidays, combinationRules, staffConstraints, skillMixRules,
                departmentMonthlyHolidays, staffShiftLimitRules, allStaffHolidayRules,
                consecutiveLimitRules, fairnessRules, sequenceRules ?? new List<ShiftSequenceConstraintRule>(),
                nextDayRules ?? new List<ShiftNextDayRule>(),
                maxTimeInSeconds, isCancelRequested, onProgress, hintValues, mutationCount: 0);

            // 解が得られた場合のみ結果とペナルティを採用
            long finalPenalty = long.MaxValue;

            // Only Optimal or Feasible results are kept. Otherwise the shift list is emptied and
            // the penalty stays at long.MaxValue, so a caller comparing scores (lower is better)
            // ranks a run with no solution last.
            if (solverStatus == CpSolverStatus.Optimal || solverStatus == CpSolverStatus.Feasible)
            {
                finalPenalty = penaltyScore;
            }
            else
            {
                results = new List<ShiftResult>();
            }

            return (results, finalPenalty);
        }

        /// <summary>
        /// Builds the full model, solves it, and returns the status, the objective value, the
        /// variable map, the solver, and one ShiftResult per staff-day. On Infeasible or Unknown
        /// status the penalty is long.MaxValue and the list is empty. mutationCount only shifts the
        /// random seed.
        /// </summary>
        private (CpSolverStatus status, long penalty, Dictionary<(int staffId, int dayIndex, int shiftTypeId), BoolVar> workVars, CpSolver solver, List<ShiftResult> results)
            BuildAndSolveOnce(
                DateTime startDate, int daysInMonth,
                List<Staff> staffList, List<ShiftType> shiftTypes, List<ShiftDemand> demands,
                List<PreviousMonthData> previousMonthData, List<PreDefinedShift> preDefinedShifts,
                List<Holiday> holidays, List<CombinationRule> combinationRules,
                List<StaffShiftConstraint> staffConstraints, List<SkillMixRule> skillMixRules,
                List<DepartmentMonthlyHoliday> departmentMonthlyHolidays, List<StaffShiftLimitRule> staffShiftLimitRules,
                List<AllStaffHolidayRule> allStaffHolidayRules, List<ConsecutiveLimitRule> consecutiveLimitRules,
                List<FairnessRule> fairnessRules,
                List<ShiftSequenceConstraintRule> sequenceRules,
                List<ShiftNextDayRule> nextDayRules,
                double maxTimeInSeconds, Func<bool> cancelRequested,
                Action<SolverProgressInfo> onProgress,
                Dictionary<(int staffId, int dayIndex, int shiftTypeId), long> hintValues,
                int mutationCount)
        {
            // Both lists must be non-empty. Every later step indexes the work map by staff and
            // shift type, and an empty model would have nothing to assign.
            if (staffList == null || staffList.Count == 0)
                throw new InvalidOperationException("職員マスタに職員が登録されていません。「職員管理」から職員を登録してください。");
            if (shiftTypes == null || shiftTypes.Count == 0)
                throw new InvalidOperationException("勤務種別が登録されていません。「勤務種別管理」から勤務種別を登録してください。");

            var model = new CpModel();

            // 決定変数： work[職員ID, 日付, 勤務種別ID] = ブール型
            var work = new Dictionary<(int staffId, int dayIndex, int shiftTypeId), BoolVar>();

            var penalties = new List<IntVar>();
            foreach (var staff in staffList)
            {
                for (int d = 0; d < daysInMonth; d++)
                {
                    foreach (var sType in shiftTypes)
                    {
                        // Every (staff, day, type) combination gets a variable. Later code indexes
                        // work directly with rule-supplied shift type ids in several places, so
                        // those ids must belong to shiftTypes or a KeyNotFoundException is thrown.
                        var boolVar = model.NewBoolVar($"work_s{staff.Id}_d{d}_sh{sType.Id}");
                        work[(staff.Id, d, sType.Id)] = boolVar;

                        // 部署制限: 勤務種別に部署IDが設定されている場合、一致しない職員はその種別を選択不可
                        if (!string.IsNullOrWhiteSpace(sType.AllowedDepartmentIds))
                        {
                            // Entries that fail to parse become -1 and never equal a department
                            // id. When a type lists departments, staff outside them have that type
                            // fixed to 0 on every day. This applies to off types as well as
                            // working ones.
                            var allowedDeptIds = sType.AllowedDepartmentIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                                           .Select(s => int.TryParse(s, out var id) ? id : -1)
                                                                           .ToList();
                            if (!allowedDeptIds.Contains(staff.DepartmentId))
                            {
                                model.Add(boolVar == 0); // この職員はこの種別へのアサインを禁止
                            }
                        }

                        // 個人制限: 職員に勤務種別制限が設定されている場合、指定外は選択不可
                        if (!string.IsNullOrWhiteSpace(staff.AllowedShiftTypeIds))
                        {
                            // The personal list restricts only working types. Off types stay
                            // available, so a restricted staff member can still be given days off
                            // and the exactly-one constraint below remains satisfiable.
                            var allowedTypeIds = staff.AllowedShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                                          .Select(s => int.TryParse(s, out var id) ? id : -1)
                                                                          .ToList();
                            // 休み区分等は除外しないように、「勤務マーク付き」の場合のみ制限
                            if (sType.IsWorkingShift && !allowedTypeIds.Contains(sType.Id))
                            {
                                model.Add(boolVar == 0);
                            }
                        }
                    }
                }
            }

            // 1人の職員は1日1つの勤務種別のみを行う
            foreach (var staff in staffList)
            {
                for (int d = 0; d < daysInMonth; d++)
                {
                    var workBitsAtThisDay = shiftTypes.Select(sh => work[(staff.Id, d, sh.Id)]).ToList();
                    // Each staff member takes exactly one shift type per day, including off types.
                    // Later rules rely on this, for example when summing working bits into a 0/1
                    // variable. If department and personal restrictions together forbid every type
                    // for someone, the model has no solution.
                    model.AddExactlyOne(workBitsAtThisDay);
                }
            }

            // 事前指定（希望休・指定休など）
            foreach (var pred in preDefinedShifts)
            {
                // Entries dated outside the period and entries whose staff or shift type has no
                // variable are skipped silently. Two required entries for the same staff and day
                // with different types contradict the exactly-one rule and make the model
                // infeasible.
                var dayIndex = (pred.Date - startDate).Days;
                if (dayIndex >= 0 && dayIndex < daysInMonth)
                {
                    if (work.ContainsKey((pred.StaffId, dayIndex, pred.ShiftTypeId)))
                    {
                        if (pred.IsRequired)
                        {
                            model.Add(work[(pred.StaffId, dayIndex, pred.ShiftTypeId)] == 1); // 絶対休/指定
                        }
                        else
                        {
                            // ソフト制約（希望の近似）
                            var requestPenalty = model.NewIntVar(0, 160, $"penaltyInt_pre_s{pred.StaffId}_d{dayIndex}");
                            // An unmet wish costs a flat 160 and a granted one costs 0, whatever
                            // the priority. For comparison, this is more than a priority-5
                            // shortfall weight of 104 but far less than a priority-10 weight.
                            model.Add(requestPenalty == (1 - work[(pred.StaffId, dayIndex, pred.ShiftTypeId)]) * 160);
                            penalties.Add(requestPenalty);
                        }
                    }
                }
            }

            // ★曜日限定需要（必要人数の設定に従い不足・オーバー人数ペナルティ）
            for (int d = 0; d < daysInMonth; d++)
            {
                var date = startDate.AddDays(d);
                var dayOfWeek = date.DayOfWeek;
                // The day key is "Holiday" on listed holiday dates and otherwise the first three
                // letters of the English weekday name, such as "Mon" or "Sat". A holiday that
                // falls on a Saturday matches only "Holiday", not "Sat".
                var dayName = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : dayOfWeek.ToString().Substring(0, 3);

                foreach (var demand in demands)
                {
                    bool isPreviousDayTarget = false;
                    // A blank ApplyDays gives an empty list, so the demand applies on no day at
                    // all.
                    List<string> rules = string.IsNullOrWhiteSpace(demand.ApplyDays) ? new List<string>() : demand.ApplyDays.Split(',').Select(s => s.Trim()).ToList();
                    // "Before" tokens mark the day ahead of a match: "BeforeSat" selects Fridays
                    // and "BeforeHoliday" selects the day before a listed holiday. The last day of
                    // the period never qualifies through these tokens. The weekday token is used
                    // even when the next day is also a holiday.
                    if (d < daysInMonth - 1)
                    {
                        var nextDate = date.AddDays(1);
                        bool isNextDayHoliday = holidays.Any(h => h.Date.Date == nextDate.Date);
                        string nextDayOfWeek = nextDate.DayOfWeek.ToString().Substring(0, 3);

                        if (rules.Contains("Before" + nextDayOfWeek)) isPreviousDayTarget = true;
                        if (isNextDayHoliday && rules.Contains("BeforeHoliday")) isPreviousDayTarget = true;
                    }

                    if (rules.Contains(dayName) || isPreviousDayTarget)
                    {
                        // 対象者の合計。ShiftDemandなので必要人数を満たさないとペナルティ
                        var workObjects = new List<ILiteral>();
                        foreach (var staff in staffList)
                        {
                            // A staff member counts toward the demand when their department
                            // matches the demand's department and their roles match RequiredRoles.
                            // Their bits for each listed target shift type are then added. Entries
                            // that are not numbers are dropped, and ids without a variable are
                            // ignored.
                            if (staff.DepartmentId == demand.DepartmentId && HasRole(staff.Roles, demand.RequiredRoles))
                            {
                                // 条件に合致していれば
                                var targetShiftIds = demand.TargetShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                                              .Select(s => int.TryParse(s.Trim(), out var id) ? id : -1)
                                                                              .Where(id => id >= 0);

                                foreach (var sTypeId in targetShiftIds)
                                {
                                    if (work.ContainsKey((staff.Id, d, sTypeId)))
                                        workObjects.Add(work[(staff.Id, d, sTypeId)]);
                                }
                            }
                        }

                        // When no staff member and shift type qualify, nothing is added. An unmet
                        // demand for an empty group therefore costs nothing.
                        if (workObjects.Count > 0)
                        {
                            // A priority of 0 or less is treated as 10, the top weight.
                            var priority = demand.Priority <= 0 ? 10 : demand.Priority;
                            int penaltyWeightShortfall = GetPenaltyWeight(priority);
                            // The shortfall variable covers any gap below MinCount and is charged
                            // weight * 10 per person. For example, with MinCount 3, two staff
                            // assigned and priority 5 (weight 104), the shortfall is 1 and the
                            // cost is 1040. The variable is bounded by the staff count, so it can
                            // cover a gap of at most that many people.
                            var shortfallVar = model.NewIntVar(0, staffList.Count, $"shortfall_d{d}_dem{demand.Id}");
                            model.Add(LinearExpr.Sum(workObjects) + shortfallVar >= demand.MinCount);
                            var penaltyScoreShortfall = model.NewIntVar(0, penaltyWeightShortfall * staffList.Count * 10, $"pShortfall_d{d}_dem{demand.Id}");
                            model.Add(penaltyScoreShortfall == shortfallVar * penaltyWeightShortfall * 10);
                            penalties.Add(penaltyScoreShortfall);

                            // A negative MaxCount means there is no upper limit. Each person above
                            // the limit costs weight * 5, half the per-person cost of
                            // understaffing. For example, MaxCount 4 with 6 staff assigned at
                            // priority 5 costs 2 * 104 * 5 = 1040.
                            if (demand.MaxCount >= 0)
                            {
                                var excessVar = model.NewIntVar(0, staffList.Count, $"excess_d{d}_dem{demand.Id}");
                                model.Add(LinearExpr.Sum(workObjects) <= demand.MaxCount + excessVar);
                                int penaltyWeightExcess = GetPenaltyWeight(demand.Priority <= 0 ? 10 : demand.Priority);
                                var penaltyScoreExcess = model.NewIntVar(0, penaltyWeightExcess * staffList.Count * 5, $"pExcess_d{d}_dem{demand.Id}");
                                model.Add(penaltyScoreExcess == excessVar * penaltyWeightExcess * 5);
                                penalties.Add(penaltyScoreExcess);
                            }
                        }
                    }
                }
            }

            // 制約: 職員ごとの個別所定休日数および公休日数管理の調整適用と、半日シフト・代休・特休の計上
            foreach (var staff in staffList)
            {
                // Excluded staff get no monthly day-off target. Rules that force specific days off
                // can still apply to them.
                if (staff.IsHolidayConstraintExcluded) continue; // ★休日制約から除外されている職員はスキップ

                // 所定休日数の決定（個人設定 → 部署の月別設定 → 既定値の順）
                int targetMonthlyHolidays = 0;
                // The monthly day-off target comes from the staff member's own count if set.
                // Otherwise it comes from the department record for the year and month of
                // startDate, and otherwise it defaults to 8.
                if (staff.CustomHolidayCount.HasValue)
                {
                    targetMonthlyHolidays = staff.CustomHolidayCount.Value;
                }
                else
                {
                    var staffDeptHol = departmentMonthlyHolidays.FirstOrDefault(dh => dh.DepartmentId == staff.DepartmentId && dh.Year == startDate.Year && dh.Month == startDate.Month);
                    if (staffDeptHol != null)
                    {
                        targetMonthlyHolidays = staffDeptHol.HolidayCount;
                    }
                    else
                    {
                        targetMonthlyHolidays = 8; // 公休日のデフォルト値 8日
                    }
                }

                // 全休を 2 点、半休を 1 点として合計を計算（月末締め全期間評価）
                int totalTargetScore = targetMonthlyHolidays * 2;

                // Scores are doubled so half days count as whole numbers. A half-day type adds 1,
                // and any other non-working type adds 2. Example: a target of 8 becomes 16 points,
                // which 7 full days off plus 2 half-day shifts meet exactly (14 + 2). The half-day
                // check comes first, so a half-day type scores 1 even if it is not marked as
                // working.
                var staffHolidayScoreExpressions = new List<IntVar>();
                for (int d = 0; d < daysInMonth; d++)
                {
                    foreach (var sType in shiftTypes)
                    {
                        if (sType.IsHalfDay)
                        {
                            // 半日勤務: 1点加算として線形リンク
                            var halfVar = model.NewIntVar(0, 1, $"half_s{staff.Id}_d{d}_sh{sType.Id}");
                            model.Add(halfVar == work[(staff.Id, d, sType.Id)] * 1);
                            staffHolidayScoreExpressions.Add(halfVar);
                        }
                        else if (!sType.IsWorkingShift)
                        {
                            // 全休（特休/代休/完全休日）: 2点加算として線形リンク
                            var fullVar = model.NewIntVar(0, 2, $"hol_s{staff.Id}_d{d}_sh{sType.Id}");
                            model.Add(fullVar == work[(staff.Id, d, sType.Id)] * 2);
                            staffHolidayScoreExpressions.Add(fullVar);
                        }
                    }
                }

                // 休日スコア合計（月全体の総計）
                if (staffHolidayScoreExpressions.Any())
                {
                    // Each day contributes at most 2 points, so daysInMonth * 2 bounds the sum.
                    var sumScoreVar = model.NewIntVar(0, daysInMonth * 2, $"sumHol_s{staff.Id}");
                    model.Add(sumScoreVar == LinearExpr.Sum(staffHolidayScoreExpressions));

                    // The deviation from the target is split into over and under parts. Because
                    // both parts are penalized, minimization keeps one of them at 0, and the
                    // penalty tracks the absolute difference.
                    var overScoreVar = model.NewIntVar(0, daysInMonth * 2, $"holOver_s{staff.Id}");
                    var underScoreVar = model.NewIntVar(0, daysInMonth * 2, $"holUnder_s{staff.Id}");

                    // 目標との乖離を超過分と不足分に分解
                    model.Add(sumScoreVar - totalTargetScore == overScoreVar - underScoreVar);

                    // 乖離には大きな重みのペナルティ
                    var penaltyScoreHol = model.NewIntVar(0, 100000 * daysInMonth, $"pHol_s{staff.Id}");
                    // Each half-day point of deviation costs 100000, ten times the top priority
                    // weight. One full day off too many or too few costs 200000, so this target
                    // usually outweighs most other rules.
                    model.Add(penaltyScoreHol == (overScoreVar + underScoreVar) * 100000);
                    penalties.Add(penaltyScoreHol);
                }
            }

            // 部署全員一律・曜日休みの強制割り当て
            for (int d = 0; d < daysInMonth; d++)
            {
                var date = startDate.AddDays(d);
                var dayOfWeek = date.DayOfWeek;
                var dayName = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : dayOfWeek.ToString().Substring(0, 3);

                foreach (var rule in allStaffHolidayRules)
                {
                    // DayPattern is tested with a substring Contains on the raw string. A pattern
                    // such as "Sat,Sun" therefore matches "Sun", and a holiday date matches only
                    // if the pattern contains "Holiday".
                    if (rule.DayPattern.Contains(dayName))
                    {
                        // Every staff member in the department is included, whether or not they
                        // are excluded from the holiday target.
                        var targetStaffList = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();
                        var nonWorkingShifts = shiftTypes.Where(s => !s.IsWorkingShift).ToList();

                        foreach (var staff in targetStaffList)
                        {
                            var nonWorkBitsAtThisDay = nonWorkingShifts.Select(s => work[(staff.Id, d, s.Id)]).ToList();
                            // This is a hard rule: the day must be one of the off types. If
                            // shiftTypes has no non-working type, the sum is over an empty list,
                            // cannot equal 1, and the solve ends without a solution.
                            model.Add(LinearExpr.Sum(nonWorkBitsAtThisDay) == 1); 
                        }
                    }
                }
            }

            // 制約: 勤務種別ごとの回数制限（職員単位・職務単位・部署単位の厳禁/推奨、最大最小）
            foreach (var rule in staffShiftLimitRules)
            {
                // The rule is narrowed to its department first, and then to one staff member or to
                // one skill. The skill is a single trimmed, ordinal, exact match against the staff
                // member's comma-separated roles. Unlike HasRole, there is no all-staff shortcut
                // or multi-role target here.
                var deptStaffList = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();
                if (rule.StaffId.HasValue)
                {
                    deptStaffList = deptStaffList.Where(s => s.Id == rule.StaffId.Value).ToList();
                }
                else if (!string.IsNullOrEmpty(rule.TargetSkill))
                {
                    deptStaffList = deptStaffList.Where(s => !string.IsNullOrEmpty(s.Roles) && s.Roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(sk => sk.Trim()).Contains(rule.TargetSkill.Trim())).ToList();
                }

                // A rule whose shift type is not listed is skipped entirely. This also makes the
                // direct work lookups below valid.
                var targetShiftType = shiftTypes.FirstOrDefault(s => s.Id == rule.ShiftTypeId);
                if (targetShiftType != null)
                {
                    foreach (var staff in deptStaffList)
                    {
                        var colLiterals = new List<BoolVar>();
                        for (int d = 0; d < daysInMonth; d++)
                        {
                            colLiterals.Add(work[(staff.Id, d, rule.ShiftTypeId)]);
                        }

                        var sumVar = model.NewIntVar(0, daysInMonth, $"limitSum_s{staff.Id}_r{rule.Id}");
                        model.Add(sumVar == LinearExpr.Sum(colLiterals));

                        int weight = GetPenaltyWeight(rule.Priority);

                        // The cap applies only when MaxCount is below the period length. Each
                        // extra day costs one weight: MaxCount 4 with 6 days assigned at priority
                        // 5 costs 2 * 104 = 208.
                        if (rule.MaxCount < daysInMonth)
                        {
                            var overVar = model.NewIntVar(0, daysInMonth, $"limitOver_s{staff.Id}_r{rule.Id}");
                            model.Add(sumVar - overVar <= rule.MaxCount);
                            var penaltyVar = model.NewIntVar(0, 100000 * daysInMonth, $"limitPenalty_s{staff.Id}_r{rule.Id}");
                            model.Add(penaltyVar == overVar * weight);
                            penalties.Add(penaltyVar);
                        }

                        // Falling short of MinCount is charged the same way, one weight per
                        // missing day.
                        if (rule.MinCount > 0)
                        {
                            var underVar = model.NewIntVar(0, daysInMonth, $"limitUnder_s{staff.Id}_r{rule.Id}");
                            model.Add(sumVar + underVar >= rule.MinCount);
                            var penaltyVar = model.NewIntVar(0, 100000 * daysInMonth, $"limitMinPenalty_s{staff.Id}_r{rule.Id}");
                            model.Add(penaltyVar == underVar * weight);
                            penalties.Add(penaltyVar);
                        }

                        // マークごとの最大連続日数制限
                        if (rule.MaxConsecutiveDays < daysInMonth)
                        {
                            // Builds a day-indexed map that starts rMax days before the period.
                            // Earlier days become true or false literals from previous-month
                            // records, with no record counting as false. Each window covers rMax +
                            // 1 days; it is charged one weight only when every day in it has the
                            // type. Example: with rMax 3 and the type on days -1 through 2, the
                            // window starting at -1 sums to 4 and is charged.
                            int rMax = rule.MaxConsecutiveDays;
                            var allColLiterals = new Dictionary<int, ILiteral>();
                            for (int d = -rMax; d < 0; d++)
                            {
                                var date = startDate.AddDays(d);
                                var pastData = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == date.Date);
                                bool isMatch = (pastData != null && pastData.ShiftTypeId == rule.ShiftTypeId);
                                allColLiterals[d] = isMatch ? model.TrueLiteral() : model.FalseLiteral();
                            }
                            for (int d = 0; d < daysInMonth; d++)
                            {
                                allColLiterals[d] = work[(staff.Id, d, rule.ShiftTypeId)];
                            }

                            for (int d = -rMax; d < daysInMonth - rMax; d++)
                            {
                                var winLiterals = new List<IntVar>();
                                for (int i = 0; i <= rMax; i++)
                                {
                                    // Current-month entries are decision variables. Earlier
                                    // entries are turned into constants 1 or 0 by comparing them
                                    // with model.TrueLiteral(), so each window sum mixes fixed
                                    // history with variables.
                                    if (allColLiterals[d + i] is BoolVar bv)
                                    {
                                        winLiterals.Add(bv);
                                    }
                                    else
                                    {
                                        int val = (allColLiterals[d + i] == model.TrueLiteral()) ? 1 : 0;
                                        winLiterals.Add(model.NewConstant(val));
                                    }
                                }
                                var sumWin = model.NewIntVar(0, rMax + 1, $"consTargetSum_s{staff.Id}_r{rule.Id}_d{d}");
                                model.Add(sumWin == LinearExpr.Sum(winLiterals));

                                var overWin = model.NewIntVar(0, 1, $"consTargetOver_s{staff.Id}_r{rule.Id}_d{d}");
                                model.Add(sumWin - overWin <= rMax);

                                var penaltyWin = model.NewIntVar(0, 100000, $"pConsTarget_s{staff.Id}_r{rule.Id}_d{d}");
                                model.Add(penaltyWin == overWin * weight);
                                penalties.Add(penaltyWin);
                            }
                        }

                        // セットごとの最大連続回数制限（A=B）
                        if (rule.MaxConsecutiveSets < daysInMonth)
                        {
                            // Set limits need the type to name a follow-up type. The rule is
                            // skipped otherwise, and that follow-up id must be a listed shift type
                            // for the direct lookups to work.
                            if (targetShiftType.NextDayShiftTypeId.HasValue)
                            {
                                int shiftB = targetShiftType.NextDayShiftTypeId.Value;
                                int maxSets = rule.MaxConsecutiveSets;
                                var pairVars = new Dictionary<int, BoolVar>();
                                for (int d = 0; d < daysInMonth - 1; d++)
                                {
                                    // isPair is reified both ways. It must be 1 when type A is on
                                    // day d and the follow-up type is on day d + 1, and it must be
                                    // 0 when either of those is absent.
                                    var isPair = model.NewBoolVar($"isSet_s{staff.Id}_r{rule.Id}_d{d}");
                                    model.Add(isPair == 1).OnlyEnforceIf(new ILiteral[] { work[(staff.Id, d, rule.ShiftTypeId)], work[(staff.Id, d + 1, shiftB)] });
                                    model.Add(isPair == 0).OnlyEnforceIf(work[(staff.Id, d, rule.ShiftTypeId)].Not());
                                    model.Add(isPair == 0).OnlyEnforceIf(work[(staff.Id, d + 1, shiftB)].Not());
                                    pairVars[d] = isPair;
                                }

                                // Each window checks maxSets + 1 pair starts spaced two days
                                // apart, as in A B A B A B. With maxSets 2, the pairs at d, d + 2
                                // and d + 4 all present cost one weight. The bound keeps d + 2 *
                                // maxSets at or below daysInMonth - 2, the last pair index. The
                                // previous month is not considered.
                                for (int d = 0; d < daysInMonth - 1 - 2 * maxSets; d++)
                                {
                                    var winLiterals = new List<BoolVar>();
                                    for (int i = 0; i <= maxSets; i++)
                                    {
                                        winLiterals.Add(pairVars[d + 2 * i]);
                                    }
                                    var sumWin = model.NewIntVar(0, maxSets + 1, $"setSum_s{staff.Id}_r{rule.Id}_d{d}");
                                    model.Add(sumWin == LinearExpr.Sum(winLiterals));

                                    var overWin = model.NewIntVar(0, 1, $"setOver_s{staff.Id}_r{rule.Id}_d{d}");
                                    model.Add(sumWin - overWin <= maxSets);

                                    var penaltyWin = model.NewIntVar(0, 100000, $"pSet_s{staff.Id}_r{rule.Id}_d{d}");
                                    model.Add(penaltyWin == overWin * weight);
                                    penalties.Add(penaltyWin);
                                }
                            }
                        }

                        // ★制約: マークごとの最小連続日数制限（ブロック開始と方向性ペナルティ）
                        if (rule.MinConsecutiveDays > 1 && rule.MinConsecutiveDays < daysInMonth)
                        {
                            // startShift must be at least the type's bit minus the previous day's
                            // bit, so it is 1 on any day where a run of the type begins. On day 0,
                            // the previous month's last day stands in for the previous bit. Since
                            // startShift only raises penalties, minimization leaves it at 0
                            // wherever it is not forced.
                            int L = rule.MinConsecutiveDays;
                            int penaltyWeightBase = GetPenaltyWeight(rule.Priority);

                            // 前月の最終日が同じ勤務種別かどうか
                            bool isPrevMonthEnd = false;
                            var lastDayOfPrevMonth = startDate.AddDays(-1);
                            var prevDataLast = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == lastDayOfPrevMonth.Date);
                            if (prevDataLast != null)
                            {
                                isPrevMonthEnd = (prevDataLast.ShiftTypeId == rule.ShiftTypeId);
                            }

                            for (int d = 0; d < daysInMonth; d++)
                            {
                                var startShift = model.NewBoolVar($"startShift_s{staff.Id}_r{rule.Id}_d{d}");
                                if (d == 0)
                                {
                                    int starter = isPrevMonthEnd ? 1 : 0;
                                    model.Add(startShift >= work[(staff.Id, d, rule.ShiftTypeId)] - starter);
                                }
                                else
                                {
                                    model.Add(startShift >= work[(staff.Id, d, rule.ShiftTypeId)] - work[(staff.Id, d - 1, rule.ShiftTypeId)]);
                                }

                                // After a start, each of the next L - 1 days without the type
                                // costs one weight. Example: with L = 3 and the type only on day
                                // 5, days 6 and 7 are both absent and cost 2 * weight. Days past
                                // the end of the period are not checked, so a run that begins near
                                // month end is not charged for them.
                                for (int i = 1; i < L; i++)
                                {
                                    if (d + i < daysInMonth)
                                    {
                                        var penaltyVar = model.NewIntVar(0, penaltyWeightBase, $"pMinConsShift_s{staff.Id}_r{rule.Id}_d{d}_i{i}");
                                        model.Add(penaltyVar >= penaltyWeightBase * (startShift - work[(staff.Id, d + i, rule.ShiftTypeId)]));
                                        penalties.Add(penaltyVar);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 遅番から翌日早番への連続にペナルティ
            var lateShifts = shiftTypes.Where(s => s.StartTimeHours >= 13).ToList();
            // Shifts starting at 13:00 or later count as late, and those starting at 9:00 or
            // earlier count as early. Types in between are in neither group.
            var earlyShifts = shiftTypes.Where(s => s.StartTimeHours <= 9).ToList();

            foreach (var staff in staffList)
            {
                for (int d = 0; d < daysInMonth - 1; d++)
                {
                    foreach (var shLate in lateShifts)
                    {
                        foreach (var shEarly in earlyShifts)
                        {
                            // This applies to every staff member without any rule. A late shift on
                            // day d followed by an early shift on day d + 1 forces the indicator
                            // to 1 and costs a flat 200.
                            var isViolated = model.NewIntVar(0, 1, $"late_to_early_s{staff.Id}_d{d}_{shLate.Id}_{shEarly.Id}");
                            model.Add(work[(staff.Id, d, shLate.Id)] + work[(staff.Id, d + 1, shEarly.Id)] - 1 <= isViolated);

                            var penaltyVar = model.NewIntVar(0, 500, $"p_late_to_early_s{staff.Id}_d{d}_{shLate.Id}_{shEarly.Id}");
                            model.Add(penaltyVar == isViolated * 200);
                            penalties.Add(penaltyVar);
                        }
                    }
                }
            }

            // Each Saturday inside the period is paired with the following Sunday. A Saturday on
            // the last day of the period is left out because its Sunday falls outside.
            var weekendPairs = new List<(int idx1, int idx2)>();
            for (int d = 0; d < daysInMonth - 1; d++)
            {
                var date = startDate.AddDays(d);
                if (date.DayOfWeek == DayOfWeek.Saturday) weekendPairs.Add((d, d + 1));
            }

            // 連勤・連休制限（種別によらず勤務マークのない種別を休日とみなす）
            foreach (var staff in staffList)
            {
                // Only the first rule for the staff member's department is used. Without a rule,
                // work runs are limited to 5 days with weight 100000, the holiday-run limit is 99
                // (off), and the minimum run lengths are 1 (off).
                var rule = consecutiveLimitRules.FirstOrDefault(r => r.DepartmentId == staff.DepartmentId);
                int maxConsecutiveWorkDays = rule?.MaxConsecutiveWorkDays ?? 5;
                int maxConsecutiveHolidayDays = rule?.MaxConsecutiveHolidayDays ?? 99;
                int weight = rule != null ? GetPenaltyWeight(rule.Priority) : 100000;

                var allWorkLiterals = new Dictionary<int, ILiteral>();

                // The previous month is padded for maxConsecutiveWorkDays days. A day counts as
                // worked only when a record exists and its type is listed and marked as working.
                for (int d = -maxConsecutiveWorkDays; d < 0; d++)
                {
                    var date = startDate.AddDays(d);
                    var pastData = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == date.Date);
                    bool isWorking = false;
                    if (pastData != null)
                    {
                        var shType = shiftTypes.FirstOrDefault(s => s.Id == pastData.ShiftTypeId);
                        isWorking = (shType != null && shType.IsWorkingShift);
                    }
                    allWorkLiterals[d] = isWorking ? model.TrueLiteral() : model.FalseLiteral();
                }

                // isWork is the sum of the working-type bits. That sum is 0 or 1 because each day
                // has exactly one type. With no working types, it is fixed at 0.
                for (int d = 0; d < daysInMonth; d++)
                {
                    var workingCols = shiftTypes.Where(s => s.IsWorkingShift).Select(s => work[(staff.Id, d, s.Id)]).ToList();
                    var isWork = model.NewBoolVar($"is_working_s{staff.Id}_d{d}");
                    model.Add(isWork == LinearExpr.Sum(workingCols));
                    allWorkLiterals[d] = isWork;
                }

                // A limit of 0 or of 99 and above disables the check. Each window of limit + 1
                // days that is fully worked costs one weight. With a limit of 5, working days -2
                // through 3 fill the window starting at -2 and cost one weight.
                if (maxConsecutiveWorkDays > 0 && maxConsecutiveWorkDays < 99)
                {
                    for (int d = -maxConsecutiveWorkDays; d < daysInMonth - maxConsecutiveWorkDays; d++)
                    {
                        var winLiterals = new List<IntVar>();
                        for (int i = 0; i <= maxConsecutiveWorkDays; i++)
                        {
                            if (allWorkLiterals[d + i] is BoolVar bv)
                            {
                                winLiterals.Add(bv);
                            }
                            else
                            {
                                int val = (allWorkLiterals[d + i] == model.TrueLiteral()) ? 1 : 0;
                                winLiterals.Add(model.NewConstant(val));
                            }
                        }
                        var sumWin = model.NewIntVar(0, maxConsecutiveWorkDays + 1, $"consWorkSum_s{staff.Id}_d{d}");
                        model.Add(sumWin == LinearExpr.Sum(winLiterals));

                        var overWin = model.NewIntVar(0, 1, $"consWorkOver_s{staff.Id}_d{d}");
                        model.Add(sumWin - overWin <= maxConsecutiveWorkDays);

                        var penaltyWin = model.NewIntVar(0, weight, $"pConsWork_s{staff.Id}_d{d}");
                        model.Add(penaltyWin == overWin * weight);
                        penalties.Add(penaltyWin);
                    }
                }

                // The holiday-run limit applies only when a department rule exists. Windows lie
                // entirely within the period, so previous-month days off do not count. With a
                // limit of 3, four consecutive days off cost one weight.
                if (rule != null && maxConsecutiveHolidayDays > 0 && maxConsecutiveHolidayDays < 99)
                {
                    for (int d = 0; d < daysInMonth - maxConsecutiveHolidayDays; d++)
                    {
                        var sumLiterals = new List<IntVar>();
                        for (int i = 0; i <= maxConsecutiveHolidayDays; i++)
                        {
                            if (d + i < daysInMonth)
                            {
                                if (allWorkLiterals[d + i] is BoolVar bv)
                                {
                                    var notWork = model.NewBoolVar($"notWork_s{staff.Id}_d{d + i}");
                                    model.Add(notWork == 1 - bv);
                                    sumLiterals.Add(notWork);
                                }
                            }
                        }

                        if (sumLiterals.Count > 0)
                        {
                            var sumWin = model.NewIntVar(0, maxConsecutiveHolidayDays + 1, $"consHolSum_s{staff.Id}_d{d}");
                            model.Add(sumWin == LinearExpr.Sum(sumLiterals));

                            var overWin = model.NewIntVar(0, 1, $"consHolOver_s{staff.Id}_d{d}");
                            model.Add(sumWin - overWin <= maxConsecutiveHolidayDays);

                            var penaltyWin = model.NewIntVar(0, weight, $"pConsHol_s{staff.Id}_d{d}");
                            model.Add(penaltyWin == overWin * weight);
                            penalties.Add(penaltyWin);
                        }
                    }
                }

                // 最小連続勤務日数制限（ブロック開始と方向性ペナルティ）
                var minWorkDays = rule?.MinConsecutiveWorkDays ?? 1;

                // The same run-start method as the per-type minimum, applied to worked days. A
                // worked last day of the previous month continues into day 0, so a worked day 0 is
                // not a new start. Each of the next minWorkDays - 1 days that is not worked after
                // a start costs one weight.
                if (minWorkDays > 1)
                {
                    var lastDayOfPrevMonth = startDate.AddDays(-1);
                    var prevDataLast = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == lastDayOfPrevMonth.Date);
                    bool isPrevMonthWork = false;
                    if (prevDataLast != null)
                    {
                        var shType = shiftTypes.FirstOrDefault(s => s.Id == prevDataLast.ShiftTypeId);
                        isPrevMonthWork = (shType != null && shType.IsWorkingShift);
                    }

                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var startWork = model.NewBoolVar($"startWork_s{staff.Id}_d{d}");
                        var curWork = allWorkLiterals[d] as BoolVar;
                        if (d == 0)
                        {
                            int starter = isPrevMonthWork ? 1 : 0;
                            model.Add(startWork >= curWork - starter);
                        }
                        else
                        {
                            var prevWork = allWorkLiterals[d - 1] as BoolVar;
                            model.Add(startWork >= curWork - prevWork);
                        }

                        for (int i = 1; i < minWorkDays; i++)
                        {
                            if (d + i < daysInMonth)
                            {
                                var penaltyVar = model.NewIntVar(0, weight, $"pMinWork_s{staff.Id}_d{d}_i{i}");
                                var futureWork = allWorkLiterals[d + i] as BoolVar;
                                model.Add(penaltyVar >= weight * (startWork - futureWork));
                                penalties.Add(penaltyVar);
                            }
                        }
                    }
                }

                // 最小連続休日日数制限（休日ブロック開始後に勤務が入るとペナルティ）
                var minHolDays = rule?.MinConsecutiveHolidayDays ?? 1;

                // Here a previous-month day with no record, or with an unlisted type, counts as
                // off. An off day 0 then continues that break rather than starting a new one.
                if (minHolDays > 1)
                {
                    var lastDayOfPrevMonth = startDate.AddDays(-1);
                    var prevDataLast = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == lastDayOfPrevMonth.Date);
                    bool isPrevMonthHol = true;
                    if (prevDataLast != null)
                    {
                        var shType = shiftTypes.FirstOrDefault(s => s.Id == prevDataLast.ShiftTypeId);
                        isPrevMonthHol = (shType == null || !shType.IsWorkingShift);
                    }

                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var startHol = model.NewBoolVar($"startHol_s{staff.Id}_d{d}");
                        var curWork = allWorkLiterals[d] as BoolVar;
                        
                        var isHoliday = model.NewBoolVar($"isHoliday_s{staff.Id}_d{d}");
                        model.Add(isHoliday == 1 - curWork);

                        if (d == 0)
                        {
                            int starter = isPrevMonthHol ? 1 : 0;
                            model.Add(startHol >= isHoliday - starter);
                        }
                        else
                        {
                            var prevWork = allWorkLiterals[d - 1] as BoolVar;
                            var prevIsHoliday = model.NewBoolVar($"isHoliday_s{staff.Id}_d{d - 1}");
                            model.Add(prevIsHoliday == 1 - prevWork);
                            model.Add(startHol >= isHoliday - prevIsHoliday);
                        }

                        for (int i = 1; i < minHolDays; i++)
                        {
                            if (d + i < daysInMonth)
                            {
                                var penaltyVar = model.NewIntVar(0, weight, $"pMinHol_s{staff.Id}_d{d}_i{i}");
                                var futureWork = allWorkLiterals[d + i] as BoolVar;
                                // The bound becomes weight when a day-off run starts on day d and
                                // day d + i is worked; otherwise it is at most 0. Example: with a
                                // minimum of 2, a single day off between worked days costs one
                                // weight.
                                model.Add(penaltyVar >= weight * (startHol + futureWork - 1));
                                penalties.Add(penaltyVar);
                            }
                        }
                    }
                }

                if (staff.RestrictWeekendConsecutive && weekendPairs.Any())
                {
                    // Finds the Sunday on or before startDate and the Saturday before it. For a
                    // period starting on a Wednesday, these are 3 and 4 days earlier. If either of
                    // those days has a working type, the previous weekend counts as worked.
                    DateTime prevSun = startDate;
                    while (prevSun.DayOfWeek != DayOfWeek.Sunday) prevSun = prevSun.AddDays(-1);
                    DateTime prevSat = prevSun.AddDays(-1);

                    bool isPrevWeekendWork = false;
                    var satData = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == prevSat.Date);
                    var sunData = previousMonthData.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == prevSun.Date);

                    if (satData != null)
                    {
                        var sType = shiftTypes.FirstOrDefault(s => s.Id == satData.ShiftTypeId);
                        if (sType != null && sType.IsWorkingShift) isPrevWeekendWork = true;
                    }
                    if (sunData != null)
                    {
                        var sType = shiftTypes.FirstOrDefault(s => s.Id == sunData.ShiftTypeId);
                        if (sType != null && sType.IsWorkingShift) isPrevWeekendWork = true;
                    }

                    var weekendWorkIndicators = new List<BoolVar>();
                    for (int i = 0; i < weekendPairs.Count; i++)
                    {
                        var (satIdx, sunIdx) = weekendPairs[i];
                        var satIsWorkVar = allWorkLiterals[satIdx];
                        var sunIsWorkVar = allWorkLiterals[sunIdx];

                        if (satIsWorkVar is BoolVar satBool && sunIsWorkVar is BoolVar sunBool)
                        {
                            // isWeekendWork is the OR of the Saturday and Sunday work bits. The
                            // two lower bounds force it up when either day is worked, and the
                            // upper bound forces it to 0 when neither is.
                            var isWeekendWork = model.NewBoolVar($"weekendWork_s{staff.Id}_w{i}");
                            model.Add(isWeekendWork >= satBool);
                            model.Add(isWeekendWork >= sunBool);
                            model.Add(isWeekendWork <= satBool + sunBool);
                            weekendWorkIndicators.Add(isWeekendWork);
                        }
                    }

                    if (weekendWorkIndicators.Any())
                    {
                        // If the previous weekend was worked, working the first weekend of the
                        // period costs 100000.
                        if (isPrevWeekendWork)
                        {
                            var penalty = model.NewIntVar(0, 100000, $"pPrevWeekend_s{staff.Id}");
                            model.Add(penalty == weekendWorkIndicators[0] * 100000);
                            penalties.Add(penalty);
                        }

                        // Each pair of consecutive weekends that are both worked costs 100000.
                        // Working three weekends in a row therefore costs 200000.
                        for (int i = 0; i < weekendWorkIndicators.Count - 1; i++)
                        {
                            var weekendPairSum = model.NewIntVar(0, 2, $"sumWeekend_s{staff.Id}_w{i}");
                            model.Add(weekendPairSum == weekendWorkIndicators[i] + weekendWorkIndicators[i + 1]);
                            var over = model.NewIntVar(0, 1, $"overWeekend_s{staff.Id}_w{i}");
                            model.Add(weekendPairSum - over <= 1);
                            var penaltyVar = model.NewIntVar(0, 100000, $"pWeekend_s{staff.Id}_w{i}");
                            model.Add(penaltyVar == over * 100000);
                            penalties.Add(penaltyVar);
                        }
                    }
                }
            }

            // ★制約: 配置条件（同日に同じ勤務への同時配置の禁止、またはペア配置の要求）
            foreach (var rule in combinationRules)
            {
                var listA = ResolveCombinationTargets(staffList, rule.TargetTypeA, rule.StaffIdA, rule.RoleA, rule.DepartmentId);
                var listB = ResolveCombinationTargets(staffList, rule.TargetTypeB, rule.StaffIdB, rule.RoleB, rule.DepartmentId);

                if (listA.Any() && listB.Any())
                {
                    // The rule covers either its single shift type or every working type. It is
                    // checked per day and per shift type, so being together on different shifts
                    // neither satisfies nor violates it.
                    var targetShiftTypeIds = rule.ShiftTypeId.HasValue
                        ? new List<int> { rule.ShiftTypeId.Value }
                        : shiftTypes.Where(st => st.IsWorkingShift).Select(st => st.Id).ToList();

                    // Priority 10 or more makes the rule hard. Softer rules use the usual priority
                    // weight.
                    bool isHard = rule.Priority >= 10;
                    int penaltyWeight = rule.Priority >= 10 ? 100000 : GetPenaltyWeight(rule.Priority);

                    bool isTogether = rule.IsRequireTogether;

                    for (int d = 0; d < daysInMonth; d++)
                    {
                        foreach (var shId in targetShiftTypeIds)
                        {
                            if (!isTogether)
                            {
                                // 「同一職務・重複配置不可」条件
                                bool isSingleRoleForceExclusive = string.Equals(rule.TargetTypeA, "Role", StringComparison.OrdinalIgnoreCase) &&
                                                                  string.Equals(rule.TargetTypeB, "Role", StringComparison.OrdinalIgnoreCase) &&
                                                                  string.Equals(rule.RoleA?.Trim(), rule.RoleB?.Trim(), StringComparison.Ordinal);

                                // When both sides name the same role, at most one staff member
                                // with that role may hold the shift each day. In the soft form,
                                // each extra person costs one weight: three on the shift gives a
                                // violation of 2. The continue skips the pairwise check for this
                                // rule.
                                if (isSingleRoleForceExclusive)
                                {
                                    if (listA.Count > 1)
                                    {
                                        var boolVars = listA.Select(s => work[(s.Id, d, shId)]).ToList();
                                        if (isHard)
                                        {
                                            model.Add(LinearExpr.Sum(boolVars) <= 1);
                                        }
                                        else
                                        {
                                            var violation = model.NewIntVar(0, listA.Count, $"comboRoleOver_d{d}_r{rule.Id}_sh{shId}");
                                            model.Add(LinearExpr.Sum(boolVars) - violation <= 1);
                                            var penaltyVar = model.NewIntVar(0, penaltyWeight * listA.Count, $"pComboRole_d{d}_r{rule.Id}_sh{shId}");
                                            model.Add(penaltyVar == violation * penaltyWeight);
                                            penalties.Add(penaltyVar);
                                        }
                                    }
                                    continue; // 同一職務の排他は上記で処理済み
                                }

                                // その他 NG: listA と listB のペアを重複排除して NG チェック
                                var distinctNgPairKeys = new HashSet<(int minId, int maxId)>();

                                // Staff present on both sides are not paired with themselves. The
                                // set holds unordered id pairs for the current day and shift, so
                                // overlapping lists add only one constraint per pair.
                                foreach (var sA in listA)
                                {
                                    foreach (var sB in listB)
                                    {
                                        if (sA.Id == sB.Id) continue; // 同一職員同士の組み合わせはスキップ

                                        var key = sA.Id < sB.Id ? (sA.Id, sB.Id) : (sB.Id, sA.Id);
                                        if (!distinctNgPairKeys.Add(key)) continue; // 既に処理済みのペアはスキップ

                                        if (isHard)
                                        {
                                            model.Add(work[(sA.Id, d, shId)] + work[(sB.Id, d, shId)] <= 1);
                                        }
                                        else
                                        {
                                            var violation = model.NewIntVar(0, 1, $"comboOver_d{d}_r{rule.Id}_sh{shId}_{sA.Id}_{sB.Id}");
                                            model.Add(work[(sA.Id, d, shId)] + work[(sB.Id, d, shId)] - violation <= 1);
                                            var penaltyVar = model.NewIntVar(0, penaltyWeight, $"pCombo_d{d}_r{rule.Id}_sh{shId}_{sA.Id}_{sB.Id}");
                                            model.Add(penaltyVar == violation * penaltyWeight);
                                            penalties.Add(penaltyVar);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // 「ペア組み合わせ配置」条件
                                foreach (var sA in listA)
                                {
                                    // Each A on the shift needs at least one B other than
                                    // themselves on the same shift that day. In the hard form, an
                                    // A with no possible partner is barred from the shift
                                    // entirely.
                                    var listBCandidates = listB.Where(sB => sB.Id != sA.Id)
                                                               .Select(sB => work[(sB.Id, d, shId)])
                                                               .ToList();

                                    if (isHard)
                                    {
                                        if (listBCandidates.Count == 0)
                                        {
                                            model.Add(work[(sA.Id, d, shId)] == 0);
                                        }
                                        else
                                        {
                                            model.Add(work[(sA.Id, d, shId)] <= LinearExpr.Sum(listBCandidates));
                                        }
                                    }
                                    else
                                    {
                                        // ソフト制約：Aがシフトしているのに、Bが一人もペアになっていなければペナルティ
                                        var comboShortfall = model.NewIntVar(0, 1, $"comboReqShort_d{d}_r{rule.Id}_sh{shId}_{sA.Id}");
                                        // With no possible partner, every shift that A works costs
                                        // one weight.
                                        if (listBCandidates.Count == 0)
                                        {
                                            model.Add(work[(sA.Id, d, shId)] - comboShortfall <= 0);
                                        }
                                        else
                                        {
                                            // comboShortfall absorbs at most one unit, so an unpaired
                                            // shift costs exactly one weight.
                                            model.Add(work[(sA.Id, d, shId)] - comboShortfall <= LinearExpr.Sum(listBCandidates));
                                        }

                                        var penaltyVar = model.NewIntVar(0, penaltyWeight, $"pComboReq_d{d}_r{rule.Id}_sh{shId}_{sA.Id}");
                                        model.Add(penaltyVar == comboShortfall * penaltyWeight);
                                        penalties.Add(penaltyVar);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 職務ごとの曜日・祝日別の勤務禁止制約
            foreach (var c in staffConstraints)
            {
                // Staff are chosen by role only, across all departments. A blank or all-staff role
                // therefore covers everyone.
                var targetStaff = staffList.Where(s => HasRole(s.Roles, c.TargetRole)).ToList();
                if (targetStaff.Any())
                {
                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var date = startDate.AddDays(d);
                        var dayOfWeek = date.DayOfWeek;
                        var dayName = holidays.Any(h => h.Date.Date == date.Date) ? "Holiday" : dayOfWeek.ToString().Substring(0, 3);
                        // Day selection uses the same day keys and "Before" tokens as the demand
                        // section.
                        var applyDaysList = string.IsNullOrWhiteSpace(c.ApplyDays) ? new List<string>() : c.ApplyDays.Split(',').Select(s => s.Trim()).ToList();

                        bool isPreviousDayTarget = false;
                        if (d < daysInMonth - 1)
                        {
                            var nextDate = date.AddDays(1);
                            bool isNextDayHoliday = holidays.Any(h => h.Date.Date == nextDate.Date);
                            string nextDayOfWeek = nextDate.DayOfWeek.ToString().Substring(0, 3);
                            if (applyDaysList.Contains("Before" + nextDayOfWeek)) isPreviousDayTarget = true;
                            if (isNextDayHoliday && applyDaysList.Contains("BeforeHoliday")) isPreviousDayTarget = true;
                        }

                        if (applyDaysList.Contains(dayName) || isPreviousDayTarget)
                        {
                            // Only entries with IsAllowed false have an effect, and they
                            // hard-forbid the shift type for the matched staff on matching days.
                            // Entries with IsAllowed true add nothing.
                            if (!c.IsAllowed)
                            {
                                foreach (var staff in targetStaff)
                                {
                                    // 該当日の指定勤務を禁止
                                    model.Add(work[(staff.Id, d, c.ShiftTypeId)] == 0);
                                }
                            }
                        }
                    }
                }
            }

            // スキルミクス制約
            foreach (var rule in skillMixRules)
            {
                // Counts department staff with the role on the rule's shift type, or on any
                // working type when none is set. Each day below MinRequiredCount costs one weight
                // per missing person, without the tenfold factor used for demands. The shortfall
                // variable can cover at most 100 people.
                var targetStaffIds = staffList.Where(s => s.DepartmentId == rule.DepartmentId && HasRole(s.Roles, rule.TargetRoleOrSkill))
                                              .Select(s => s.Id).ToList();

                if (targetStaffIds.Any())
                {
                    for (int d = 0; d < daysInMonth; d++)
                    {
                        var workSum = new List<BoolVar>();
                        foreach (var staffId in targetStaffIds)
                        {
                            if (rule.ShiftTypeId.HasValue)
                            {
                                workSum.Add(work[(staffId, d, rule.ShiftTypeId.Value)]);
                            }
                            else
                            {
                                foreach (var sType in shiftTypes.Where(st => st.IsWorkingShift))
                                {
                                    workSum.Add(work[(staffId, d, sType.Id)]);
                                }
                            }
                        }

                        // 不足ハード制約ではなく、不足ペナルティ
                        var shortfallVar = model.NewIntVar(0, 100, $"shortfall_mix_r{rule.Id}_d{d}");
                        model.Add(LinearExpr.Sum(workSum) + shortfallVar >= rule.MinRequiredCount);

                        int penaltyWeight = GetPenaltyWeight(rule.Priority);
                        var penScore = model.NewIntVar(0, 10000000, $"pMix_r{rule.Id}_d{d}");
                        model.Add(penScore == shortfallVar * penaltyWeight);
                        penalties.Add(penScore);
                    }
                }
            }

            // 勤務回数平均化のペナルティ制約
            foreach (var rule in fairnessRules)
            {
                // For a shift-count rule, staff whose personal list excludes the counted type are
                // left out. Staff with no personal list stay in.
                var targetStaffList = staffList.Where(s => s.DepartmentId == rule.DepartmentId && HasRole(s.Roles, rule.TargetRole)).ToList();
                if (rule.RuleType == "ShiftTypeCount" && rule.ShiftTypeId.HasValue)
                {
                    int fairShiftId = rule.ShiftTypeId.Value;
                    targetStaffList = targetStaffList.Where(s => string.IsNullOrWhiteSpace(s.AllowedShiftTypeIds) || s.AllowedShiftTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(x => int.TryParse(x.Trim(), out int id) && id == fairShiftId)).ToList();
                }

                // A spread needs at least two staff, so smaller groups are skipped.
                if (targetStaffList.Count > 1)
                {
                    var sumVars = new List<IntVar>();
                    foreach (var staff in targetStaffList)
                    {
                        var sumVar = model.NewIntVar(0, daysInMonth, $"fairCount_s{staff.Id}_r{rule.Id}");
                        // ShiftTypeCount counts days on the given type. WeekendHoliday counts days
                        // off that fall on a Saturday, a Sunday or a listed holiday. Any other
                        // rule type gives every staff member 0, so it never adds a penalty.
                        if (rule.RuleType == "ShiftTypeCount" && rule.ShiftTypeId.HasValue)
                        {
                            var colLiterals = new List<BoolVar>();
                            for (int d = 0; d < daysInMonth; d++)
                            {
                                colLiterals.Add(work[(staff.Id, d, rule.ShiftTypeId.Value)]);
                            }
                            model.Add(sumVar == LinearExpr.Sum(colLiterals));
                        }
                        else if (rule.RuleType == "WeekendHoliday")
                        {
                            var restVars = new List<BoolVar>();
                            for (int d = 0; d < daysInMonth; d++)
                            {
                                var date = startDate.AddDays(d);
                                if (holidays.Any(h => h.Date.Date == date.Date) || date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                                {
                                    foreach (var st in shiftTypes.Where(st => !st.IsWorkingShift))
                                    {
                                        restVars.Add(work[(staff.Id, d, st.Id)]);
                                    }
                                }
                            }
                            if (restVars.Count > 0)
                                model.Add(sumVar == LinearExpr.Sum(restVars));
                            else
                                model.Add(sumVar == 0);
                        }
                        else
                        {
                            model.Add(sumVar == 0);
                        }
                        sumVars.Add(sumVar);
                    }

                    // The spread is the maximum count minus the minimum count. A spread of 1 is
                    // tolerated, and each step beyond it costs one weight: counts 4, 6 and 5 give
                    // a spread of 2, an excess of 1 and one weight.
                    var maxVar = model.NewIntVar(0, daysInMonth, $"fairMax_r{rule.Id}");
                    var minVar = model.NewIntVar(0, daysInMonth, $"fairMin_r{rule.Id}");
                    model.AddMaxEquality(maxVar, sumVars);
                    model.AddMinEquality(minVar, sumVars);

                    var diffVar = model.NewIntVar(0, daysInMonth, $"fairDiff_r{rule.Id}");
                    model.Add(diffVar == maxVar - minVar);

                    var diffMinusOneVar = model.NewIntVar(-1, daysInMonth - 1, $"fairDiffMinusOne_r{rule.Id}");
                    model.Add(diffMinusOneVar == diffVar - 1);

                    var overVar = model.NewIntVar(0, daysInMonth, $"fairOver_r{rule.Id}");
                    model.AddMaxEquality(overVar, new[] { model.NewConstant(0), diffMinusOneVar });

                    var penaltyVar = model.NewIntVar(0, 100000 * daysInMonth, $"pFair_r{rule.Id}");
                    model.Add(penaltyVar == overVar * GetPenaltyWeight(rule.Priority));
                    penalties.Add(penaltyVar);
                }
            }

            // 勤務パターンの連続回数制限
            ApplyShiftSequenceConstraintRules(model, sequenceRules, staffList, shiftTypes, work, daysInMonth, previousMonthData, startDate, penalties);

            // 勤務翌日制限
            ApplyShiftNextDayRules(model, nextDayRules, staffList, shiftTypes, work, daysInMonth, previousMonthData, startDate, penalties);

            // 全体ソルバーへのヒント（初期解）の登録
            foreach (var kvp in hintValues)
            {
                // Only hint keys that match a variable are passed. A hint is a starting point for
                // the search and does not bind the result.
                if (work.ContainsKey(kvp.Key))
                {
                    model.AddHint(work[kvp.Key], kvp.Value);
                }
            }

            // 探索多様化ランダムシードの生成
            var random = new Random((int)(DateTime.Now.Ticks ^ Guid.NewGuid().GetHashCode()) + mutationCount);

            // ペナルティ合計を目的関数で最小化
            if (penalties.Count > 0)
                model.Minimize(LinearExpr.Sum(penalties));

            // Validate returns an empty string for a well-formed model. Any message is thrown so
            // that a malformed model never reaches Solve.
            var validationResult = model.Validate();
            if (!string.IsNullOrEmpty(validationResult))
            {
                throw new InvalidOperationException("ソルバーモデルの構築が不正です: " + validationResult);
            }

            var solver = new CpSolver();
            // The seed mixes the clock, a new Guid and mutationCount. Two runs on the same input
            // may therefore return different rosters with the same or different penalties.
            int runSeed = Math.Abs(random.Next(1, 1000000));
            int workers = Math.Max(1, Environment.ProcessorCount);
            // Parameters: a time limit, one search worker per processor, the seed with randomized
            // search, linearization level 2, and presolve on.
            solver.StringParameters = $"max_time_in_seconds:{maxTimeInSeconds} " +
                                      $"num_search_workers:{workers} " +
                                      $"random_seed:{runSeed} " +
                                      $"randomize_search:true " +
                                      $"linearization_level:2 " +
                                      $"cp_model_presolve:true";

            using (var cancelCts = new CancellationTokenSource())
            {
                // Polls the cancel delegate every 150 ms while Solve runs and calls StopSearch on
                // the first request. Solve then returns with the best solution found so far, or
                // none.
                var cancellationTask = Task.Run(async () =>
                {
                    while (!cancelCts.Token.IsCancellationRequested)
                    {
                        if (cancelRequested())
                        {
                            solver.StopSearch();
                            break;
                        }
                        try
                        {
                            // Cancelling the token during the delay throws TaskCanceledException,
                            // which ends the task once solving has finished.
                            await Task.Delay(150, cancelCts.Token).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                    }
                });

                CpSolverStatus status;
                try
                {
                    // The progress callback is attached only when a progress delegate was given.
                    status = solver.Solve(model, onProgress == null ? null : new ProgressCallback(onProgress));
                }
                finally
                {
                    // Polling always stops after Solve, even if Solve throws. The wait is capped
                    // at 300 ms and any exception from it is discarded.
                    cancelCts.Cancel();
                    try { cancellationTask.Wait(300); } catch { }
                }

                long bestScore = 0;
                var results = new List<ShiftResult>();
                if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
                {
                    // Results are read by scanning every work bit. Since each staff-day has
                    // exactly one type set, the list holds exactly one entry per staff member per
                    // day.
                    bestScore = solver.ObjectiveValue > 0 ? (long)solver.ObjectiveValue : 0;
                    foreach (var staff in staffList)
                    {
                        for (int d = 0; d < daysInMonth; d++)
                        {
                            foreach (var sType in shiftTypes)
                            {
                                if (solver.Value(work[(staff.Id, d, sType.Id)]) == 1)
                                {
                                    results.Add(new ShiftResult
                                    {
                                        StaffId = staff.Id,
                                        Date = startDate.AddDays(d),
                                        ShiftTypeId = sType.Id
                                    });
                                }
                            }
                        }
                    }
                }
                else if (status == CpSolverStatus.Infeasible)
                {
                    // Infeasible, timed-out, unknown and invalid outcomes all return long.MaxValue
                    // with an empty list.
                    bestScore = long.MaxValue;
                }
                else
                {
                    bestScore = long.MaxValue; // Unknown / Timeout
                }

                return (status, bestScore, work, solver, results);
            }
        }

        /// <summary>
        /// Reports each better solution CP-SAT finds: its penalty and the branches searched so far.
        /// </summary>
        private class ProgressCallback : CpSolverSolutionCallback
        {
            private readonly Action<SolverProgressInfo> _onProgress;

            public ProgressCallback(Action<SolverProgressInfo> onProgress) => _onProgress = onProgress;

            public override void OnSolutionCallback()
            {
                // Called during Solve, before it returns, for each solution CP-SAT reports. The
                // objective is truncated to long.
                _onProgress(new SolverProgressInfo { PenaltyScore = (long)ObjectiveValue(), Branches = NumBranches() });
            }
        }

        private static void ApplyShiftSequenceConstraintRules(
            CpModel model,
            List<ShiftSequenceConstraintRule> sequenceRules,
            List<Staff> staffList,
            List<ShiftType> shiftTypes,
            Dictionary<(int staffId, int dayIndex, int shiftTypeId), BoolVar> work,
            int daysInMonth,
            List<PreviousMonthData> previousMonthData,
            DateTime startDate,
            List<IntVar> penalties)
        {
            // Null or empty rule lists add nothing.
            if (sequenceRules == null || !sequenceRules.Any()) return;

            foreach (var rule in sequenceRules)
            {
                // Staff are narrowed to the rule's department, and, when a role other than blank
                // or the all-staff marker is set, to exact trimmed matches of that single role.
                var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();

                // 絞り込み条件（ロールが設定されている場合）
                if (!string.IsNullOrWhiteSpace(rule.TargetRole) && rule.TargetRole != "全員")
                {
                    targetStaffs = targetStaffs.Where(s => !string.IsNullOrEmpty(s.Roles) && s.Roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Contains(rule.TargetRole.Trim())).ToList();
                }

                if (!targetStaffs.Any()) continue;

                // 1. 回避（Avoid）制約
                if (rule.AvoidConsecutiveCount.HasValue && rule.AvoidConsecutiveCount.Value > 0)
                {
                    int count = rule.AvoidConsecutiveCount.Value;
                    // The avoid limit is always soft, even at priority 10. The NG limit becomes
                    // hard at priority 10 or more.
                    ApplySequenceLimitInternal(model, targetStaffs, rule.ShiftTypeId1, rule.ShiftTypeId2, count, rule.AvoidPriority, false, work, daysInMonth, previousMonthData, startDate, penalties, rule.Id, "avoid");
                }

                // 2. NG制約
                if (rule.NgConsecutiveCount.HasValue && rule.NgConsecutiveCount.Value > 0)
                {
                    int count = rule.NgConsecutiveCount.Value;
                    bool isHard = rule.NgPriority >= 10;
                    ApplySequenceLimitInternal(model, targetStaffs, rule.ShiftTypeId1, rule.ShiftTypeId2, count, rule.NgPriority, isHard, work, daysInMonth, previousMonthData, startDate, penalties, rule.Id, "ng");
                }
            }
        }

        /// <summary>
        /// Limits runs of one shift type, or of A-then-B day pairs, to fewer than targetCount. In
        /// the hard form a full window is forbidden; in the soft form each full window costs one
        /// weight. Windows lie entirely within the period.
        /// </summary>
        private static void ApplySequenceLimitInternal(
            CpModel model,
            List<Staff> targetStaffs,
            int shiftId1,
            int? shiftId2,
            int targetCount,
            int priority,
            bool isHard,
            Dictionary<(int staffId, int dayIndex, int shiftTypeId), BoolVar> work,
            int daysInMonth,
            List<PreviousMonthData> previousMonthData,
            DateTime startDate,
            List<IntVar> penalties,
            int ruleId,
            string tag)
        {
            foreach (var staff in targetStaffs)
            {
                if (!shiftId2.HasValue)
                {
                    // 同一種別の連続回数
                    for (int d = 0; d <= daysInMonth - targetCount; d++)
                    {
                        var literals = new List<BoolVar>();
                        for (int i = 0; i < targetCount; i++)
                        {
                            if (work.TryGetValue((staff.Id, d + i, shiftId1), out var bv))
                            {
                                literals.Add(bv);
                            }
                        }

                        // If the shift type has no variable, the window is short and is skipped,
                        // so an unknown id adds nothing.
                        if (literals.Count == targetCount)
                        {
                            if (isHard)
                            {
                                model.Add(LinearExpr.Sum(literals) < targetCount);
                            }
                            else
                            {
                                // active is reified both ways: it is 1 exactly when the window is
                                // full, and only then is the weight charged.
                                var active = model.NewBoolVar($"seqAvoid_s{staff.Id}_r{ruleId}_d{d}_{tag}");
                                model.Add(LinearExpr.Sum(literals) == targetCount).OnlyEnforceIf(active);
                                model.Add(LinearExpr.Sum(literals) < targetCount).OnlyEnforceIf(active.Not());

                                var penVar = model.NewIntVar(0, 100000, $"seqPen_s{staff.Id}_r{ruleId}_d{d}_{tag}");
                                long penWeight = GetPenaltyWeight(priority);
                                model.Add(penVar == active * penWeight);
                                penalties.Add(penVar);
                            }
                        }
                    }
                }
                else
                {
                    // 2種別のペア（当日→翌日）の連続回数
                    int type2 = shiftId2.Value;
                    // pairIndicator[d] is 1 exactly when type 1 is on day d and type 2 on day d +
                    // 1. Windows take targetCount pair starts spaced two days apart: with a count
                    // of 2, A B A B over four days fills the window.
                    int step = 2;
                    var pairIndicator = new Dictionary<int, BoolVar>();

                    for (int d = 0; d < daysInMonth - 1; d++)
                    {
                        if (work.TryGetValue((staff.Id, d, shiftId1), out var bv1) &&
                            work.TryGetValue((staff.Id, d + 1, type2), out var bv2))
                        {
                            var match = model.NewBoolVar($"pairMatch_s{staff.Id}_r{ruleId}_d{d}");
                            model.Add(bv1 + bv2 == 2).OnlyEnforceIf(match);
                            model.Add(bv1 + bv2 < 2).OnlyEnforceIf(match.Not());
                            pairIndicator[d] = match;
                        }
                    }

                    // Pair keys end at daysInMonth - 2. The last window may reach index
                    // daysInMonth - 1, which has no pair key, so it comes up short and is skipped.
                    for (int d = 0; d <= daysInMonth - 1 - (targetCount - 1) * step; d++)
                    {
                        var literals = new List<BoolVar>();
                        for (int k = 0; k < targetCount; k++)
                        {
                            int idx = d + k * step;
                            if (pairIndicator.TryGetValue(idx, out var match))
                            {
                                literals.Add(match);
                            }
                        }

                        if (literals.Count == targetCount)
                        {
                            if (isHard)
                            {
                                model.Add(LinearExpr.Sum(literals) < targetCount);
                            }
                            else
                            {
                                var active = model.NewBoolVar($"pairSeqAvoid_s{staff.Id}_r{ruleId}_d{d}_{tag}");
                                model.Add(LinearExpr.Sum(literals) == targetCount).OnlyEnforceIf(active);
                                model.Add(LinearExpr.Sum(literals) < targetCount).OnlyEnforceIf(active.Not());

                                var penVar = model.NewIntVar(0, 100000, $"pairSeqPen_s{staff.Id}_r{ruleId}_d{d}_{tag}");
                                long penWeight = GetPenaltyWeight(priority);
                                model.Add(penVar == active * penWeight);
                                penalties.Add(penVar);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies "after shift X, the next day must or must not be one of these types" rules to
        /// department staff, optionally filtered to one role. Priority 10 or more makes the rule
        /// hard. A soft rule costs its weight for each violating day, including a continuation from
        /// the previous month's last day into day 0.
        /// </summary>
        private static void ApplyShiftNextDayRules(
            CpModel model,
            List<ShiftNextDayRule> nextDayRules,
            List<Staff> staffList,
            List<ShiftType> shiftTypes,
            Dictionary<(int staffId, int dayIndex, int shiftTypeId), BoolVar> work,
            int daysInMonth,
            List<PreviousMonthData> previousMonthData,
            DateTime startDate,
            List<IntVar> penalties)
        {
            if (nextDayRules == null || !nextDayRules.Any()) return;

            foreach (var rule in nextDayRules)
            {
                var targetStaffs = staffList.Where(s => s.DepartmentId == rule.DepartmentId).ToList();

                if (!string.IsNullOrWhiteSpace(rule.TargetRole) && rule.TargetRole != "全員")
                {
                    targetStaffs = targetStaffs.Where(s => !string.IsNullOrEmpty(s.Roles) && s.Roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Contains(rule.TargetRole.Trim())).ToList();
                }

                if (!targetStaffs.Any()) continue;

                var targetNextIds = rule.GetTargetNextShiftTypeIds();
                if (!targetNextIds.Any()) continue;

                bool isHard = rule.Priority >= 10;
                long penWeight = GetPenaltyWeight(rule.Priority);

                foreach (var staff in targetStaffs)
                {
                    // 対象期間の日次チェック（dは最後の日の前まで）
                    for (int d = 0; d < daysInMonth - 1; d++)
                    {
                        // Because each day holds one type, followingSum counts how many target
                        // types are chosen on the next day. With distinct ids, that count is 0 or
                        // 1.
                        if (work.TryGetValue((staff.Id, d, rule.PrecedingShiftTypeId), out var precedingVar))
                        {
                            var followingVars = targetNextIds
                                .Where(id => work.ContainsKey((staff.Id, d + 1, id)))
                                .Select(id => work[(staff.Id, d + 1, id)])
                                .ToList();

                            if (followingVars.Any())
                            {
                                var followingSum = LinearExpr.Sum(followingVars);

                                if (rule.IsForbidden)
                                {
                                    // 禁止ルール
                                    if (isHard)
                                    {
                                        // In the forbidden form, X followed by a target type is
                                        // ruled out. In the soft form, active is 1 exactly when
                                        // both occur.
                                        model.Add(precedingVar + followingSum <= 1);
                                    }
                                    else
                                    {
                                        var active = model.NewBoolVar($"nextDayNgViolated_s{staff.Id}_r{rule.Id}_d{d}");
                                        model.Add(precedingVar + followingSum == 2).OnlyEnforceIf(active);
                                        model.Add(precedingVar + followingSum <= 1).OnlyEnforceIf(active.Not());
                                        var penVar = model.NewIntVar(0, 100000, $"nextDayNgPen_s{staff.Id}_r{rule.Id}_d{d}");
                                        model.Add(penVar == active * penWeight);
                                        penalties.Add(penVar);
                                    }
                                }
                                else
                                {
                                    // 強制ルール
                                    if (isHard)
                                    {
                                        // In the required form, X on day d implies a target type
                                        // on day d + 1. In the soft form, active is 1 exactly when
                                        // X occurs and no target type follows.
                                        model.Add(precedingVar <= followingSum);
                                    }
                                    else
                                    {
                                        var active = model.NewBoolVar($"nextDayViolated_s{staff.Id}_r{rule.Id}_d{d}");
                                        model.Add(precedingVar - followingSum == 1).OnlyEnforceIf(active);
                                        model.Add(precedingVar - followingSum <= 0).OnlyEnforceIf(active.Not());
                                        var penVar = model.NewIntVar(0, 100000, $"nextDayPen_s{staff.Id}_r{rule.Id}_d{d}");
                                        model.Add(penVar == active * penWeight);
                                        penalties.Add(penVar);
                                    }
                                }
                            }
                        }
                    }

                    // 前月最終日から当月初日への継続を評価
                    var lastDayOfPrevMonth = startDate.AddDays(-1);
                    // When the previous month ended on X, day 0 is constrained directly, since
                    // there is no preceding variable to use.
                    var prevData = previousMonthData?.FirstOrDefault(p => p.StaffId == staff.Id && p.Date.Date == lastDayOfPrevMonth.Date);
                    if (prevData != null && prevData.ShiftTypeId == rule.PrecedingShiftTypeId)
                    {
                        var followingVars = targetNextIds
                            .Where(id => work.ContainsKey((staff.Id, 0, id)))
                            .Select(id => work[(staff.Id, 0, id)])
                            .ToList();

                        if (followingVars.Any())
                        {
                            var followingSum = LinearExpr.Sum(followingVars);

                            if (rule.IsForbidden)
                            {
                                if (isHard)
                                {
                                    model.Add(followingSum == 0);
                                }
                                else
                                {
                                    var penVar = model.NewIntVar(0, 100000, $"nextDayNgPen_s{staff.Id}_r{rule.Id}_dPrev");
                                    model.Add(penVar == followingSum * penWeight);
                                    penalties.Add(penVar);
                                }
                            }
                            else
                            {
                                if (isHard)
                                {
                                    model.Add(followingSum >= 1);
                                }
                                else
                                {
                                    var active = model.NewBoolVar($"nextDayViolated_s{staff.Id}_r{rule.Id}_dPrev");
                                    model.Add(followingSum == 0).OnlyEnforceIf(active);
                                    model.Add(followingSum >= 1).OnlyEnforceIf(active.Not());
                                    var penVar = model.NewIntVar(0, 100000, $"nextDayPen_s{staff.Id}_r{rule.Id}_dPrev");
                                    model.Add(penVar == active * penWeight);
                                    penalties.Add(penVar);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
