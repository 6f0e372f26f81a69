/*
 * Tests how CompareCatalogs pairs the checksheets of two catalogs and picks a resolve action for
 * each side of every pair or unpaired sheet. Sheet builds a sheet whose only content is one
 * equipment_data area field, so two sheets can differ only in status and area. Compare wraps the
 * lists in catalogs and builds an equivalence map from any BU map entries given. Describe turns an
 * option into "dossier/dossier action/action", with "-" for a missing side, so pairing and order
 * are asserted as one list.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Models.Inspections;
using LorraTix.Services.Workpack;

namespace LorraTix.Tests;

public class ChecksheetComparisonServiceTests
{
    /// <summary>
    /// The rows trace the status rule: a NotStarted sheet is removed in favour of the other one,
    /// and when both are NotStarted the second is removed. Two started sheets whose areas differ
    /// stay NotResolved on both sides and are not automatic.
    /// </summary>
    [Theory]
    [InlineData(ChecksheetStatus.NotStarted, ChecksheetStatus.Completed, ResolveAction.Remove, ResolveAction.Unchanged, true)]
    [InlineData(ChecksheetStatus.InProgress, ChecksheetStatus.NotStarted, ResolveAction.Unchanged, ResolveAction.Remove, true)]
    [InlineData(ChecksheetStatus.NotStarted, ChecksheetStatus.NotStarted, ResolveAction.Unchanged, ResolveAction.Remove, true)]
    [InlineData(ChecksheetStatus.InProgress, ChecksheetStatus.Completed, ResolveAction.NotResolved, ResolveAction.NotResolved, false)]
    public void PairedSheets_AreResolvedByStatus_OrLeftAsAConflict(ChecksheetStatus status1, ChecksheetStatus status2,
        ResolveAction action1, ResolveAction action2, bool isAuto)
    {
        var option = Assert.Single(Compare([Sheet(7, status1, "Zone 1")], [Sheet(7, status2, "Zone 2")]));

        Assert.Equal((action1, action2, isAuto), (option.Checksheet1ResolveAction, option.Checksheet2ResolveAction, option.IsAuto));
        // Only a conflict lists differences, and its one difference carries the first sheet's
        // area, "Zone 1".
        Assert.Equal(isAuto ? [] : ["Zone 1"], option.Differences.Select(field => field.Value));
    }

    [Fact]
    public void Sheets_ArePairedByDossier_ThroughTheBuMap_AndBlanksByBlankId_WhileUnpairedSheetsAreKept()
    {
        var options = Compare(
            [Sheet(7, ChecksheetStatus.Completed, "Zone 1"), Sheet(8, ChecksheetStatus.Completed, "Zone 1"), Sheet(0, ChecksheetStatus.Completed, "Zone 1", "b-1")],
            [Sheet(107, ChecksheetStatus.Completed, "Zone 1"), Sheet(9, ChecksheetStatus.Completed, "Zone 1"), Sheet(0, ChecksheetStatus.Completed, "Zone 1", "b-1"), Sheet(0, ChecksheetStatus.Completed, "Zone 1", "b-2")],
            new BuMapEntry { BuMapId = 1, OldId = 7, NewId = 107 });

        // Dossier 7 pairs with 107 through the BU map entry, and blank b-1 pairs with b-1. Two
        // Completed sheets stay NotResolved even though their areas are equal. Options for the
        // first catalog come first, in its order, and 8 is kept with Remove on its absent side.
        // The second catalog's unpaired sheets follow: dossier 9 and blank b-2, which shows as
        // dossier 0.
        Assert.Equal(
            ["7/107 NotResolved/NotResolved", "8/- Unchanged/Remove", "0/0 NotResolved/NotResolved", "-/9 Remove/Unchanged", "-/0 Remove/Unchanged"],
            options.Select(Describe));
    }

    [Theory]
    [InlineData(0, 9, "0/- Unchanged/Remove", "-/9 Remove/Unchanged")]
    [InlineData(9, 0, "9/- Unchanged/Remove", "-/0 Remove/Unchanged")]
    public void BlankSheet_AndADossierSheetWithItsBlankId_AreEachReportedOnce(long dossier1, long dossier2, string option1, string option2)
    {
        // A blank sheet (dossier 0) and a dossier sheet carrying the same blank id do not pair:
        // each comes back once, unpaired, with Remove on its empty side.
        var options = Compare([Sheet(dossier1, ChecksheetStatus.Completed, "Zone 1", "b-1")], [Sheet(dossier2, ChecksheetStatus.Completed, "Zone 1", "b-1")]);

        Assert.Equal([option1, option2],
            options.Select(Describe));
    }

    private static string Describe(ChecksheetResolveOption o) =>
        $"{o.Checksheet1?.DossierId.ToString() ?? "-"}/{o.Checksheet2?.DossierId.ToString() ?? "-"} {o.Checksheet1ResolveAction}/{o.Checksheet2ResolveAction}";

    private static List<ChecksheetResolveOption> Compare(List<Checksheet> sheets1, List<Checksheet> sheets2, params BuMapEntry[] buMap) =>
        new ChecksheetComparisonService().CompareCatalogs(new Catalog { Checksheets = sheets1 }, new Catalog { Checksheets = sheets2 },
            DossierEquivalenceMap.Build([.. buMap], []), new Progress<string>());

    /// <summary>
    /// Dossier 0 together with a blank id makes a blank sheet. TagNo is derived from the dossier
    /// id, e.g. 7 gives "JB-7".
    /// </summary>
    private static Checksheet Sheet(long dossierId, ChecksheetStatus status, string area, string blankId = "") => new()
    {
        Id = Guid.NewGuid(), DossierId = dossierId, BlankCsId = blankId, Status = status, TagNo = $"JB-{dossierId}",
        Sections = [new ChecksheetSection { FieldName = "equipment_data", Fields = [new DataField { FieldName = "area", Value = area }] }]
    };
}
