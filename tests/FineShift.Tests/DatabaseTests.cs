/*
 * Runs FineShiftDbContext against a temporary SQLite file for each test. The tests check three
 * things: values of every kind survive a save and a reload through a second context, EnsureCreated
 * adds the newer columns to a file with an older Staffs table without losing its rows, and
 * SampleDataSeeder fills in the expected counts. Dispose releases pooled connections before it
 * deletes the file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FineShift.Core.Entities;
using FineShift.Infrastructure.Data;
using FineShift.Infrastructure.Services;
using Xunit;

namespace FineShift.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own file name.
        /// </summary>
        private readonly string _path = TestData.TempDbPath();

        public void Dispose()
        {
            // Pooled connections can keep the file open, and then File.Delete would fail, so they
            // are closed first.
            SQLiteConnection.ClearAllPools();
            if (File.Exists(_path)) File.Delete(_path);
        }

        [Fact]
        public void NewFileGetsTablesAndRowsSaveAndLoadBack()
        {
            using (var db = new FineShiftDbContext(_path))
            {
                // On a new file this creates the tables before anything is added.
                db.EnsureCreated();
                var dept = new Department { Name = "病棟", SortOrder = 1 };
                db.Departments.Add(dept);
                // This first save assigns dept.Id, which the staff and history rows below use as
                // their DepartmentId.
                db.SaveChanges();
                db.Staffs.Add(new Staff { Name = "A", DepartmentId = dept.Id, CustomHolidayCount = 9, RestrictWeekendConsecutive = true });
                // The penalty is larger than int can hold, so the reload checks that the column
                // keeps the full long value.
                db.ShiftHistories.Add(new ShiftHistory { Year = 2025, Month = 6, DepartmentId = dept.Id, CreatedAt = new DateTime(2025, 5, 1), PenaltyScore = 123456789012, IsLocked = true, Label = "案A" });
                // HistoryId 1 and StaffId 1 rely on a fresh file handing out 1 as the first
                // autoincrement Id in each table.
                db.ShiftResults.Add(new ShiftResult { HistoryId = 1, StaffId = 1, Date = TestData.Start, ShiftTypeId = 2 });
                db.SkillMixRules.Add(new SkillMixRule { TargetRoleOrSkill = "リーダー", Priority = 7 });
                db.SkillMixRules.Add(new SkillMixRule { TargetRoleOrSkill = "夜勤可", Priority = 12 });
                db.SaveChanges();
            }

            // A second context reads from the file, so the asserts can't be met from the first
            // context's tracked objects.
            using (var db = new FineShiftDbContext(_path))
            {
                var staff = db.Staffs.Single();
                Assert.Equal(9, staff.CustomHolidayCount);
                Assert.True(staff.RestrictWeekendConsecutive);
                var history = db.ShiftHistories.Single();
                Assert.Equal(123456789012, history.PenaltyScore);
                Assert.True(history.IsLocked);
                Assert.Equal(TestData.Start, db.ShiftResults.Single().Date);
                // Ordering by Id compares the priorities in the order they were inserted: 7, then
                // 12.
                Assert.Equal(new[] { 7, 12 }, db.SkillMixRules.OrderBy(r => r.Id).ToList().Select(r => r.Priority));
            }
        }

        [Fact]
        public void EnsureCreatedOnAnOlderFileAddsColumnsAndKeepsRows()
        {
            // A raw connection builds the older table shape: Staffs without the holiday,
            // sort-order, allowed-type and weekend columns.
            using (var conn = new SQLiteConnection($"Data Source={_path};Version=3;"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Only Name and DepartmentId are given, so the other old columns stay NULL in this
                // row.
                cmd.CommandText = "CREATE TABLE Staffs (Id INTEGER PRIMARY KEY AUTOINCREMENT, StaffNumber TEXT, Name TEXT, DepartmentId INTEGER, Roles TEXT, Skills TEXT);" +
                                  "INSERT INTO Staffs (Name, DepartmentId) VALUES (@name, @dept);";
                cmd.Parameters.AddWithValue("@name", "旧職員");
                cmd.Parameters.AddWithValue("@dept", 3);
                cmd.ExecuteNonQuery();
            }

            using (var db = new FineShiftDbContext(_path))
            {
                db.EnsureCreated();
                // The second call checks that running it again on a file that is already upgraded
                // does no harm.
                db.EnsureCreated();
                var staff = db.Staffs.Single();
                Assert.Equal("旧職員", staff.Name);
                Assert.Equal(3, staff.DepartmentId);
                // The added columns read back as their defaults: a null custom holiday count,
                // SortOrder 0 and an empty allowed-type list.
                Assert.Null(staff.CustomHolidayCount);
                Assert.Equal(0, staff.SortOrder);
                Assert.Equal(string.Empty, staff.AllowedShiftTypeIds);
            }
        }

        [Fact]
        public void SampleDataSeederCreatesBothSampleDepartments()
        {
            using var db = new FineShiftDbContext(_path);
            db.EnsureCreated();

            // The seeder returns the ward's Id; the other department is found below as "any
            // department but the ward".
            int wardId = SampleDataSeeder.SeedSampleDepartment(db);

            var ward = db.Departments.Single(d => d.Id == wardId);
            Assert.Contains("病棟", ward.Name);
            // The seeder makes two departments: a ward with 20 staff and a second one with 10.
            Assert.Equal(2, db.Departments.Count());
            Assert.Equal(20, db.Staffs.Count(s => s.DepartmentId == wardId));
            Assert.Equal(10, db.Staffs.Count(s => s.DepartmentId != wardId));
            Assert.Equal(6, db.ShiftTypes.Count());
            var night = db.ShiftTypes.Single(s => s.Name == "夜勤");
            var after = db.ShiftTypes.Single(s => s.Name == "明け");
            // The night shift points at the shift worked after a night as the one required on the
            // next day.
            Assert.Equal(after.Id, night.NextDayShiftTypeId);
            Assert.Equal(7, db.ShiftDemands.Count(d => d.DepartmentId == wardId));
            Assert.Equal(2, db.CombinationRules.Count());
            Assert.Equal(6, db.DepartmentMonthlyHolidays.Count());
            Assert.Single(db.FairnessRules);
            Assert.Single(db.AllStaffHolidayRules);
        }
    }
}
