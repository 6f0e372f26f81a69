#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Inspection.Manager.Migrations
{
    /// <inheritdoc />
    public partial class InitialCommit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Checksheets, AssociatedDevices and Documents tables must already exist, because
            // these foreign keys reference them.
            migrationBuilder.CreateTable(
                name: "AssociatedDeviceChecksheet",
                columns: table => new
                {
                    ChecksheetsId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssociatedDevicesCertificate = table.Column<long>(type: "INTEGER", nullable: false),
                    AssociatedDevicesCatalogId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key spans all three columns, so a checksheet links to a given device at
                    // most once; inserting the same link again fails.
                    table.PrimaryKey("PK_AssociatedDeviceChecksheet", x => new { x.ChecksheetsId, x.AssociatedDevicesCertificate, x.AssociatedDevicesCatalogId });
                    // Deleting an associated device removes its link rows. The device is matched
                    // on certificate and catalog id together.
                    table.ForeignKey(
                        name: "FK_AssociatedDeviceChecksheet_AssociatedDevices_AssociatedDevicesCertificate_AssociatedDevicesCatalogId",
                        columns: x => new { x.AssociatedDevicesCertificate, x.AssociatedDevicesCatalogId },
                        principalTable: "AssociatedDevices",
                        principalColumns: new[] { "Certificate", "CatalogId" },
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a checksheet removes its device links.
                    table.ForeignKey(
                        name: "FK_AssociatedDeviceChecksheet_Checksheets_ChecksheetsId",
                        column: x => x.ChecksheetsId,
                        principalTable: "Checksheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ChecksheetDocument",
                columns: table => new
                {
                    ChecksheetId = table.Column<string>(type: "TEXT", nullable: false),
                    DocumentsId = table.Column<long>(type: "INTEGER", nullable: false),
                    DocumentsWorkpackId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // A document is identified by Id and WorkpackId together, so the same document
                    // Id under two workpacks gives two separate link rows.
                    table.PrimaryKey("PK_ChecksheetDocument", x => new { x.ChecksheetId, x.DocumentsId, x.DocumentsWorkpackId });
                    // Deleting a checksheet removes its document links.
                    table.ForeignKey(
                        name: "FK_ChecksheetDocument_Checksheets_ChecksheetId",
                        column: x => x.ChecksheetId,
                        principalTable: "Checksheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a document removes its checksheet links.
                    table.ForeignKey(
                        name: "FK_ChecksheetDocument_Documents_DocumentsId_DocumentsWorkpackId",
                        columns: x => new { x.DocumentsId, x.DocumentsWorkpackId },
                        principalTable: "Documents",
                        principalColumns: new[] { "Id", "WorkpackId" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
