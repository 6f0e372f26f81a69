/*
 * Checks that migrations build the whole schema, and that a catalog with a deep checksheet graph
 * comes back whole after being saved and read in separate contexts. Each test instance uses its
 * own database file in the temp directory, which Dispose deletes. The read checks collections,
 * dictionaries and related rows, section and field order, the question's prefills and the defect's
 * subtype. It also checks values that come back changed: the percent-encoded tag is shown decoded,
 * and the CRIT status is read as NotStarted.
 */
using Inspection.Manager.Migrations;
using LorraTix.Data;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Tests;

public class DatabaseTests : IDisposable
{
    /// <summary>
    /// A GUID in the file name gives each test instance a database of its own.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"lorratix-{Guid.NewGuid()}.db");

    private InspectionContext NewContext() => new(new DbContextOptionsBuilder<InspectionContext>()
        .UseSqlite($"Data Source={_dbPath};Pooling=False").Options);

    public void Dispose() => File.Delete(_dbPath);

    [Fact]
    public async Task Migrate_CreatesTheWholeSchema_AndACatalogIsSavedAndReadBackWhole()
    {
        using (var db = NewContext())
        {
            db.Database.Migrate();
            // No pending migrations after Migrate means every migration in the assembly has been
            // applied.
            Assert.Empty(db.Database.GetPendingMigrations());
        }

        var catalogId = Guid.NewGuid();
        var question = new InspectionQuestion
        {
            Id = Guid.NewGuid(), IqsId = 7, ItemNo = 101, Inspection = "Enclosure undamaged",
            InspGrade = "D", ExGroup = "d", ExGroupLabel = "Flameproof", ProtD = 1, Prefills = ["OK", "Dent"]
        };
        var device = new AssociatedDevice { Certificate = "PTB 01 ATEX 1001", CatalogId = catalogId, Model = "JB-4" };
        var document = new Document { Id = "55", WorkpackId = catalogId, Filename = "loop.pdf", Type = "Loop" };
        var checksheetId = Guid.NewGuid();
        // TagNo is stored percent-encoded; the read expects DisplayedTagNo "P-101/A". CRIT is
        // stored as the status, and the read expects NotStarted.
        var checksheet = new Checksheet
        {
            Id = checksheetId, DossierId = 4711, TagNo = "P-101%2FA", Grade = "D",
            Status = ChecksheetStatus.CRIT, ProtectionType = ["d", "e"], WorkpackId = catalogId,
            AssociatedDevicesHistory = new() { ["rev1"] = ["PTB 01 ATEX 1001"] },
            Documents = [document], AssociatedDevices = [device],
            Photos = [new ChecksheetPhoto { Id = Guid.NewGuid(), WorkpackId = catalogId, Filename = "p.jpg" }],
            Sections =
            [
                new ChecksheetSection
                {
                    // The iqs section is listed before equipment_data although its ItemNo is
                    // higher, and the read expects equipment_data first.
                    ItemNo = 2, FieldName = "iqs", Name = "Inspection Questions",
                    Sections =
                    [
                        new ChecksheetSection
                        {
                            ItemNo = 1, FieldName = "ex_group_d", Name = "Flameproof",
                            Fields = [new DataField { ItemNo = 101, FieldName = "101", InputType = InputType.CheckItem, InspectionQuestion = question }]
                        }
                    ]
                },
                new ChecksheetSection
                {
                    ItemNo = 1, FieldName = "equipment_data", Name = "Equipment",
                    Fields =
                    [
                        new DataField { ItemNo = 2, FieldName = "area", Value = "Zone 1" },
                        new DataField { ItemNo = 1, FieldName = "tag_no", Value = "P-101/A", ValueHistory = new() { ["rev1"] = "P-100" } }
                    ]
                }
            ]
        };
        // A new context for the save and another for the read, so the read comes from the database
        // and not from objects tracked after the save.
        using (var db = NewContext())
        {
            db.Catalogs.Add(new Catalog
            {
                Id = catalogId, Name = "Plant", IqsId = 7, MetaData = new Metadata { CreatedBy = "test" },
                Project = new Project { JobNo = "J1", Description = "Unit", Client = "Client" },
                Checksheets = [checksheet], AreaPhotos = [],
                Adhd = [new UserDefect { DefectsId = 3, DossierId = "4711", Priority = "1", ActionedDt = "", ItemNo = "101", ActionType = "", Name = "Dent", Status = "Open" }]
            });
            await db.SaveChangesAsync();
        }

        using (var db = NewContext())
        {
            // IncludeForms must load the sections, the fields and the check item's question with
            // its prefills, since no other include reaches them; the catalog, documents and photos
            // are included here.
            var read = await db.Checksheets.IncludeForms()
                .Include(cs => cs.Catalog).Include(cs => cs.Documents).Include(cs => cs.Photos)
                .SingleAsync(cs => cs.Id == checksheetId);

            Assert.Equal("P-101/A", read.DisplayedTagNo);
            Assert.Equal(ChecksheetStatus.NotStarted, read.Status);
            Assert.Equal(["d", "e"], read.ProtectionType);
            Assert.Equal(["PTB 01 ATEX 1001"], read.AssociatedDevicesHistory["rev1"]);
            Assert.Equal("Client", read.Catalog.Project.Client);
            Assert.Equal("loop.pdf", Assert.Single(read.Documents!).Filename);
            Assert.Equal("JB-4", Assert.Single(read.AssociatedDevices!).Model);
            Assert.IsType<ChecksheetPhoto>(Assert.Single(read.Photos!));

            Assert.Equal(["equipment_data", "iqs"], read.Sections!.Select(s => s.FieldName));
            var equipment = read.Sections![0];
            Assert.Equal(["tag_no", "area"], equipment.Fields!.Select(f => f.FieldName));
            Assert.Equal("P-100", equipment.Fields![0].ValueHistory["rev1"]);
            var checkItem = Assert.Single(Assert.Single(read.Sections![1].Sections!).Fields!);
            Assert.Equal(["OK", "Dent"], checkItem.InspectionQuestion!.Prefills);

            // Read through AdhdDetails by CatalogId; the row must come back as UserDefect, with
            // AdhdType "UserDefect".
            var adhd = Assert.Single(db.AdhdDetails.Where(a => a.CatalogId == catalogId));
            Assert.IsType<UserDefect>(adhd);
            Assert.Equal("UserDefect", adhd.AdhdType);
        }
    }
}
