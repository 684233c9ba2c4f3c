/*
 * StaffCsvImporter writes staff to a CSV file with six columns and reads them back as Staff
 * objects. The tests cover a round trip that includes a name containing a comma and some null
 * values, a file with only the first four columns, and a DepartmentId that is not a number. Each
 * test instance uses its own temporary file, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FineShift.Core.Entities;
using FineShift.Infrastructure.Csv;
using Xunit;

namespace FineShift.Tests
{
    public class StaffCsvImporterTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"fineshift-staff-{Guid.NewGuid():N}.csv");

        public void Dispose()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }

        [Fact]
        public void ExportThenImportGivesBackTheSixColumns()
        {
            var importer = new StaffCsvImporter();
            // Skills and SortOrder are not among the six columns, so after the import they come
            // back as their defaults, as the asserts below expect.
            importer.Export(_path, new List<Staff>
            {
                new Staff { StaffNumber = "NS001", Name = "山田, 太郎", DepartmentId = 2, Roles = "リーダー,夜勤可", IsHolidayConstraintExcluded = true, CustomHolidayCount = 8, Skills = "x", SortOrder = 5 },
                new Staff { StaffNumber = "NS002", Name = "佐藤", DepartmentId = 3, Roles = null, CustomHolidayCount = null },
            });

            var staffs = importer.Import(_path);

            Assert.Equal(2, staffs.Count);
            var a = staffs[0];
            Assert.Equal(("NS001", "山田, 太郎", 2, "リーダー,夜勤可", true, (int?)8), (a.StaffNumber, a.Name, a.DepartmentId, a.Roles, a.IsHolidayConstraintExcluded, a.CustomHolidayCount));
            Assert.Equal(string.Empty, a.Skills);
            Assert.Equal(0, a.SortOrder);
            // A null Roles is written as an empty field and read back as an empty string.
            Assert.Equal(string.Empty, staffs[1].Roles);
            Assert.Null(staffs[1].CustomHolidayCount);
        }

        [Fact]
        public void ImportOfFourColumnsLeavesTheOptionalOnesAtTheirDefaults()
        {
            // The header has only four columns, and the second row's Roles field is empty.
            File.WriteAllText(_path, "StaffNumber,Name,DepartmentId,Roles\nNS001,A,2,リーダー\nNS002,B,3,\n");

            var staffs = new StaffCsvImporter().Import(_path);

            Assert.Equal(2, staffs.Count);
            // The missing columns come back as false and null.
            Assert.Equal(("A", 2, "リーダー", false, (int?)null), (staffs[0].Name, staffs[0].DepartmentId, staffs[0].Roles, staffs[0].IsHolidayConstraintExcluded, staffs[0].CustomHolidayCount));
        }

        [Fact]
        public void ImportThrowsOnADepartmentIdThatIsNotANumber()
        {
            File.WriteAllText(_path, "StaffNumber,Name,DepartmentId,Roles,IsHolidayConstraintExcluded,CustomHolidayCount\nNS001,A,病棟,,false,\n");

            // ThrowsAny accepts any exception type, so the test does not depend on which parse
            // error is raised.
            Assert.ThrowsAny<Exception>(() => new StaffCsvImporter().Import(_path));
        }
    }
}
