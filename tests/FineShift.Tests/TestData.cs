/*
 * Builds the fixtures the tests share: a start date, two shift types, three staff, a demand on
 * every day and a temporary database path. Each property and method returns new objects on every
 * call, so a test can change what it gets without affecting other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FineShift.Core.Entities;

namespace FineShift.Tests
{
    /// <summary>
    /// A small department the tests build: three staff (outside the monthly day-off count), a
    /// working day shift and a day off.
    /// </summary>
    internal static class TestData
    {
        public static readonly DateTime Start = new DateTime(2025, 6, 2); // a Monday

        /// <summary>
        /// Id 1 is the working shift that the demands and rosters count.
        /// </summary>
        public static ShiftType Day => new ShiftType { Id = 1, Name = "日勤", Abbreviation = "日", IsWorkingShift = true };
        public static ShiftType Off => new ShiftType { Id = 2, Name = "公休", Abbreviation = "休", IsWorkingShift = false };

        /// <summary>
        /// All three staff are excluded from the monthly day-off count, and only staff 1 has the
        /// リーダー role.
        /// </summary>
        public static List<Staff> Staff() => new List<Staff>
        {
            new Staff { Id = 1, Name = "A", DepartmentId = 1, Roles = "リーダー", IsHolidayConstraintExcluded = true },
            new Staff { Id = 2, Name = "B", DepartmentId = 1, Roles = "", IsHolidayConstraintExcluded = true },
            new Staff { Id = 3, Name = "C", DepartmentId = 1, Roles = "", IsHolidayConstraintExcluded = true },
        };

        /// <summary>
        /// The demand covers every weekday plus holidays for shift type 1, with the given minimum
        /// and maximum.
        /// </summary>
        public static ShiftDemand DailyDemand(int min, int max) => new ShiftDemand
        {
            Id = 1, DepartmentId = 1, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat,Sun,Holiday",
            TargetShiftTypeIds = "1", MinCount = min, MaxCount = max, Priority = 10
        };

        /// <summary>
        /// A new GUID makes each path unique, so test files never collide.
        /// </summary>
        public static string TempDbPath() => Path.Combine(Path.GetTempPath(), $"fineshift-test-{Guid.NewGuid():N}.db");
    }
}
