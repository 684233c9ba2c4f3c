/*
 * ShiftSolverServiceTests runs Generate over seven days from Start with the three TestData staff,
 * a day shift and a day off. The demand is exactly two day shifts per day, and the time limit is 5
 * seconds. The tests check that the result is complete and keeps the required request, that
 * progress is reported, that an empty staff list throws, and that requests that can't all be met
 * give no result. RuleHelperTests calls the solver's static helpers and the next-day rule's parser
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FineShift.Application.Services;
using FineShift.Core.Entities;
using Xunit;

namespace FineShift.Tests
{
    public class ShiftSolverServiceTests
    {
        /// <summary>
        /// The progress callback is optional; only the first test passes one.
        /// </summary>
        private static (List<ShiftResult> Results, long PenaltyScore) Generate(
            List<Staff> staff, List<PreDefinedShift> preDefined, Action<SolverProgressInfo> onProgress = null)
        {
            // With MinCount and MaxCount both 2, every day must have exactly two day shifts.
            return new ShiftSolverService().Generate(
                TestData.Start, 7, staff, new List<ShiftType> { TestData.Day, TestData.Off },
                new List<ShiftDemand> { TestData.DailyDemand(2, 2) },
                new List<PreviousMonthData>(), preDefined, new List<Holiday>(),
                new List<CombinationRule>(), new List<StaffShiftConstraint>(), new List<SkillMixRule>(),
                new List<DepartmentMonthlyHoliday>(), new List<StaffShiftLimitRule>(), new List<AllStaffHolidayRule>(),
                new List<ConsecutiveLimitRule>(), new List<FairnessRule>(),
                maxTimeInSeconds: 5, onProgress: onProgress);
        }

        [Fact]
        public void GenerateMeetsTheDemandAndKeepsTheRequiredRequest()
        {
            var request = new PreDefinedShift { StaffId = 1, Date = TestData.Start.AddDays(3), ShiftTypeId = 2, IsRequired = true };
            var progress = new List<SolverProgressInfo>();

            // The callback takes a lock on the list, so reports arriving from more than one thread
            // can't corrupt it.
            var (results, penalty) = Generate(TestData.Staff(), new List<PreDefinedShift> { request }, p => { lock (progress) progress.Add(p); });

            // 3 staff × 7 days gives 21 results, and the next assert checks that each staff-day
            // appears only once.
            Assert.Equal(3 * 7, results.Count);
            Assert.NotEqual(long.MaxValue, penalty);
            Assert.All(results.GroupBy(r => (r.StaffId, r.Date)), g => Assert.Single(g));
            for (int d = 0; d < 7; d++)
                Assert.Equal(2, results.Count(r => r.Date == TestData.Start.AddDays(d) && r.ShiftTypeId == 1));
            // Staff 1 has the day off (type 2) on Start + 3, as the required request demands.
            Assert.Equal(2, results.Single(r => r.StaffId == 1 && r.Date == request.Date).ShiftTypeId);
            Assert.NotEmpty(progress);
            // The returned penalty equals the lowest penalty that was reported as progress.
            Assert.Equal(penalty, progress.Min(p => p.PenaltyScore));
        }

        [Fact]
        public void GenerateWithNoStaffThrowsItsMessage()
        {
            // With no staff, Generate throws InvalidOperationException, and its message mentions
            // staff (職員).
            var ex = Assert.Throws<InvalidOperationException>(() => Generate(new List<Staff>(), new List<PreDefinedShift>()));
            Assert.Contains("職員", ex.Message);
        }

        [Fact]
        public void ConflictingRequiredRequestsGiveNoResults()
        {
            var day = TestData.Start.AddDays(1);
            // The same staff member on the same day is required to take two different shifts,
            // which can't both be met.
            var (results, penalty) = Generate(TestData.Staff(), new List<PreDefinedShift>
            {
                new PreDefinedShift { StaffId = 1, Date = day, ShiftTypeId = 1, IsRequired = true },
                new PreDefinedShift { StaffId = 1, Date = day, ShiftTypeId = 2, IsRequired = true },
            });

            Assert.Empty(results);
            // long.MaxValue is the penalty returned when there is no solution.
            Assert.Equal(long.MaxValue, penalty);
        }
    }

    public class RuleHelperTests
    {
        /// <summary>
        /// In these rows an empty target or either form of "everyone" matches anyone. Staff roles
        /// are split on commas and trimmed, and a match on any role is enough. Matching is
        /// case-sensitive, and a staff member with no roles never matches a named role.
        /// </summary>
        [Theory]
        [InlineData("", "", true)]
        [InlineData("", "全員", true)]
        [InlineData("", "（全員）", true)]
        [InlineData("", "リーダー", false)]
        [InlineData(" リーダー , 夜勤可", "夜勤可", true)]
        [InlineData("リーダー", "ベテラン,リーダー", true)]
        [InlineData("リーダー", "ベテラン", false)]
        [InlineData("Leader", "leader", false)]
        public void HasRoleMatchesAnyTrimmedRoleOrEveryone(string staffRoles, string targetRoles, bool expected)
        {
            Assert.Equal(expected, ShiftSolverService.HasRole(staffRoles, targetRoles));
        }

        [Fact]
        public void ResolveCombinationTargetsByRoleOrStaff()
        {
            var staff = TestData.Staff();
            staff.Add(new Staff { Id = 4, Name = "D", DepartmentId = 2, Roles = "リーダー" });

            // Rows 1 and 2 show that "role" and "Role" both work. The last argument 1 keeps only
            // staff 1 of department 1, while 0 also returns staff 4 of department 2. A blank role
            // matches no one.
            Assert.Equal(new[] { 1 }, ShiftSolverService.ResolveCombinationTargets(staff, "role", 0, "リーダー", 1).Select(s => s.Id));
            Assert.Equal(new[] { 1, 4 }, ShiftSolverService.ResolveCombinationTargets(staff, "Role", 0, "リーダー", 0).Select(s => s.Id));
            Assert.Empty(ShiftSolverService.ResolveCombinationTargets(staff, "Role", 0, " ", 0));
            // In "Staff" mode the role is ignored and only the given Id counts; Id 99 matches no
            // one.
            Assert.Equal(new[] { 3 }, ShiftSolverService.ResolveCombinationTargets(staff, "Staff", 3, "リーダー", 1).Select(s => s.Id));
            Assert.Empty(ShiftSolverService.ResolveCombinationTargets(staff, "Staff", 99, "", 1));
        }

        [Fact]
        public void NextDayTargetsPreferTheListAndFallBackToTheSingleId()
        {
            // The text "3, x,3,0,5" becomes 3 and 5: entries are trimmed, "x" and 0 are dropped,
            // and the repeated 3 is kept once. The list also wins over the single Id 7.
            Assert.Equal(new List<int> { 3, 5 }, new ShiftNextDayRule { RequiredNextShiftTypeIds = "3, x,3,0,5", RequiredNextShiftTypeId = 7 }.GetTargetNextShiftTypeIds());
            // A blank list falls back to the single Id, and a rule with neither gives an empty
            // list.
            Assert.Equal(new List<int> { 7 }, new ShiftNextDayRule { RequiredNextShiftTypeIds = " ", RequiredNextShiftTypeId = 7 }.GetTargetNextShiftTypeIds());
            Assert.Empty(new ShiftNextDayRule().GetTargetNextShiftTypeIds());
        }
    }
}
