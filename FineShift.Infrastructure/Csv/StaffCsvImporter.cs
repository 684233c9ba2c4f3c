/*
 * Converts between a CSV file with one staff member per row and a list of Staff objects, using
 * StaffCsvRecord as the column layout in both directions. Import reads every row into records and
 * then copies six fields onto new Staff objects. Export does the reverse, writing a header named
 * after StaffCsvRecord's properties, which is the header Import matches on, so an exported file
 * can be read back in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using FineShift.Core.Entities;

namespace FineShift.Infrastructure.Csv
{
    /// <summary>
    /// スタッフリストのCSVインポートおよびエクスポートを担当するユーティリティ
    /// </summary>
    public class StaffCsvImporter
    {
        public List<Staff> Import(string filePath)
        {
            // Setting HeaderValidated and MissingFieldFound to null makes a missing column leave the
            // record's initializer value (empty string, 0, false or null) instead of throwing. A
            // present but unparsable value, such as text in DepartmentId, still throws.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                HeaderValidated = null,
                MissingFieldFound = null
            };

            using (var reader = new StreamReader(filePath))
            using (var csv = new CsvReader(reader, config))
            {
                // GetRecords is lazy, so ToList reads the whole file here while the reader is
                // still open; a file with only a header yields an empty list.
                var records = csv.GetRecords<StaffCsvRecord>().ToList();
                var staffs = new List<Staff>();
                foreach (var r in records)
                {
                    // Only these six fields are copied, so any other Staff property keeps whatever
                    // value a new Staff starts with.
                    staffs.Add(new Staff
                    {
                        StaffNumber = r.StaffNumber,
                        Name = r.Name,
                        DepartmentId = r.DepartmentId,
                        Roles = r.Roles,
                        IsHolidayConstraintExcluded = r.IsHolidayConstraintExcluded,
                        CustomHolidayCount = r.CustomHolidayCount
                    });
                }
                return staffs;
            }
        }

        public void Export(string filePath, List<Staff> staffs)
        {
            // The records are built before the file is opened, so a null list or element throws
            // before StreamWriter overwrites an existing file; null strings are written as blank
            // cells.
            var records = staffs.Select(s => new StaffCsvRecord
            {
                StaffNumber = s.StaffNumber ?? string.Empty,
                Name = s.Name ?? string.Empty,
                DepartmentId = s.DepartmentId,
                Roles = s.Roles ?? string.Empty,
                IsHolidayConstraintExcluded = s.IsHolidayConstraintExcluded,
                CustomHolidayCount = s.CustomHolidayCount
            }).ToList();

            using (var writer = new StreamWriter(filePath))
            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
            {
                csv.WriteRecords(records);
            }
        }
    }

    /// <summary>
    /// Property names serve as CSV header names and their declaration order sets the column order
    /// on export, so renaming one changes which column Import reads it from.
    /// </summary>
    public class StaffCsvRecord
    {
        public string StaffNumber { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int DepartmentId { get; set; }
        public string Roles { get; set; } = string.Empty;
        public bool IsHolidayConstraintExcluded { get; set; }
        public int? CustomHolidayCount { get; set; }
    }
}
