/*
 * Forwards sample-department seeding to the infrastructure seeder and returns the department id it
 * gives back.
 */
using FineShift.Infrastructure.Data;

namespace FineShift.UI
{
    /// <summary>
    /// テストやサンプル作成ロジックをサービス層または UI 層で再利用するためのシード呼び出しラッパー
    /// </summary>
    public static class SampleDataSeeder
    {
        public static int SeedSampleDepartment(FineShiftDbContext db)
        {
            return FineShift.Infrastructure.Services.SampleDataSeeder.SeedSampleDepartment(db);
        }
    }
}
