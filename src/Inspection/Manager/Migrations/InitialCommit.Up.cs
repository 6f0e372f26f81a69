/*
 * Builds the initial database schema with Entity Framework Core's MigrationBuilder: eleven tables
 * with their primary and foreign keys, then ten indexes on foreign-key columns. Catalogs is the
 * root. Checksheets, AdhdDetails and Photos point at it, and each checksheet in turn owns
 * sections, data fields, photos and two join tables that link it to devices and documents. Every
 * table a foreign key names is created before the table holding that key, and the indexes come
 * last, once all tables exist. Columns use the SQLite storage names TEXT, INTEGER and REAL, so
 * Guid, DateTime and string values are stored as TEXT and bool values as INTEGER 0 or 1. Nullable
 * reference checking is off for the file, so database nullability comes only from each column's
 * nullable argument.
 */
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
            // AssociatedDevices carries a CatalogId but has no foreign key to Catalogs. The
            // database therefore never checks that the catalog exists, and deleting a catalog does
            // not delete its devices. Every column except the two key columns is nullable.
            migrationBuilder.CreateTable(
                name: "AssociatedDevices",
                columns: table => new
                {
                    CatalogId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Certificate = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Manufacturer = table.Column<string>(type: "TEXT", nullable: true),
                    Model = table.Column<string>(type: "TEXT", nullable: true),
                    ExRating = table.Column<string>(type: "TEXT", nullable: true),
                    Group = table.Column<string>(type: "TEXT", nullable: true),
                    Tmax = table.Column<string>(type: "TEXT", nullable: true),
                    Ip = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the pair (Certificate, CatalogId), so one certificate can be
                    // stored once per catalog. Certificate "A" under two different CatalogId
                    // values gives two rows, but a second row with the same certificate and
                    // catalog is rejected.
                    table.PrimaryKey("PK_AssociatedDevices", x => new { x.Certificate, x.CatalogId });
                });

            // Catalogs is the principal table for the foreign keys in AdhdDetails, Checksheets and
            // Photos, so it must be created before them. The MetaData_ and Project_ column groups
            // hold two nested values inline in the catalog row, following the Owner_Property
            // column naming. All of these columns are NOT NULL, so a catalog row cannot be
            // inserted without a full metadata and project set.
            migrationBuilder.CreateTable(
                name: "Catalogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    WorkpackPath = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: true),
                    MetaData_CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    MetaData_CreatedDt = table.Column<string>(type: "TEXT", nullable: false),
                    MetaData_Type = table.Column<string>(type: "TEXT", nullable: false),
                    MetaData_Version = table.Column<string>(type: "TEXT", nullable: false),
                    MetaData_AppVersion = table.Column<string>(type: "TEXT", nullable: false),
                    MetaData_Timestamp = table.Column<double>(type: "REAL", nullable: false),
                    Project_Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Project_GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    Project_Name = table.Column<string>(type: "TEXT", nullable: false),
                    Project_JobNo = table.Column<string>(type: "TEXT", nullable: false),
                    Project_Description = table.Column<string>(type: "TEXT", nullable: false),
                    Project_Client = table.Column<string>(type: "TEXT", nullable: false),
                    Project_StandardsFramework = table.Column<int>(type: "INTEGER", nullable: false),
                    Project_IqsId = table.Column<int>(type: "INTEGER", nullable: false),
                    Project_IqsDescription = table.Column<string>(type: "TEXT", nullable: false),
                    Project_IqsHash = table.Column<string>(type: "TEXT", nullable: false),
                    IqsId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a Catalogs row cascades through three foreign keys
                    // (AdhdDetails.CatalogId, Checksheets.WorkpackId and Photos.WorkpackId). From
                    // Checksheets the deletion continues into the join tables, sections, data
                    // fields and photos declared below.
                    table.PrimaryKey("PK_Catalogs", x => x.Id);
                });

            // Like AssociatedDevices, Documents has no foreign key: WorkpackId is part of its key
            // but is not checked against Catalogs. Every column is NOT NULL, so an insert must
            // supply a string, possibly empty, for each one.
            migrationBuilder.CreateTable(
                name: "Documents",
                columns: table => new
                {
                    WorkpackId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    NoIssued = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    DispLink = table.Column<string>(type: "TEXT", nullable: false),
                    Filename = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // With the key (Id, WorkpackId), a document Id is unique only within one
                    // WorkpackId, and the same Id under two workpacks gives two rows. For this
                    // reason ChecksheetDocument refers to both columns together.
                    table.PrimaryKey("PK_Documents", x => new { x.Id, x.WorkpackId });
                });

            // InspectionQuestions has no foreign keys of its own, so its position in the order
            // depends only on DataFields, which refers to it and is created later. Every column is
            // NOT NULL, including the integer DustGas, Prot* and PriorityZ* columns, so each row
            // must carry a number for each of them.
            migrationBuilder.CreateTable(
                name: "InspectionQuestions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IqsId = table.Column<int>(type: "INTEGER", nullable: false),
                    InspectionsId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    TemplateRev = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemNo = table.Column<int>(type: "INTEGER", nullable: false),
                    Inspection = table.Column<string>(type: "TEXT", nullable: false),
                    InspGrade = table.Column<string>(type: "TEXT", nullable: false),
                    Segment = table.Column<string>(type: "TEXT", nullable: false),
                    DustGas = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtD = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtE = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtNr = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtN = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtI = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtM = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtT = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtDip = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtP = table.Column<int>(type: "INTEGER", nullable: false),
                    ExGroup = table.Column<string>(type: "TEXT", nullable: false),
                    ExGroupLabel = table.Column<string>(type: "TEXT", nullable: false),
                    Prefill = table.Column<string>(type: "TEXT", nullable: false),
                    Prefills = table.Column<string>(type: "TEXT", nullable: false),
                    PriorityZ0 = table.Column<int>(type: "INTEGER", nullable: false),
                    PriorityZ1 = table.Column<int>(type: "INTEGER", nullable: false),
                    PriorityZ2 = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the Guid Id only. IqsId, InspectionsId, ProjectId and ItemNo are
                    // plain columns with no index in this migration, so filtering on them reads
                    // the whole table.
                    table.PrimaryKey("PK_InspectionQuestions", x => x.Id);
                });

            // AdhdDetails is created after Catalogs because its CatalogId foreign key names that
            // table. AdhdType is declared with maxLength 13, but its column type is plain TEXT,
            // which SQLite does not limit, so only the model keeps that length.
            migrationBuilder.CreateTable(
                name: "AdhdDetails",
                columns: table => new
                {
                    DefectsId = table.Column<int>(type: "INTEGER", nullable: false),
                    CatalogId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Comment = table.Column<string>(type: "TEXT", nullable: true),
                    CommentInsp = table.Column<string>(type: "TEXT", nullable: true),
                    CommentPrefill = table.Column<string>(type: "TEXT", nullable: true),
                    DossierId = table.Column<string>(type: "TEXT", nullable: true),
                    Priority = table.Column<string>(type: "TEXT", nullable: false),
                    ActionedDt = table.Column<string>(type: "TEXT", nullable: false),
                    ItemNo = table.Column<string>(type: "TEXT", nullable: false),
                    ActionType = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    IsRemoved = table.Column<bool>(type: "INTEGER", nullable: false),
                    AdhdType = table.Column<string>(type: "TEXT", maxLength: 13, nullable: false)
                },
                constraints: table =>
                {
                    // With the key (DefectsId, CatalogId), a DefectsId can recur across catalogs
                    // but appears at most once per catalog. CatalogId is the second key column, so
                    // the key cannot serve lookups by catalog alone; that is why
                    // IX_AdhdDetails_CatalogId is created below.
                    table.PrimaryKey("PK_AdhdDetails", x => new { x.DefectsId, x.CatalogId });
                    // Cascade: deleting a Catalogs row also deletes every AdhdDetails row whose
                    // CatalogId matches it.
                    table.ForeignKey(
                        name: "FK_AdhdDetails_Catalogs_CatalogId",
                        column: x => x.CatalogId,
                        principalTable: "Catalogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Checksheets links to its catalog through WorkpackId; it has no column named
            // CatalogId. CreatedAt is required while InspectedOn is nullable, and both are
            // DateTime values stored as TEXT. DossierId is a 64-bit integer.
            // AssociatedDevicesHistory and the other text columns are NOT NULL.
            migrationBuilder.CreateTable(
                name: "Checksheets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BlankCsId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DossierId = table.Column<long>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    InspectionType = table.Column<string>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectGroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    Grade = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ProtectionType = table.Column<string>(type: "TEXT", nullable: false),
                    Filename = table.Column<string>(type: "TEXT", nullable: false),
                    TagNo = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Area = table.Column<string>(type: "TEXT", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsTransferred = table.Column<bool>(type: "INTEGER", nullable: false),
                    InspectedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    AssociatedDevicesHistory = table.Column<string>(type: "TEXT", nullable: false),
                    WorkpackId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the Guid that the device and document join tables, ChecksheetSections
                    // and Photos all refer to.
                    table.PrimaryKey("PK_Checksheets", x => x.Id);
                    // Deleting a catalog removes its checksheets, and each removed checksheet then
                    // triggers the cascades declared on the tables below.
                    table.ForeignKey(
                        name: "FK_Checksheets_Catalogs_WorkpackId",
                        column: x => x.WorkpackId,
                        principalTable: "Catalogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table for the many-to-many link between checksheets and associated devices.
            // Each row pairs one checksheet with one device, and the device is named by both parts
            // of its composite key. This table must follow AssociatedDevices and Checksheets.
            migrationBuilder.CreateTable(
                name: "AssociatedDeviceChecksheet",
                columns: table => new
                {
                    ChecksheetsId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AssociatedDevicesCertificate = table.Column<string>(type: "TEXT", nullable: false),
                    AssociatedDevicesCatalogId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The three-column key stops the same device from being linked to the same
                    // checksheet twice. ChecksheetsId is the leading column, so lookups by
                    // checksheet use the key, while lookups by device need the index created
                    // further down.
                    table.PrimaryKey("PK_AssociatedDeviceChecksheet", x => new { x.ChecksheetsId, x.AssociatedDevicesCertificate, x.AssociatedDevicesCatalogId });
                    // The foreign key pairs the two columns with the principal key (Certificate,
                    // CatalogId) in the same order, so a pair that matches no device row is
                    // rejected. Deleting a device removes its link rows but leaves the checksheets
                    // in place.
                    table.ForeignKey(
                        name: "FK_AssociatedDeviceChecksheet_AssociatedDevices_AssociatedDevicesCertificate_AssociatedDevicesCatalogId",
                        columns: x => new { x.AssociatedDevicesCertificate, x.AssociatedDevicesCatalogId },
                        principalTable: "AssociatedDevices",
                        principalColumns: new[] { "Certificate", "CatalogId" },
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a checksheet removes its device link rows but leaves the
                    // AssociatedDevices rows in place.
                    table.ForeignKey(
                        name: "FK_AssociatedDeviceChecksheet_Checksheets_ChecksheetsId",
                        column: x => x.ChecksheetsId,
                        principalTable: "Checksheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table linking checksheets to documents, with the same layout as the device
            // join. A document is named by its (Id, WorkpackId) pair, so both columns are stored.
            migrationBuilder.CreateTable(
                name: "ChecksheetDocument",
                columns: table => new
                {
                    ChecksheetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentsId = table.Column<string>(type: "TEXT", nullable: false),
                    DocumentsWorkpackId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // ChecksheetId leads the key, which serves lookups by checksheet. The same
                    // document cannot be linked to the same checksheet twice.
                    table.PrimaryKey("PK_ChecksheetDocument", x => new { x.ChecksheetId, x.DocumentsId, x.DocumentsWorkpackId });
                    // Deleting a checksheet removes only its document link rows.
                    table.ForeignKey(
                        name: "FK_ChecksheetDocument_Checksheets_ChecksheetId",
                        column: x => x.ChecksheetId,
                        principalTable: "Checksheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The two-column foreign key matches the Documents key order (Id, WorkpackId).
                    // Deleting a document removes its links to checksheets.
                    table.ForeignKey(
                        name: "FK_ChecksheetDocument_Documents_DocumentsId_DocumentsWorkpackId",
                        columns: x => new { x.DocumentsId, x.DocumentsWorkpackId },
                        principalTable: "Documents",
                        principalColumns: new[] { "Id", "WorkpackId" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Sections form a tree. A section hangs off a checksheet through ChecksheetId, off a
            // parent section through OwnedById, or both, because both columns are nullable. The
            // schema also allows a row with both set to null, and neither cascade below reaches
            // such a row.
            migrationBuilder.CreateTable(
                name: "ChecksheetSections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChecksheetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ItemNo = table.Column<int>(type: "INTEGER", nullable: false),
                    FieldName = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    InputType = table.Column<string>(type: "TEXT", nullable: false),
                    FieldsHistory = table.Column<string>(type: "TEXT", nullable: false),
                    IsAdditional = table.Column<bool>(type: "INTEGER", nullable: false),
                    OwnedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Both ChecksheetId and OwnedById get their own index below, because neither
                    // is the leading key column.
                    table.PrimaryKey("PK_ChecksheetSections", x => x.Id);
                    // This foreign key points back at this same table. Deleting a section deletes
                    // its child sections, then their children, all the way down the tree, and each
                    // deleted section also takes its DataFields rows with it.
                    table.ForeignKey(
                        name: "FK_ChecksheetSections_ChecksheetSections_OwnedById",
                        column: x => x.OwnedById,
                        principalTable: "ChecksheetSections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a checksheet deletes the sections that name it directly. Nested
                    // sections whose ChecksheetId is null are removed through the OwnedById
                    // cascade from their parent instead.
                    table.ForeignKey(
                        name: "FK_ChecksheetSections_Checksheets_ChecksheetId",
                        column: x => x.ChecksheetId,
                        principalTable: "Checksheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Photos stores several entity types in one table, and Discriminator names the type of
            // each row. Its maxLength 21 has the same unenforced TEXT caveat as AdhdType. Other1,
            // Other2, IsDeleted and ChecksheetId are nullable because rows of types without those
            // properties leave them null.
            migrationBuilder.CreateTable(
                name: "Photos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkpackId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Comment = table.Column<string>(type: "TEXT", nullable: false),
                    Filename = table.Column<string>(type: "TEXT", nullable: false),
                    TakenDt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Discriminator = table.Column<string>(type: "TEXT", maxLength: 21, nullable: false),
                    Other1 = table.Column<string>(type: "TEXT", nullable: true),
                    Other2 = table.Column<string>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: true),
                    ChecksheetId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Id leads the key (Id, WorkpackId), so lookups by workpack cannot use the key
                    // and rely on IX_Photos_WorkpackId below.
                    table.PrimaryKey("PK_Photos", x => new { x.Id, x.WorkpackId });
                    // Every photo belongs to a catalog, and deleting that catalog deletes the
                    // photo directly.
                    table.ForeignKey(
                        name: "FK_Photos_Catalogs_WorkpackId",
                        column: x => x.WorkpackId,
                        principalTable: "Catalogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A photo may also belong to a checksheet. Deleting the checksheet deletes the
                    // photo, so a photo with a checksheet can be reached from its catalog both
                    // directly and through Checksheets.
                    table.ForeignKey(
                        name: "FK_Photos_Checksheets_ChecksheetId",
                        column: x => x.ChecksheetId,
                        principalTable: "Checksheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DataFields is created last because it refers to both ChecksheetSections and
            // InspectionQuestions. Every text column here is NOT NULL, including the three history
            // columns. LastUpdate and the two foreign-key columns are the only nullable ones.
            migrationBuilder.CreateTable(
                name: "DataFields",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FieldName = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    InitialValue = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    ValueHistory = table.Column<string>(type: "TEXT", nullable: false),
                    InputType = table.Column<string>(type: "TEXT", nullable: false),
                    DataType = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Comment = table.Column<string>(type: "TEXT", nullable: false),
                    CommentHistory = table.Column<string>(type: "TEXT", nullable: false),
                    ItemNo = table.Column<int>(type: "INTEGER", nullable: false),
                    ColSpan = table.Column<int>(type: "INTEGER", nullable: false),
                    Editable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsHidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    DropdownValue = table.Column<string>(type: "TEXT", nullable: false),
                    LastUpdate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DropdownValueHistory = table.Column<string>(type: "TEXT", nullable: false),
                    InspectionQuestionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChecksheetSectionId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Both foreign-key columns are indexed separately below, since the key is the
                    // Guid Id alone.
                    table.PrimaryKey("PK_DataFields", x => x.Id);
                    // Deleting a section deletes its data fields. A field with a null
                    // ChecksheetSectionId is not reached by this cascade.
                    table.ForeignKey(
                        name: "FK_DataFields_ChecksheetSections_ChecksheetSectionId",
                        column: x => x.ChecksheetSectionId,
                        principalTable: "ChecksheetSections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so MigrationBuilder uses ReferentialAction.NoAction.
                    // If any DataFields row still names an InspectionQuestions row, deleting that
                    // question is refused rather than clearing or removing the field. Those fields
                    // must be deleted, or their InspectionQuestionId changed, first.
                    table.ForeignKey(
                        name: "FK_DataFields_InspectionQuestions_InspectionQuestionId",
                        column: x => x.InspectionQuestionId,
                        principalTable: "InspectionQuestions",
                        principalColumn: "Id");
                });

            // The indexes run after every table exists. Each covers a foreign key whose columns do
            // not lead the table's primary key: AdhdDetails' key starts with DefectsId, so
            // CatalogId needs its own. None of the indexes is unique.
            migrationBuilder.CreateIndex(
                name: "IX_AdhdDetails_CatalogId",
                table: "AdhdDetails",
                column: "CatalogId");

            // This index has the same column order as the device foreign key, so it finds all
            // checksheets linked to one device and speeds the cascade when a device is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_AssociatedDeviceChecksheet_AssociatedDevicesCertificate_AssociatedDevicesCatalogId",
                table: "AssociatedDeviceChecksheet",
                columns: new[] { "AssociatedDevicesCertificate", "AssociatedDevicesCatalogId" });

            // Same purpose as the device index, for the two-column document foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_ChecksheetDocument_DocumentsId_DocumentsWorkpackId",
                table: "ChecksheetDocument",
                columns: new[] { "DocumentsId", "DocumentsWorkpackId" });

            // This index serves the Catalogs to Checksheets cascade and lookups of a catalog's
            // checksheets.
            migrationBuilder.CreateIndex(
                name: "IX_Checksheets_WorkpackId",
                table: "Checksheets",
                column: "WorkpackId");

            // This index supports finding and cascading the top-level sections of a checksheet.
            migrationBuilder.CreateIndex(
                name: "IX_ChecksheetSections_ChecksheetId",
                table: "ChecksheetSections",
                column: "ChecksheetId");

            // This index supports walking the section tree from parent to children, which each
            // level of the self-referencing cascade does.
            migrationBuilder.CreateIndex(
                name: "IX_ChecksheetSections_OwnedById",
                table: "ChecksheetSections",
                column: "OwnedById");

            // This index supports finding a section's fields and the section-to-field cascade.
            migrationBuilder.CreateIndex(
                name: "IX_DataFields_ChecksheetSectionId",
                table: "DataFields",
                column: "ChecksheetSectionId");

            // With NoAction, every delete of an InspectionQuestions row must check this column for
            // references, and this index speeds that check.
            migrationBuilder.CreateIndex(
                name: "IX_DataFields_InspectionQuestionId",
                table: "DataFields",
                column: "InspectionQuestionId");

            // Many photos may have a null ChecksheetId, and those rows are never matched through
            // this index.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_ChecksheetId",
                table: "Photos",
                column: "ChecksheetId");

            // WorkpackId is the second key column of Photos, so it needs this index for lookups
            // and for the catalog cascade.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_WorkpackId",
                table: "Photos",
                column: "WorkpackId");
        }
    }
}
