/*
 * Maps the app's entities to a SQLite database through Entity Framework 6 and brings a database
 * file's schema up to date. The constructor builds a connection from a file path and gives the
 * context ownership of it. OnModelCreating binds each entity to a named table and key, and
 * EnsureCreated issues raw SQL that has to agree with those mappings. Because the initializer is
 * disabled, EF never creates or alters tables itself, so EnsureCreated must run before entities
 * are queried. It creates missing tables and then tries a fixed list of column additions, ignoring
 * those that fail, so it works on new and older files alike.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;
using FineShift.Core.Entities;

namespace FineShift.Infrastructure.Data
{
    /// <summary>
    /// EF6 uses this attribute to locate the DbConfiguration type it applies to this context.
    /// </summary>
    [DbConfigurationType(typeof(SQLiteDbConfiguration))]
    public class FineShiftDbContext : DbContext
    {
        /// <summary>
        /// Passing true to the base constructor makes the context own the connection, so disposing
        /// the context disposes the connection too. Version=3 selects the SQLite 3 file format, and
        /// dbPath is placed into the connection string as given. SetInitializer is static per
        /// context type, so calling it on every construction only sets the same null again.
        /// </summary>
        public FineShiftDbContext(string dbPath) 
            : base(new SQLiteConnection($"Data Source={dbPath};Version=3;"), true)
        {
            // Disable Database Initializer to prevent it from attempting to drop and recreate the database on SQLite
            System.Data.Entity.Database.SetInitializer<FineShiftDbContext>(null);
        }

        /// <summary>
        /// EF6 fills these DbSet properties when the context is constructed; each entity here also
        /// gets an explicit table and key in OnModelCreating.
        /// </summary>
        public DbSet<Department> Departments { get; set; }
        public DbSet<Staff> Staffs { get; set; }
        public DbSet<ShiftType> ShiftTypes { get; set; }
        public DbSet<ShiftDemand> ShiftDemands { get; set; }
        public DbSet<PreviousMonthData> PreviousMonthDatas { get; set; }
        public DbSet<PreDefinedShift> PreDefinedShifts { get; set; }
        public DbSet<ShiftResult> ShiftResults { get; set; }
        public DbSet<ShiftHistory> ShiftHistories { get; set; }
        public DbSet<Holiday> Holidays { get; set; }
        public DbSet<StaffShiftConstraint> StaffShiftConstraints { get; set; }
        public DbSet<CombinationRule> CombinationRules { get; set; }
        public DbSet<SkillMixRule> SkillMixRules { get; set; }
        public DbSet<DepartmentMonthlyHoliday> DepartmentMonthlyHolidays { get; set; }
        public DbSet<StaffShiftLimitRule> StaffShiftLimitRules { get; set; }
        public DbSet<AllStaffHolidayRule> AllStaffHolidayRules { get; set; }
        public DbSet<ConsecutiveLimitRule> ConsecutiveLimitRules { get; set; }
        public DbSet<FairnessRule> FairnessRules { get; set; }
        public DbSet<ShiftSummarySetting> ShiftSummarySettings { get; set; }
        public DbSet<ShiftSequenceConstraintRule>    ShiftSequenceConstraintRules    { get; set; }
        public DbSet<ShiftNextDayRule>               ShiftNextDayRules               { get; set; }

        /// <summary>
        /// EF6 builds this model once per context type and caches it for the life of the
        /// application. The table names must match the CREATE TABLE statements in EnsureCreated
        /// exactly, because nothing creates tables from this model. ShiftResults is the only table
        /// without an Id: its key orders HistoryId, StaffId and Date as in its SQL PRIMARY KEY,
        /// allowing one row per staff member per date within a history, and Find must receive key
        /// values in that order.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Explicit table names and primary key configurations matching DB Schema
            modelBuilder.Entity<Department>().ToTable("Departments").HasKey(x => x.Id);
            // Each Id key corresponds to an INTEGER PRIMARY KEY AUTOINCREMENT column, for which
            // SQLite assigns the value on insert.
            modelBuilder.Entity<Staff>().ToTable("Staffs").HasKey(x => x.Id);
            modelBuilder.Entity<ShiftType>().ToTable("ShiftTypes").HasKey(x => x.Id);
            modelBuilder.Entity<ShiftDemand>().ToTable("ShiftDemands").HasKey(x => x.Id);
            modelBuilder.Entity<PreviousMonthData>().ToTable("PreviousMonthDatas").HasKey(x => x.Id);
            modelBuilder.Entity<PreDefinedShift>().ToTable("PreDefinedShifts").HasKey(x => x.Id);
            
            // ShiftResult has composite primary key
            modelBuilder.Entity<ShiftResult>().ToTable("ShiftResults")
                .HasKey(x => new { x.HistoryId, x.StaffId, x.Date });

            modelBuilder.Entity<ShiftHistory>().ToTable("ShiftHistories").HasKey(x => x.Id);
            modelBuilder.Entity<Holiday>().ToTable("Holidays").HasKey(x => x.Id);
            modelBuilder.Entity<StaffShiftConstraint>().ToTable("StaffShiftConstraints").HasKey(x => x.Id);
            modelBuilder.Entity<CombinationRule>().ToTable("CombinationRules").HasKey(x => x.Id);
            modelBuilder.Entity<SkillMixRule>().ToTable("SkillMixRules").HasKey(x => x.Id);
            modelBuilder.Entity<DepartmentMonthlyHoliday>().ToTable("DepartmentMonthlyHolidays").HasKey(x => x.Id);
            modelBuilder.Entity<StaffShiftLimitRule>().ToTable("StaffShiftLimitRules").HasKey(x => x.Id);
            modelBuilder.Entity<AllStaffHolidayRule>().ToTable("AllStaffHolidayRules").HasKey(x => x.Id);
            modelBuilder.Entity<ConsecutiveLimitRule>().ToTable("ConsecutiveLimitRules").HasKey(x => x.Id);
            modelBuilder.Entity<FairnessRule>().ToTable("FairnessRules").HasKey(x => x.Id);
            modelBuilder.Entity<ShiftSummarySetting>().ToTable("ShiftSummarySettings").HasKey(x => x.Id);
            modelBuilder.Entity<ShiftSequenceConstraintRule>().ToTable("ShiftSequenceConstraintRules").HasKey(x => x.Id);
            modelBuilder.Entity<ShiftNextDayRule>().ToTable("ShiftNextDayRules").HasKey(x => x.Id);
        }

        /// <summary>
        /// Creates missing tables and adds columns that older databases lack.
        /// </summary>
        public void EnsureCreated()
        {
            // Database.Connection is the SQLiteConnection given to the base constructor, so the
            // DDL below runs on the same file the context queries. Because it is opened here
            // rather than by EF, EF6 leaves it open after its own operations, and it stays open
            // until the context is disposed.
            var conn = Database.Connection;
            
            // The connection starts out closed, so open it before issuing commands.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                // With System.Data.SQLite's default settings, opening a path that doesn't exist
                // creates an empty database file, which the statements below then fill.
                conn.Open();
            }

            // One command object is reused, first for the whole CREATE batch and then for each
            // ALTER in turn, and is disposed at the end of the block.
            using (var cmd = conn.CreateCommand())
            {
                // All statements sit in one command text, which System.Data.SQLite runs one after
                // another. IF NOT EXISTS leaves an existing table exactly as it is, even when its
                // columns lag behind the definitions here; the ALTER list below closes that gap.
                // Column names here must match the entity properties EF maps, because EF reads and
                // writes them by name.
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Departments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT,
                    Description TEXT,
                    SortOrder INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS Staffs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StaffNumber TEXT,
                    Name TEXT,
                    DepartmentId INTEGER,
                    Roles TEXT,
                    Skills TEXT,
                    IsHolidayConstraintExcluded INTEGER DEFAULT 0,
                    CustomHolidayCount INTEGER NULL,
                    AllowedShiftTypeIds TEXT NOT NULL DEFAULT '',
                    SortOrder INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS ShiftTypes (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT,
                    Abbreviation TEXT,
                    ColorCode TEXT,
                    TextColorCode TEXT DEFAULT '#FF000000',
                    IsWorkingShift INTEGER,
                    IsHalfDay INTEGER DEFAULT 0,
                    StartTimeHours INTEGER,
                    AllowedDepartmentIds TEXT,
                    NextDayShiftTypeId INTEGER NULL,
                    SetPriority INTEGER DEFAULT 10,
                    ForbiddenNextDayShiftTypeIds TEXT,
                    ForbiddenPriority INTEGER DEFAULT 10,
                    PreviousDayShiftTypeId INTEGER NULL,
                    PreviousSetPriority INTEGER DEFAULT 10,
                    SortOrder INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS ShiftDemands (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    ApplyDays TEXT,
                    TargetShiftTypeIds TEXT,
                    MinCount INTEGER,
                    MaxCount INTEGER,
                    RequiredRoles TEXT
                );

                CREATE TABLE IF NOT EXISTS PreviousMonthDatas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StaffId INTEGER,
                    Date TEXT,
                    ShiftTypeId INTEGER
                );

                CREATE TABLE IF NOT EXISTS PreDefinedShifts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    StaffId INTEGER,
                    Date TEXT,
                    ShiftTypeId INTEGER,
                    IsRequired INTEGER
                );

                CREATE TABLE IF NOT EXISTS ShiftHistories (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Year INTEGER,
                    Month INTEGER,
                    DepartmentId INTEGER,
                    CreatedAt TEXT,
                    PenaltyScore INTEGER,
                    IsAdopted INTEGER,
                    Label TEXT
                );

                CREATE TABLE IF NOT EXISTS Holidays (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Date TEXT,
                    Name TEXT,
                    IsActive INTEGER
                );

                CREATE TABLE IF NOT EXISTS StaffShiftConstraints (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TargetRole TEXT,
                    ShiftTypeId INTEGER,
                    IsAllowed INTEGER,
                    ApplyDays TEXT NOT NULL DEFAULT '',
                    DayOfWeek INTEGER NULL,
                    IsBeforeHoliday INTEGER
                );

                CREATE TABLE IF NOT EXISTS CombinationRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER NOT NULL DEFAULT 0,
                    TargetTypeA TEXT NOT NULL DEFAULT 'Staff',
                    StaffIdA INTEGER,
                    RoleA TEXT NOT NULL DEFAULT '',
                    TargetTypeB TEXT NOT NULL DEFAULT 'Staff',
                    StaffIdB INTEGER,
                    RoleB TEXT NOT NULL DEFAULT '',
                    ConstraintType TEXT,
                    ShiftTypeId INTEGER NULL,
                    Priority INTEGER NOT NULL DEFAULT 10
                );

                CREATE TABLE IF NOT EXISTS SkillMixRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    TargetRoleOrSkill TEXT,
                    MinRequiredCount INTEGER,
                    ShiftTypeId INTEGER NULL,
                    IsHardConstraint INTEGER,
                    Priority INTEGER DEFAULT 10
                );

                CREATE TABLE IF NOT EXISTS ShiftResults (
                    HistoryId INTEGER,
                    StaffId INTEGER,
                    Date TEXT,
                    ShiftTypeId INTEGER,
                    PRIMARY KEY (HistoryId, StaffId, Date)
                );

                CREATE TABLE IF NOT EXISTS DepartmentMonthlyHolidays (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    Year INTEGER,
                    Month INTEGER,
                    HolidayCount INTEGER
                );

                CREATE TABLE IF NOT EXISTS StaffShiftLimitRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    ShiftTypeId INTEGER,
                    MaxCount INTEGER,
                    Priority INTEGER DEFAULT 5,
                    TargetSkill TEXT
                );

                CREATE TABLE IF NOT EXISTS AllStaffHolidayRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    DayPattern TEXT
                );

                CREATE TABLE IF NOT EXISTS ConsecutiveLimitRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    MaxConsecutiveWorkDays INTEGER DEFAULT 5,
                    MaxConsecutiveHolidayDays INTEGER DEFAULT 3,
                    Priority INTEGER DEFAULT 10
                );

                CREATE TABLE IF NOT EXISTS FairnessRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    ShiftTypeId INTEGER NULL,
                    RuleType TEXT,
                    Priority INTEGER DEFAULT 5,
                    TargetRole TEXT NOT NULL DEFAULT ''
                );

                CREATE TABLE IF NOT EXISTS ShiftSummarySettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    Name TEXT,
                    TargetShiftTypeIds TEXT,
                    SortOrder INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS ShiftSequenceConstraintRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER,
                    TargetRole TEXT,
                    ShiftTypeId1 INTEGER,
                    ShiftTypeId2 INTEGER NULL,
                    AvoidConsecutiveCount INTEGER NULL,
                    AvoidPriority INTEGER DEFAULT 5,
                    NgConsecutiveCount INTEGER NULL,
                    NgPriority INTEGER DEFAULT 10,
                    Description TEXT
                );

                CREATE TABLE IF NOT EXISTS ShiftNextDayRules (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DepartmentId INTEGER NOT NULL,
                    TargetRole TEXT NOT NULL DEFAULT '',
                    PrecedingShiftTypeId INTEGER NOT NULL,
                    RequiredNextShiftTypeId INTEGER NOT NULL,
                    RequiredNextShiftTypeIds TEXT NOT NULL DEFAULT '',
                    IsForbidden INTEGER NOT NULL DEFAULT 0,
                    Priority INTEGER NOT NULL DEFAULT 10,
                    Description TEXT NOT NULL DEFAULT ''
                );
            ";
                // An error here propagates out of EnsureCreated: the tables created by earlier
                // statements in the batch remain, and no ALTER is attempted.
                cmd.ExecuteNonQuery();

                // 既存テーブルへの列追加によるスキーマ更新
                string[] alterQueries = new string[]
                {
                    "ALTER TABLE ShiftDemands ADD COLUMN Priority INTEGER NOT NULL DEFAULT 10;",
                    "ALTER TABLE Staffs ADD COLUMN IsHolidayConstraintExcluded INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE Staffs ADD COLUMN CustomHolidayCount INTEGER NULL;",
                    "ALTER TABLE Staffs ADD COLUMN AllowedShiftTypeIds TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE Staffs ADD COLUMN RestrictWeekendConsecutive INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE ShiftTypes ADD COLUMN IsHalfDay INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE ShiftTypes ADD COLUMN AllowedDepartmentIds TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE ShiftTypes ADD COLUMN NextDayShiftTypeId INTEGER NULL;",
                    "ALTER TABLE ShiftTypes ADD COLUMN SetPriority INTEGER NOT NULL DEFAULT 10;",
                    "ALTER TABLE ShiftTypes ADD COLUMN ForbiddenNextDayShiftTypeIds TEXT NULL;",
                    "ALTER TABLE ShiftTypes ADD COLUMN ForbiddenPriority INTEGER NOT NULL DEFAULT 10;",
                    "ALTER TABLE ShiftDemands ADD COLUMN ApplyDays TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE ShiftHistories ADD COLUMN IsLocked INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE StaffShiftLimitRules ADD COLUMN MinCount INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE StaffShiftLimitRules ADD COLUMN MaxConsecutiveDays INTEGER NOT NULL DEFAULT 99;",
                    "ALTER TABLE StaffShiftLimitRules ADD COLUMN MaxConsecutiveSets INTEGER NOT NULL DEFAULT 99;",
                    "ALTER TABLE StaffShiftLimitRules ADD COLUMN StaffId INTEGER NULL;",
                    "ALTER TABLE StaffShiftLimitRules ADD COLUMN MinConsecutiveDays INTEGER NOT NULL DEFAULT 1;",
                    "ALTER TABLE StaffShiftConstraints ADD COLUMN ApplyDays TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE SkillMixRules ADD COLUMN Priority INTEGER NOT NULL DEFAULT 10;",
                    "ALTER TABLE ShiftTypes ADD COLUMN PreviousDayShiftTypeId INTEGER NULL;",
                    "ALTER TABLE ShiftTypes ADD COLUMN PreviousSetPriority INTEGER NOT NULL DEFAULT 10;",
                    "ALTER TABLE StaffShiftLimitRules ADD COLUMN TargetSkill TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE ConsecutiveLimitRules ADD COLUMN MinConsecutiveWorkDays INTEGER NOT NULL DEFAULT 1;",
                    "ALTER TABLE ConsecutiveLimitRules ADD COLUMN MinConsecutiveHolidayDays INTEGER NOT NULL DEFAULT 1;",
                    "ALTER TABLE Departments ADD COLUMN SortOrder INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE Staffs ADD COLUMN SortOrder INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE ShiftTypes ADD COLUMN SortOrder INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE StaffShiftConstraints ADD COLUMN TargetRole TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE FairnessRules ADD COLUMN TargetRole TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE ShiftTypes ADD COLUMN TextColorCode TEXT NOT NULL DEFAULT '#FF000000';",
                    "ALTER TABLE ShiftNextDayRules ADD COLUMN IsForbidden INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE ShiftNextDayRules ADD COLUMN RequiredNextShiftTypeIds TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE CombinationRules ADD COLUMN DepartmentId INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE CombinationRules ADD COLUMN TargetTypeA TEXT NOT NULL DEFAULT 'Staff';",
                    "ALTER TABLE CombinationRules ADD COLUMN RoleA TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE CombinationRules ADD COLUMN TargetTypeB TEXT NOT NULL DEFAULT 'Staff';",
                    "ALTER TABLE CombinationRules ADD COLUMN RoleB TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE CombinationRules ADD COLUMN Priority INTEGER NOT NULL DEFAULT 10;"
                };

                // Each ALTER runs on its own so that one failing entry doesn't stop the rest. On a
                // brand-new file, ShiftDemands has just been created without Priority, so the
                // first entry adds it with default 10. The Staffs IsHolidayConstraintExcluded
                // entry fails there because the CREATE already made it, but on an older file
                // missing the column it adds it. ShiftHistories.IsLocked and the
                // StaffShiftLimitRules MinCount, consecutive-day and StaffId columns exist only in
                // this list, so new databases rely on it too.
                foreach (var q in alterQueries)
                {
                    // SQLite accepts ADD COLUMN with NOT NULL only when a non-null DEFAULT is
                    // given, so any new NOT NULL entry needs one; existing rows receive that
                    // default. A column's nullability depends on which path made it. For example,
                    // a ShiftTypes table from the CREATE batch keeps its nullable IsHalfDay, and
                    // the matching NOT NULL ALTER then fails.
                    try
                    {
                        cmd.CommandText = q;
                        // Any SQLiteException from this one statement is swallowed and the loop
                        // moves on, so running this again on an up-to-date database changes
                        // nothing.
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Data.SQLite.SQLiteException)
                    {
                        // 列が既に存在するエラー（duplicate column name）は完全に正常なので無視する
                    }
                }
            }
        }
    }
}
