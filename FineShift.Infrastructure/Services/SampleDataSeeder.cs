/*
 * Seeds two sample departments in one pass. The first is a 24-hour ward with six shift types,
 * twenty staff, and demand, sequence, next-day, combination, per-tag and limit rules. The second
 * is a ten-person day-only department with a Saturday demand, a Sunday-and-holiday all-staff rest
 * rule and a fairness rule. Shift types are fetched or created first through GetOrCreateShiftType.
 * Their Ids are then written into comma-separated allowed-shift strings and rule foreign keys.
 * SaveChanges is called at several points so that department, shift type and staff keys exist
 * before the rows that reference them are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FineShift.Core.Entities;
using FineShift.Infrastructure.Data;

namespace FineShift.Infrastructure.Services
{
    /// <summary>
    /// 初回起動時のサンプル部署データシーダー。
    /// 夜勤・明け・公休を含む24時間体制の病棟サンプルと、日勤のみの部署サンプルを作成する。
    /// 当月±1ヶ月の分の公休を自動登録するため即座に本番スタートできる。
    /// </summary>
    public static class SampleDataSeeder
    {
        /// <summary>
        /// サンプル部署を DB に投入する。
        /// </summary>
        /// <param name="db">EF DbContext</param>
        /// <returns>投入した病棟サンプル部署のID</returns>
        public static int SeedSampleDepartment(FineShiftDbContext db)
        {
            // prevMonth and nextMonth are kept as whole dates because their Year can differ from
            // the current one. Run in January, prevMonth falls in December of the previous year;
            // run in December, nextMonth falls in January of the next year.
            var prevMonth = DateTime.Today.AddMonths(-1);
            var curYear = DateTime.Today.Year;
            var curMonth = DateTime.Today.Month;
            var nextMonth = DateTime.Today.AddMonths(1);

            // ① 勤務区分を先に取得・作成（StaffにAllowedShiftTypeIdsを設定するため）
            var shiftNikkin = GetOrCreateShiftType(db, "日勤",  "日", "#FF2196F3", "#FFFFFFFF", true,  9,  1);
            // The last two arguments are the start hour and the sort order. Only 公休 is created
            // with isWorking false. A name that already exists returns the stored row, and the
            // arguments are not applied to it.
            var shiftHayade = GetOrCreateShiftType(db, "早出",  "早", "#FF00BCD4", "#FFFFFFFF", true,  7,  2);
            var shiftOsode  = GetOrCreateShiftType(db, "遅出",  "遅", "#FFFF9800", "#FFFFFFFF", true,  13, 3);
            var shiftYakin  = GetOrCreateShiftType(db, "夜勤",  "夜", "#FFE91E63", "#FFFFFFFF", true,  17, 4);
            var shiftAke    = GetOrCreateShiftType(db, "明け",  "明", "#FF9C27B0", "#FFFFFFFF", true,  0,  5);
            var shiftKokyu  = GetOrCreateShiftType(db, "公休",  "休", "#FF9E9E9E", "#FFFFFFFF", false, 0,  9);

            // Flushes pending changes before the shift types are linked; each newly created type
            // has already been saved inside GetOrCreateShiftType.
            db.SaveChanges();

            // 夜勤の翌日は明け（夜勤・明けをセットとして設定）
            shiftYakin.NextDayShiftTypeId = shiftAke.Id;
            // 夜勤 points forward to 明け and 明け points back to 夜勤, both with priority 10, so the two
            // are stored as a set. This needs the Ids assigned above, and it also overwrites these
            // fields on a 夜勤 or 明け row that already existed.
            shiftYakin.SetPriority = 10;
            shiftAke.PreviousDayShiftTypeId = shiftYakin.Id;
            shiftAke.PreviousSetPriority = 10;
            db.SaveChanges();

            // 許可勤務区分IDリスト
            string idsDH = $"{shiftNikkin.Id},{shiftHayade.Id}";                       // 日・早
            // Allowed-shift lists are Ids joined by commas in a fixed order. If 日勤, 早出 and 遅出 had
            // Ids 1, 2 and 3, idsDHO would be "1,2,3". None of the ward lists includes 公休.
            string idsDHO = $"{shiftNikkin.Id},{shiftHayade.Id},{shiftOsode.Id}";       // 日・早・遅
            string idsDHYA = $"{shiftNikkin.Id},{shiftHayade.Id},{shiftYakin.Id},{shiftAke.Id}"; // 日・早・夜・明
            string idsDHOYA = $"{shiftNikkin.Id},{shiftHayade.Id},{shiftOsode.Id},{shiftYakin.Id},{shiftAke.Id}"; // 全て

            // ② 部署
            var dept = new Department
            {
                Name = "サンプル病棟（夜勤ありお試し）",
                Description = "夜勤・明け・早出・遅出・日勤・公休を含む24時間体制の本格病棟サンプルです。",
                SortOrder = 0
            };
            db.Departments.Add(dept);
            // Saved at once so the dept.Id read on the next line is the stored key that every ward
            // row below uses.
            db.SaveChanges();
            int deptId = dept.Id;

            // ③ 当月±1ヶ月の公休枠を登録
            db.DepartmentMonthlyHolidays.Add(new DepartmentMonthlyHoliday { DepartmentId = deptId, Year = prevMonth.Year, Month = prevMonth.Month, HolidayCount = 10 });
            // Each of the three months gets its own row, keyed by department, year and month, with
            // a HolidayCount of 10.
            db.DepartmentMonthlyHolidays.Add(new DepartmentMonthlyHoliday { DepartmentId = deptId, Year = curYear, Month = curMonth, HolidayCount = 10 });
            db.DepartmentMonthlyHolidays.Add(new DepartmentMonthlyHoliday { DepartmentId = deptId, Year = nextMonth.Year, Month = nextMonth.Month, HolidayCount = 10 });

            // ④ スタッフ 20名
            //   ・リーダー×3
            //   ・夜勤回数のグループ: 夜勤可 / 夜勤２回 / 夜勤６回 / 土曜夜勤
            //   ・日勤のみ×1名
            var staffData = new[]
            {
                ("吉田 結衣",   "リーダー,ベテラン", idsDH),
                ("山田 颯太",   "リーダー,夜勤可,ベテラン", idsDHOYA),
                ("佐々木 葵",   "リーダー,夜勤２回,ベテラン", idsDHOYA),
                ("山口 陽葵",   "夜勤可,土曜夜勤,ベテラン", idsDHYA),
                ("斎藤 蓮",     "夜勤６回,ベテラン", idsDHOYA),
                ("松本 凛",     "夜勤２回,ベテラン", idsDHOYA),
                ("井上 悠真",   "夜勤６回", idsDHOYA),
                ("木村 美桜",   "",         shiftNikkin.Id.ToString()),
                ("林 健太",     "",         idsDHO),
                ("清水 結菜",   "",         idsDHO),
                ("山崎 翼",     "夜勤可",   idsDHOYA),
                ("森 咲良",     "夜勤可",   idsDHOYA),
                ("池田 拓海",   "夜勤可",   idsDHOYA),
                ("橋本 琴音",   "夜勤可",   idsDHOYA),
                ("阿部 大翔",   "夜勤可",   idsDHOYA),
                ("石川 芽依",   "夜勤可",   idsDHOYA),
                ("山内 陸",     "夜勤可",   idsDHOYA),
                ("中島 彩花",   "夜勤可",   idsDHOYA),
                ("前田 湊",     "夜勤可",   idsDHOYA),
                ("藤田 莉子",   "夜勤可,ベテラン", idsDHOYA),
            };

            // Staff are built in array order. Index i gets StaffNumber NS followed by i+1 padded
            // to three digits (i = 0 gives NS001, i = 19 gives NS020) and SortOrder i+1, so
            // reordering staffData renumbers the staff.
            var staffList = new List<Staff>();
            for (int i = 0; i < staffData.Length; i++)
            {
                // Each tuple holds a name, comma-separated role tags, and allowed shift Ids. The
                // limit and constraint rules below match on those role tags.
                var (name, roles, allowedIds) = staffData[i];
                // CustomHolidayCount is left null here, whereas the day-only department sets it to
                // 10.
                staffList.Add(new Staff
                {
                    StaffNumber = $"NS{(i + 1):D3}",
                    Name = name,
                    DepartmentId = deptId,
                    Roles = roles,
                    CustomHolidayCount = null, // 全員デフォルト
                    AllowedShiftTypeIds = allowedIds,
                    SortOrder = i + 1
                });
            }
            db.Staffs.AddRange(staffList);
            // Staff are saved before the demand and rule rows because the combination rules below
            // take their Ids from staffList.
            db.SaveChanges();

            // ⑤ 需要設定（各勤務区分の最小・最大人数）
            // 夜勤: 毎日2名
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat,Sun,Holiday", TargetShiftTypeIds = shiftYakin.Id.ToString(), MinCount = 2, MaxCount = 2, RequiredRoles = string.Empty, Priority = 10 });
            // 明け: 毎日2名
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat,Sun,Holiday", TargetShiftTypeIds = shiftAke.Id.ToString(), MinCount = 2, MaxCount = 2, RequiredRoles = string.Empty, Priority = 10 });
            // 早出: 毎日1名
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat,Sun,Holiday", TargetShiftTypeIds = shiftHayade.Id.ToString(), MinCount = 1, MaxCount = 1, RequiredRoles = string.Empty, Priority = 10 });
            // 遅出: 毎日1名
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat,Sun,Holiday", TargetShiftTypeIds = shiftOsode.Id.ToString(), MinCount = 1, MaxCount = 1, RequiredRoles = string.Empty, Priority = 10 });
            // 日勤: 平日7〜10名
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Mon,Tue,Wed,Thu,Fri", TargetShiftTypeIds = shiftNikkin.Id.ToString(), MinCount = 7, MaxCount = 10, RequiredRoles = string.Empty, Priority = 10 });
            // 土日祝の日勤は5〜8名
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Sat,Sun,Holiday", TargetShiftTypeIds = shiftNikkin.Id.ToString(), MinCount = 5, MaxCount = 8, RequiredRoles = string.Empty, Priority = 10 });
            // リーダーは毎日日勤に1名以上
            db.ShiftDemands.Add(new ShiftDemand { DepartmentId = deptId, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat,Sun,Holiday", TargetShiftTypeIds = shiftNikkin.Id.ToString(), RequiredRoles = "リーダー", MinCount = 1, MaxCount = 10, Priority = 10 });

            // ⑥ 制約ルール
            // 遅出の連続回避
            db.ShiftSequenceConstraintRules.Add(new ShiftSequenceConstraintRule
            {
                DepartmentId = deptId,
                TargetRole = "全員",
                ShiftTypeId1 = shiftOsode.Id,
                ShiftTypeId2 = null,
                AvoidConsecutiveCount = 2,
                AvoidPriority = 5,
                NgConsecutiveCount = 3,
                NgPriority = 10,
                Description = "遅出は2連続まで回避、3連続は絶対NG",
            });

            // 早出の連続回避
            db.ShiftSequenceConstraintRules.Add(new ShiftSequenceConstraintRule
            {
                DepartmentId = deptId,
                TargetRole = string.Empty,
                ShiftTypeId1 = shiftHayade.Id,
                ShiftTypeId2 = null,
                AvoidConsecutiveCount = 2,
                AvoidPriority = 5,
                NgConsecutiveCount = 3,
                NgPriority = 10,
                Description = string.Empty,
            });

            // 夜勤+明けの連続回避
            db.ShiftSequenceConstraintRules.Add(new ShiftSequenceConstraintRule
            {
                DepartmentId = deptId,
                TargetRole = string.Empty,
                ShiftTypeId1 = shiftYakin.Id,
                ShiftTypeId2 = shiftAke.Id,
                AvoidConsecutiveCount = 2,
                AvoidPriority = 5,
                NgConsecutiveCount = 3,
                NgPriority = 10,
                Description = string.Empty,
            });

            // NextDayルール（夜勤の翌日は必ず明け）
            db.ShiftNextDayRules.Add(new ShiftNextDayRule
            {
                DepartmentId = deptId,
                TargetRole = "全員",
                PrecedingShiftTypeId = shiftYakin.Id,
                RequiredNextShiftTypeId = shiftAke.Id,
                RequiredNextShiftTypeIds = string.Empty,
                IsForbidden = false,
                Priority = 10,
                Description = "夜勤の翌日は必ず明け",
            });

            // NextDayルール（明けの翌日は公休）
            db.ShiftNextDayRules.Add(new ShiftNextDayRule
            {
                DepartmentId = deptId,
                TargetRole = string.Empty,
                PrecedingShiftTypeId = shiftAke.Id,
                RequiredNextShiftTypeId = shiftKokyu.Id,
                RequiredNextShiftTypeIds = string.Empty,
                IsForbidden = false,
                Priority = 1, // 低い優先度
                Description = string.Empty,
            });

            // ⑦ 組み合わせルール
            var s6 = staffList[6];
            // These picks are positional. Index 6 is the seventh tuple (tag 夜勤６回), and indexes 10
            // and 12 are the eleventh and thirteenth (tag 夜勤可). Editing the order of staffData
            // changes which staff these rules bind.
            var s10 = staffList[10];
            var s12 = staffList[12];
            // Both sides are of type "Staff" with empty role fields, so this rule names two
            // specific people who should avoid sharing 夜勤.
            db.CombinationRules.Add(new CombinationRule { DepartmentId = deptId, TargetTypeA = "Staff", StaffIdA = s6.Id, RoleA = string.Empty, TargetTypeB = "Staff", StaffIdB = s10.Id, RoleB = string.Empty, ConstraintType = "AvoidTogether", ShiftTypeId = shiftYakin.Id, Priority = 9, });
            // Side B is of type "Role", so StaffIdB is 0 and RoleB carries the tag: staffList[12]
            // should work 夜勤 together with someone tagged ベテラン.
            db.CombinationRules.Add(new CombinationRule { DepartmentId = deptId, TargetTypeA = "Staff", StaffIdA = s12.Id, RoleA = string.Empty, TargetTypeB = "Role", StaffIdB = 0, RoleB = "ベテラン", ConstraintType = "RequireTogether", ShiftTypeId = shiftYakin.Id, Priority = 9, });

            // 土曜夜勤グループは土曜の夜勤（日曜の明け）のみ可
            db.StaffShiftConstraints.Add(new StaffShiftConstraint { TargetRole = "土曜夜勤", ShiftTypeId = shiftYakin.Id, IsAllowed = false, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sun" });
            // Disallowing 夜勤 on every day except Sat, and 明け on every day except Sun, leaves the
            // 土曜夜勤 tag only a Saturday night followed by a Sunday 明け.
            db.StaffShiftConstraints.Add(new StaffShiftConstraint { TargetRole = "土曜夜勤", ShiftTypeId = shiftAke.Id, IsAllowed = false, ApplyDays = "Mon,Tue,Wed,Thu,Fri,Sat" });

            // ⑧ 制限ルール
            // 回数制限
            db.StaffShiftLimitRules.Add(new StaffShiftLimitRule { DepartmentId = deptId, ShiftTypeId = shiftYakin.Id, MinCount = 0, MaxCount = 4, Priority = 5, TargetSkill = "夜勤可", MaxConsecutiveDays = 99, MinConsecutiveDays = 1, MaxConsecutiveSets = 99 });
            // Each row bounds 夜勤 counts for one tag: 夜勤可 0 to 4, 夜勤２回 1 to 2, 夜勤６回 exactly 6, 土曜夜勤
            // 2 to 3. The priorities are 5, 7, 6 and 5, and the consecutive maximums are set high
            // at 99.
            db.StaffShiftLimitRules.Add(new StaffShiftLimitRule { DepartmentId = deptId, ShiftTypeId = shiftYakin.Id, MinCount = 1, MaxCount = 2, Priority = 7, TargetSkill = "夜勤２回", MaxConsecutiveDays = 99, MinConsecutiveDays = 1, MaxConsecutiveSets = 99 });
            db.StaffShiftLimitRules.Add(new StaffShiftLimitRule { DepartmentId = deptId, ShiftTypeId = shiftYakin.Id, MinCount = 6, MaxCount = 6, Priority = 6, TargetSkill = "夜勤６回", MaxConsecutiveDays = 99, MinConsecutiveDays = 1, MaxConsecutiveSets = 99 });
            db.StaffShiftLimitRules.Add(new StaffShiftLimitRule { DepartmentId = deptId, ShiftTypeId = shiftYakin.Id, MinCount = 2, MaxCount = 3, Priority = 5, TargetSkill = "土曜夜勤", MaxConsecutiveDays = 99, MinConsecutiveDays = 1, MaxConsecutiveSets = 99 });

            // 連続勤務・休日制限
            db.ConsecutiveLimitRules.Add(new ConsecutiveLimitRule { DepartmentId = deptId, MaxConsecutiveWorkDays = 5, MinConsecutiveWorkDays = 1, MaxConsecutiveHolidayDays = 2, MinConsecutiveHolidayDays = 1, Priority = 5 });

            // ---------------------------------------------------------------
            // サンプル部署2: サンプル部署（日勤のみ）
            // ---------------------------------------------------------------
            var dept2 = new Department
            {
                Name = "サンプル部署（日勤のみ）",
                Description = "日勤と公休中心のシンプルな10名部署です。",
                SortOrder = 0
            };
            db.Departments.Add(dept2);
            // Besides the second department, this save also flushes every ward demand, sequence
            // rule, next-day rule, combination rule, constraint and limit rule added after the
            // staff save.
            db.SaveChanges();
            int dept2Id = dept2.Id;

            // 部署2の当月±1ヶ月の公休枠
            db.DepartmentMonthlyHolidays.Add(new DepartmentMonthlyHoliday { DepartmentId = dept2Id, Year = prevMonth.Year, Month = prevMonth.Month, HolidayCount = 10 });
            // Same three monthly quotas of 10, using the year values computed for prevMonth and
            // nextMonth at the top.
            db.DepartmentMonthlyHolidays.Add(new DepartmentMonthlyHoliday { DepartmentId = dept2Id, Year = curYear, Month = curMonth, HolidayCount = 10 });
            db.DepartmentMonthlyHolidays.Add(new DepartmentMonthlyHoliday { DepartmentId = dept2Id, Year = nextMonth.Year, Month = nextMonth.Month, HolidayCount = 10 });

            // 部署2のスタッフ（10名）
            string idsD2 = $"{shiftNikkin.Id},{shiftKokyu.Id}";
            // Unlike the ward, every staff member here is allowed both 日勤 and 公休 through idsD2.
            // The role tags are 課長, リーダー or 一般.
            var staffData2 = new[]
            {
                ("高橋 誠一", "課長",    idsD2),
                ("鈴木 麻衣", "リーダー", idsD2),
                ("田中 翔太", "一般",    idsD2),
                ("佐藤 優奈", "一般",    idsD2),
                ("渡辺 健司", "一般",    idsD2),
                ("伊藤 菜々美","一般",   idsD2),
                ("中村 亮太", "一般",    idsD2),
                ("小林 詩織", "一般",    idsD2),
                ("加藤 駿",   "一般",    idsD2),
                ("吉田 美咲", "一般",    idsD2),
            };

            // Numbers run from S001 to S010, and each staff member gets an explicit
            // CustomHolidayCount of 10 instead of null.
            var staffList2 = new List<Staff>();
            for (int i = 0; i < staffData2.Length; i++)
            {
                var (name, roles, allowedIds) = staffData2[i];
                staffList2.Add(new Staff
                {
                    StaffNumber = $"S{(i + 1):D3}",
                    Name = name,
                    DepartmentId = dept2Id,
                    Roles = roles,
                    CustomHolidayCount = 10,
                    AllowedShiftTypeIds = allowedIds,
                    SortOrder = i + 1
                });
            }
            // These staff are not saved here. They, the Saturday demand, the Sun/Holiday rest rule
            // and the 日勤 fairness rule are persisted together by the final SaveChanges, since none
            // of those rows uses a staff Id.
            db.Staffs.AddRange(staffList2);

            // 部署2の要件定義: 毎週土曜日3名配置
            db.ShiftDemands.Add(new ShiftDemand
            {
                DepartmentId = dept2Id,
                ApplyDays = "Sat",
                TargetShiftTypeIds = shiftNikkin.Id.ToString(),
                MinCount = 3,
                MaxCount = 3,
                RequiredRoles = string.Empty,
                Priority = 10
            });

            // 全員休日ルール（日曜・祝日は休み）
            db.AllStaffHolidayRules.Add(new AllStaffHolidayRule { DepartmentId = dept2Id, DayPattern = "Sun,Holiday" });

            // 公平性ルール（日勤回数）
            db.FairnessRules.Add(new FairnessRule
            {
                DepartmentId = dept2Id,
                RuleType = "ShiftTypeCount",
                ShiftTypeId = shiftNikkin.Id,
                Priority = 5,
                TargetRole = string.Empty,
            });

            db.SaveChanges();

            // Only the ward's Id is returned; the day-only department's Id is not passed back to
            // the caller.
            return deptId;
        }

        /// <summary>
        /// 勤務区分を名前で取得、なければ作成して返す。
        /// </summary>
        private static ShiftType GetOrCreateShiftType(
            FineShiftDbContext db,
            string name,
            string abbrev,
            string color,
            string textColor,
            bool isWorking,
            int startHours,       // 勤務開始時刻（時）
            int sortOrder)
        {
            // Matches on the exact Name after loading every ShiftType row into memory. With
            // duplicate names the first one found wins.
            var existing = db.ShiftTypes.ToList().FirstOrDefault(s => s.Name == name);
            if (existing != null) return existing;

            // New types created here are full-day, with empty strings for both the
            // allowed-department list and the forbidden next-day list.
            var shift = new ShiftType
            {
                Name = name,
                Abbreviation = abbrev,
                ColorCode = color,
                TextColorCode = textColor,
                IsWorkingShift = isWorking,
                IsHalfDay = false,
                StartTimeHours = startHours,
                AllowedDepartmentIds = string.Empty,
                ForbiddenNextDayShiftTypeIds = string.Empty,
                SortOrder = sortOrder,
            };
            db.ShiftTypes.Add(shift);
            // Saved immediately so the returned object carries its Id, which the caller embeds in
            // allowed-Id strings and rule keys.
            db.SaveChanges();
            return shift;
        }
    }
}
