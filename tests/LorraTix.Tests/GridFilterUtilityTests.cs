/*
 * Checks the checksheet and document grid reads against a real SQLite file. The constructor
 * migrates a fresh database and seeds one catalog with five checksheets and three documents. Each
 * test builds a Telerik DataSourceRequest, runs its filters through GridFilterUtility on the base
 * query, and passes the same request to ToDataSourceResultAsync. It then compares the returned
 * tags or issue numbers, in order, with an expected string. StatusFilter, ColumnFilter and
 * BuildFilteredQuery rebuild the descriptors and base query so that every test reads through the
 * same path.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Utilities;
using Microsoft.EntityFrameworkCore;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using static LorraTix.Inspection.Manager.Models.Workpack.Misc.ChecksheetStatus;

namespace LorraTix.Tests;

/// <summary>
/// The reads of ChecksheetsGrid and DocumentsGrid: GridFilterUtility, then ToDataSourceResultAsync with the same request.
/// </summary>
public class GridFilterUtilityTests : IDisposable
{
    /// <summary>
    /// The seven statuses OR-ed into the default status filter; every seeded sheet has one of them,
    /// so this filter alone keeps all five.
    /// </summary>
    private static readonly ChecksheetStatus[] AllStatuses =
        [NotStarted, InProgress, Completed, ReviewInProgress, ReviewCompleted, ApprovalInProgress, ApprovalCompleted];

    /// <summary>
    /// A new file name per test instance gives each test its own database; Pooling=False leaves no
    /// pooled connection holding the file open when Dispose deletes it.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"lorratix-{Guid.NewGuid()}.db");
    /// <summary>
    /// Every seeded sheet and document belongs to this catalog, and both reads restrict to it.
    /// </summary>
    private readonly Guid _catalogId = Guid.NewGuid();

    /// <summary>
    /// Each call opens a separate context on the same file, so reads never see entities still
    /// tracked by the seeding context.
    /// </summary>
    private InspectionContext NewContext() => new(new DbContextOptionsBuilder<InspectionContext>()
        .UseSqlite($"Data Source={_dbPath};Pooling=False").Options);

    public GridFilterUtilityTests()
    {
        using var db = NewContext();
        // Builds the schema from the context's migrations on the empty file before anything is
        // added.
        db.Database.Migrate();
        // Tags, statuses and texts are chosen so each filter keeps a different subset; for
        // example, "junction box" matches two descriptions written in different case.
        Checksheet Sheet(string tagNo, long dossierId, ChecksheetStatus status, string description, string area, string location) => new()
        {
            Id = Guid.NewGuid(), TagNo = tagNo, DossierId = dossierId, Status = status,
            Description = description, Area = area, Location = location, WorkpackId = _catalogId
        };
        // Adding the catalog adds its project and the five sheets in its Checksheets list with it,
        // so one SaveChanges writes them all.
        db.Catalogs.Add(new Catalog
        {
            Id = _catalogId, Name = "Plant", MetaData = new Metadata(), Project = new Project { JobNo = "J1", Description = "Unit", Client = "Client" }, AreaPhotos = [],
            Checksheets =
            [
                Sheet("P-101%2FA", 3, NotStarted, "Junction box", "North", "Deck 1"),
                Sheet("P-100", 1, InProgress, "Pump motor", "South", "Deck 2"),
                Sheet("V-200", 2, Completed, "Valve actuator", "North-East", "Roof"),
                Sheet("A-001", 5, ApprovalCompleted, "Lighting", "West", "Deck 2"),
                Sheet("K-300", 4, ReviewInProgress, "JUNCTION BOX JB-2", "South", "Basement")
            ]
        });
        // Two documents share Type "Loop" and two descriptions contain "wiring"; NoIssued values
        // are inserted out of order, so only the requested sort can put them in order.
        db.Documents.AddRange(
            new Document { Id = "1", WorkpackId = _catalogId, Type = "Loop", NoIssued = "LD-002", Description = "Loop diagram" },
            new Document { Id = "2", WorkpackId = _catalogId, Type = "Hook-up", NoIssued = "HU-001", Description = "Wiring detail" },
            new Document { Id = "3", WorkpackId = _catalogId, Type = "Loop", NoIssued = "LD-001", Description = "Cable wiring" });
        db.SaveChanges();
    }

    public void Dispose() => File.Delete(_dbPath);

    // As StatusFilterToolbar.CreateStatusFilter and ChecksheetsGrid.CreateDefaultFilter build it.
    private static CompositeFilterDescriptor StatusFilter(ChecksheetStatus[] statuses)
    {
        // Or: a sheet passes when its status equals any listed one; an empty list adds no
        // children, which the empty-array case expects to restrict nothing.
        var filter = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.Or };
        foreach (var status in statuses)
            filter.FilterDescriptors.Add(new FilterDescriptor { Member = nameof(Checksheet.Status), Operator = FilterOperator.IsEqualTo, Value = status });
        return filter;
    }

    // A column's filter-row cell: its operator is Contains for these string columns.
    private static CompositeFilterDescriptor ColumnFilter(string field, string value) =>
        new() { FilterDescriptors = { new FilterDescriptor { Member = field, Operator = FilterOperator.Contains, Value = value } } };

    // ChecksheetsGrid.BuildFilteredQuery (not in the trash or transferred view, no selection or side filters).
    private IQueryable<Checksheet> BuildFilteredQuery(InspectionContext db, ICollection<IFilterDescriptor> gridFilters)
    {
        // The grid's base restriction: this catalog's sheets that are neither deleted nor
        // transferred; the seed sets neither flag, so all five sheets start in the query.
        var query = db.Checksheets.AsNoTracking()
            .Where(ics => ics.WorkpackId == _catalogId && ics.IsDeleted == false && ics.IsTransferred == false);
        if (gridFilters != null && gridFilters.Any())
            query = GridFilterUtility.ApplyFiltering(query, gridFilters);
        return query;
    }

    // ChecksheetsGrid.OnGridRead.
    private async Task<DataSourceResult> ReadChecksheets(DataSourceRequest request)
    {
        using var db = NewContext();
        // The request's filters act twice: once through GridFilterUtility inside the query, then
        // in ToDataSourceResultAsync, which also sorts, pages and counts, so a row is returned
        // only if both keep it.
        return await BuildFilteredQuery(db, request.Filters).ToDataSourceResultAsync(request);
    }

    /// <summary>
    /// Joins the returned tags in result order, so one string comparison checks both which rows
    /// came back and their order.
    /// </summary>
    private static string Tags(DataSourceResult result) => string.Join(" ", result.Data.OfType<Checksheet>().Select(cs => cs.TagNo));

    [Theory]
    [InlineData(new[] { NotStarted, Completed }, "P-101%2FA V-200")]
    [InlineData(new ChecksheetStatus[0], "A-001 K-300 P-100 P-101%2FA V-200")] // every toggle off: no restriction
    public async Task StatusFilter_KeepsTheSheetsOfAnyChosenStatus(ChecksheetStatus[] statuses, string expected)
    {
        // PageSize 50 covers all five sheets, so paging never hides a match.
        var result = await ReadChecksheets(new DataSourceRequest { Filters = [StatusFilter(statuses)], PageSize = 50 });

        // No sort is requested here, so the tags are ordered ordinally before comparing.
        Assert.Equal(expected, string.Join(" ", Tags(result).Split(' ').Order(StringComparer.Ordinal)));
    }

    [Theory]
    [InlineData("TagNo", "p-10", "P-100 P-101%2FA")]
    [InlineData("Description", "junction box", "K-300 P-101%2FA")]
    [InlineData("Area", "NORTH", "P-101%2FA V-200")]
    [InlineData("Location", "deck 2", "A-001 P-100")]
    public async Task ChecksheetTextFilter_MatchesPartsInAnyCase_WithTheDefaultStatusFilter(string field, string value, string expected)
    {
        // The default status filter keeps every sheet and the column filter narrows them; for
        // example, Area "NORTH" must keep both North and North-East, so matching is inside the
        // text and ignores case.
        var result = await ReadChecksheets(new DataSourceRequest
        {
            Filters = [StatusFilter(AllStatuses), ColumnFilter(field, value)],
            Sorts = [new SortDescriptor { Member = "TagNo" }],
            PageSize = 50
        });

        Assert.Equal(expected, Tags(result));
    }

    [Fact]
    public async Task DisplayedTagNoTextFilter_IsSearchedOnTagNo_InTheBulkActionsRead()
    {
        // ChecksheetsGrid.GetAllFilteredChecksheets: the filtered query without paging.
        using var db = NewContext();
        // Here only GridFilterUtility sees the filters, with no Telerik pass after it; the
        // expected tags show that DisplayedTagNo text is matched against TagNo.
        var sheets = await BuildFilteredQuery(db, [StatusFilter(AllStatuses), ColumnFilter("DisplayedTagNo", "p-10")])
            .OrderBy(cs => cs.TagNo).ToListAsync();

        Assert.Equal("P-100 P-101%2FA", string.Join(" ", sheets.Select(cs => cs.TagNo)));
    }

    [Theory]
    [InlineData("Type", "loop", "LD-001 LD-002")]
    [InlineData("NoIssued", "-001", "HU-001 LD-001")]
    [InlineData("Description", "WIRING", "HU-001 LD-001")]
    public async Task DocumentTextFilter_MatchesPartsInAnyCase_InNoIssuedOrder(string field, string value, string expected)
    {
        // DocumentsGrid.OnGridRead, with the NoIssued sort its OnGridStateInit sets.
        var request = new DataSourceRequest
        {
            Filters = [ColumnFilter(field, value)],
            Sorts = [new SortDescriptor { Member = "NoIssued", SortDirection = ListSortDirection.Ascending }],
            PageSize = 50
        };
        using var db = NewContext();
        // The document read mirrors the checksheet one: ApplyDocumentFiltering first, then Telerik
        // applies the same filters and the NoIssued sort; for example, "-001" keeps HU-001 and
        // LD-001 in that order.
        IQueryable<Document> query = db.Documents.AsNoTracking().Where(doc => doc.WorkpackId == _catalogId);
        if (request.Filters?.Any() == true)
            query = GridFilterUtility.ApplyDocumentFiltering(query, request.Filters);
        var result = await query.ToDataSourceResultAsync(request);

        Assert.Equal(expected, string.Join(" ", result.Data.OfType<Document>().Select(doc => doc.NoIssued)));
    }

    [Theory]
    [InlineData(ListSortDirection.Ascending, "A-001 K-300 P-100 P-101%2FA V-200")]
    [InlineData(ListSortDirection.Descending, "V-200 P-101%2FA P-100 K-300 A-001")]
    public async Task SortByTagNo_TheSkipToTheLastOpenedSheetCountsInTheGridsOrder(ListSortDirection direction, string expected)
    {
        // Filters and sorts are held in variables so the grid read and the id query below use the
        // same descriptors.
        ICollection<IFilterDescriptor> filters = [StatusFilter(AllStatuses)];
        ICollection<SortDescriptor> sorts = [new SortDescriptor { Member = "TagNo", SortDirection = direction }];
        var grid = await ReadChecksheets(new DataSourceRequest { Filters = filters, Sorts = sorts, PageSize = 50 });

        // ChecksheetsGrid.SetSkipForTargetAsync orders the ids it counts in.
        using var db = NewContext();
        var query = BuildFilteredQuery(db, filters);
        // The first sort descriptor starts the ordering and each later one is chained as a then-by
        // key, so the id list follows the grid's key order.
        bool first = true;
        foreach (var sort in sorts)
        {
            if (first)
            {
                query = sort.SortDirection == ListSortDirection.Ascending
                    ? query.ApplySortAscending(sort.Member)
                    : query.ApplySortDescending(sort.Member);
                first = false;
            }
            else
            {
                query = sort.SortDirection == ListSortDirection.Ascending
                    ? query.ApplyThenByAscending(sort.Member)
                    : query.ApplyThenByDescending(sort.Member);
            }
        }
        var ids = await query.AsNoTracking().Select(cs => cs.Id).ToListAsync();

        Assert.Equal(expected, Tags(grid));
        // The ids must match the grid rows one for one and in order, so a position found in this
        // id list is the row's position in the grid.
        Assert.Equal(grid.Data.OfType<Checksheet>().Select(cs => cs.Id), ids);
    }

    [Fact]
    public async Task Total_CountsTheFilteredSheetsBeforePaging()
    {
        // Three sheets match these statuses; sorted ordinally by TagNo they are K-300, P-100,
        // P-101%2FA, so Skip 1 and PageSize 2 return the last two while Total still counts all
        // three.
        var result = await ReadChecksheets(new DataSourceRequest
        {
            Filters = [StatusFilter([NotStarted, InProgress, ReviewInProgress])],
            Sorts = [new SortDescriptor { Member = "TagNo" }],
            Skip = 1,
            PageSize = 2
        });

        Assert.Equal(3, result.Total);
        Assert.Equal("P-100 P-101%2FA", Tags(result));
    }
}
