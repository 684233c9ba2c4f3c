/*
 * Covers two checkers on the small department in TestData. ShiftPreCheckServiceTests runs the
 * pre-check over seven days from a Monday: a required request that a staff constraint forbids is a
 * critical error, and a demand is measured against the staff who are free to work it.
 * ShiftRuleCheckerServiceTests builds a finished roster in which everyone works day 1 and only the
 * listed staff work day 0. It then checks the alerts, the shortfall dates, the compliance rate and
 * the penalty.
 */
using System.Collections.Generic;
using System.Linq;
using FineShift.Application.Services;
using FineShift.Core.Entities;
using Xunit;

namespace FineShift.Tests
{
    public class ShiftPreCheckServiceTests
    {
        /// <summary>
        /// Only the demands, the requests and the constraints vary between tests; the holidays, the
        /// previous-month data and the next-day rules are always empty.
        /// </summary>
        private static PreCheckResult Check(List<ShiftDemand> demands, List<PreDefinedShift> preDefines, List<StaffShiftConstraint> constraints)
        {
            return new ShiftPreCheckService().Check(TestData.Start, 7, TestData.Staff(),
                new List<ShiftType> { TestData.Day, TestData.Off }, demands, new List<PreviousMonthData>(),
                preDefines, new List<Holiday>(), new List<ShiftNextDayRule>(), constraints);
        }

        [Fact]
        public void RequiredRequestForbiddenByARuleIsCritical()
        {
            // Start + 2 is a Wednesday; the rule forbids the day shift for leaders on Wednesdays.
            var result = Check(new List<ShiftDemand>(),
                new List<PreDefinedShift> { new PreDefinedShift { StaffId = 1, Date = TestData.Start.AddDays(2), ShiftTypeId = 1, IsRequired = true } },
                new List<StaffShiftConstraint> { new StaffShiftConstraint { ShiftTypeId = 1, IsAllowed = false, TargetRole = "リーダー", ApplyDays = "Wed" } });

            Assert.True(result.HasCriticalErrors);
            // Start + 2 is 2025-06-04, which the message shows as "6/4", and it is the only error.
            Assert.Contains("6/4", Assert.Single(result.CriticalErrors));
            // With no demands there is nothing to measure, so there are no warnings either.
            Assert.False(result.HasWarnings);
        }

        [Fact]
        public void WishedRequestOrAnotherDayIsNoError()
        {
            // The Wednesday request is only a wish, and the required one falls on Thursday (Start
            // + 3), which the rule does not cover, so neither conflicts.
            var result = Check(new List<ShiftDemand>(),
                new List<PreDefinedShift>
                {
                    new PreDefinedShift { StaffId = 1, Date = TestData.Start.AddDays(2), ShiftTypeId = 1, IsRequired = false },
                    new PreDefinedShift { StaffId = 1, Date = TestData.Start.AddDays(3), ShiftTypeId = 1, IsRequired = true },
                },
                new List<StaffShiftConstraint> { new StaffShiftConstraint { ShiftTypeId = 1, IsAllowed = false, TargetRole = "リーダー", ApplyDays = "Wed" } });

            Assert.False(result.HasCriticalErrors);
        }

        [Fact]
        public void DemandAboveAvailableStaffIsAWarningAndEqualIsZeroMargin()
        {
            // Staff 2 is fixed to a day off on the first day, leaving two who can work it.
            var offRequest = new PreDefinedShift { StaffId = 2, Date = TestData.Start, ShiftTypeId = 2, IsRequired = true };

            // The constraints are passed as null here, and the check is expected to accept that.
            var result = Check(new List<ShiftDemand> { TestData.DailyDemand(3, 3) }, new List<PreDefinedShift> { offRequest }, null);

            Assert.False(result.HasCriticalErrors);
            // There is one warning for each of the seven days. On day 0 three are needed but only
            // two can work, so it is a shortage. On every other day all three staff are free,
            // which matches the minimum of 3 exactly, so the margin is 0.
            Assert.Equal(7, result.Warnings.Count);
            Assert.Contains("不足", result.Warnings[0]);
            Assert.Contains("6/2", result.Warnings[0]);
            Assert.All(result.Warnings.Skip(1), w => Assert.Contains("余裕 0名", w));
        }
    }

    public class ShiftRuleCheckerServiceTests
    {
        /// <summary>
        /// The default demand is at least 2 and at most 3 day shifts, checked over two days.
        /// </summary>
        private static EvaluationResult Check(params int[] dayShiftStaffOnFirstDay) => Check(TestData.DailyDemand(2, 3), 2, dayShiftStaffOnFirstDay);

        private static EvaluationResult Check(ShiftDemand demand, int days, params int[] dayShiftStaffOnFirstDay)
        {
            // On day 1 all three staff work, which meets the minimum of 2. On day 0 only the staff
            // passed in work a day shift and the rest are off.
            var results = new List<ShiftResult>();
            foreach (var staff in TestData.Staff())
                for (int d = 0; d < days; d++)
                    results.Add(new ShiftResult
                    {
                        StaffId = staff.Id, Date = TestData.Start.AddDays(d),
                        ShiftTypeId = d == 1 || dayShiftStaffOnFirstDay.Contains(staff.Id) ? 1 : 2
                    });

            return new ShiftRuleCheckerService().Check(results, TestData.Start, days, TestData.Staff(),
                new List<ShiftType> { TestData.Day, TestData.Off }, new List<ShiftDemand> { demand },
                new List<Holiday>(), new List<StaffShiftLimitRule>(), new List<AllStaffHolidayRule>(),
                new List<ConsecutiveLimitRule>(), new List<DepartmentMonthlyHoliday>(), new List<FairnessRule>(),
                new List<PreviousMonthData>());
        }

        [Fact]
        public void BrokenDemandIsAViolationWithItsShortfallDate()
        {
            // Only staff 1 works on day 0: 1 is less than the minimum of 2, which gives one
            // critical alert dated Start.
            var result = Check(1);

            var alert = Assert.Single(result.Alerts);
            Assert.Equal("Critical", alert.Severity);
            Assert.Contains("人員不足", alert.Message);
            Assert.Equal(TestData.Start.ToString("M/d(ddd)"), alert.DateString);
            Assert.Equal(new[] { TestData.Start }, result.DemandShortfallDates);
            Assert.Equal(1, result.CriticalViolationCount);
            // The test expects 50.0 here, with one of the two days short.
            Assert.Equal(50.0, result.ComplianceRate);
            Assert.True(result.PenaltyScore > 0);
        }

        [Fact]
        public void CompliantRosterIsAtOneHundredPercent()
        {
            // Staff 1 and 2 both work day 0, which meets the minimum of 2, so neither day is
            // short.
            var result = Check(1, 2);

            Assert.Empty(result.Alerts);
            Assert.Empty(result.DemandShortfallDates);
            Assert.Equal(100.0, result.ComplianceRate);
            Assert.Equal(0, result.PenaltyScore);
        }

        [Fact]
        public void BeforeSatDemandAppliesOnTheFridayAlone()
        {
            // The demand needs at least 1 day shift, on the days that "BeforeSat" selects.
            var demand = TestData.DailyDemand(1, 3);
            demand.ApplyDays = "BeforeSat";

            // Only the second day (a Tuesday) is worked, so the Friday and Saturday are both empty.
            var result = Check(demand, 7);

            // Start + 4 is Friday 2025-06-06. Saturday, Start + 5, is empty too but is not listed
            // as a shortfall.
            Assert.Equal(new[] { TestData.Start.AddDays(4) }, result.DemandShortfallDates);
        }
    }
}
