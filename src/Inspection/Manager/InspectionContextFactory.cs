/*
 * Supplies EF Core design-time tooling, such as migrations, with an InspectionContext on a SQLite
 * file; the args passed in are not used.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace LorraTix.Inspection.Manager
{
    public class InspectionContextFactory : IDesignTimeDbContextFactory<InspectionContext>
    {
        public InspectionContext CreateDbContext(string[] args)
        {
            // This is a bare relative path, so the database file is resolved against the current
            // working directory of the process that runs the tooling.
            var dbPath = "inspection.db";

            var optionsBuilder = new DbContextOptionsBuilder<InspectionContext>();
            optionsBuilder.UseSqlite($"Data Source={dbPath}");

            return new InspectionContext(optionsBuilder.Options);
        }
    }
}
