/*
 * Rolls back the schema by dropping eleven tables in the migration's Down step, which Entity
 * Framework Core runs when this migration is reverted. Each DropTable call is queued on the
 * builder and runs in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Inspection.Manager.Migrations
{
    /// <inheritdoc />
    public partial class InitialCommit : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A table that another table's foreign key points to can't be dropped first, so any
            // new drop of a referencing table belongs above the table it references.
            migrationBuilder.DropTable(
                name: "AdhdDetails");

            migrationBuilder.DropTable(
                name: "AssociatedDeviceChecksheet");

            migrationBuilder.DropTable(
                name: "ChecksheetDocument");

            migrationBuilder.DropTable(
                name: "DataFields");

            migrationBuilder.DropTable(
                name: "Photos");

            migrationBuilder.DropTable(
                name: "AssociatedDevices");

            migrationBuilder.DropTable(
                name: "Documents");

            migrationBuilder.DropTable(
                name: "ChecksheetSections");

            migrationBuilder.DropTable(
                name: "InspectionQuestions");

            migrationBuilder.DropTable(
                name: "Checksheets");

            // Dropped last, after every other table in this list.
            migrationBuilder.DropTable(
                name: "Catalogs");
        }
    }
}
