/*
 * Defines the Entity Framework model for workpack data. It exposes one set per stored entity and
 * uses value converters to turn lists and dictionaries into single string columns. Catalog
 * metadata and project are mapped as owned types. Deletes cascade from parents to their photos and
 * sections, and every ADHD record kind shares one table split by a discriminator. A second class
 * reports failed database commands to Sentry with details of the command, but sends only the types
 * of its parameters.
 */
namespace LorraTix.Inspection.Manager.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Serialization;

public class InspectionContext : DbContext
{
    public DbSet<Catalog> Catalogs { get; set; }
    public DbSet<Checksheet> Checksheets { get; set; }
    public DbSet<ChecksheetSection> ChecksheetSections { get; set; }
    public DbSet<DataField> DataFields { get; set; }
    public DbSet<Document> Documents { get; set; }
    public DbSet<AssociatedDevice> AssociatedDevices { get; set; }
    public DbSet<AdhdDetail> AdhdDetails { get; set; }
    public DbSet<Photo> Photos { get; set; }
    public DbSet<InspectionQuestion> InspectionQuestions { get; set; }

    public InspectionContext(DbContextOptions<InspectionContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A string list is stored as one ';'-joined string and split on ';' when read back. For
        // example, ["a","b"] is stored as "a;b".
        var converter = new ValueConverter<List<string>, string>(
            v => string.Join(";", v),
            v => v.Split(new[] { ';' }).ToList()
        );
        modelBuilder.Entity<InspectionQuestion>().Property(e => e.Prefills).HasConversion(converter);
        modelBuilder.Entity<Checksheet>().Property(e => e.ProtectionType).HasConversion(converter);
        // The dictionary-valued history properties each need their own converter, because the
        // value types differ.
        ConvertHistoryFields(modelBuilder);

        // Owned types have no key of their own. They live and die with their Catalog row.
        modelBuilder.Entity<Catalog>().OwnsOne(cat => cat.MetaData);
        modelBuilder.Entity<Catalog>().OwnsOne(cat => cat.Project);

        //Set cascade delete on dependent model collections
        modelBuilder.Entity<Checksheet>().HasMany(ics => ics.Photos).WithOne(photo => photo.Checksheet).OnDelete(DeleteBehavior.Cascade);
        // Area photos point back to their catalog through WorkpackId rather than a conventionally
        // named key. Deleting a catalog removes them.
        modelBuilder.Entity<Catalog>().HasMany(cat => cat.AreaPhotos).WithOne(photo => photo.Catalog).HasForeignKey(photo => photo.WorkpackId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ChecksheetSection>().HasOne(section => section.Checksheet).WithMany(ics => ics.Sections).OnDelete(DeleteBehavior.Cascade);
        // Sections can nest. Deleting a section removes its child sections through OwnedBy, down
        // the whole tree.
        modelBuilder.Entity<ChecksheetSection>().HasMany(section => section.Sections).WithOne(section => section.OwnedBy).OnDelete(DeleteBehavior.Cascade);

        //Store each type of AdhdDetail in a single table called AdhdDetails
        modelBuilder.Entity<AdhdDetail>()
            .HasDiscriminator<string>("AdhdType")
            .HasValue<UserDefect>("UserDefect")
            .HasValue<Defect>("SystemDefect")
            .HasValue<Models.Workpack.ADHD.Action>("UserAction");
    }

    /// <summary>
    /// Each history dictionary is stored as one serialized string. If deserializing gives null, an
    /// empty dictionary is used, so the entity never sees a null history.
    /// </summary>
    private static void ConvertHistoryFields(ModelBuilder builder)
    {
        var historyConverter = new ValueConverter<Dictionary<string, string>, string>(
            v => JsonSerializer.Serialize(v),
            v => JsonSerializer.Deserialize<Dictionary<string, string>>(v) ?? new Dictionary<string, string>()
        );
        builder.Entity<DataField>().Property(e => e.ValueHistory).HasConversion(historyConverter);
        builder.Entity<DataField>().Property(e => e.CommentHistory).HasConversion(historyConverter);
        builder.Entity<DataField>().Property(e => e.DropdownValueHistory).HasConversion(historyConverter);

        var associatedDevicesConverter = new ValueConverter<Dictionary<string, List<string>>, string>(
            v => JsonSerializer.Serialize(v),
            v => JsonSerializer.Deserialize<Dictionary<string, List<string>>>(v) ?? new Dictionary<string, List<string>>()
        );
        builder.Entity<Checksheet>().Property(e => e.AssociatedDevicesHistory).HasConversion(associatedDevicesConverter);

        var fieldsConverter = new ValueConverter<Dictionary<string, List<Guid>>, string>(
            v => JsonSerializer.Serialize(v),
            v => JsonSerializer.Deserialize<Dictionary<string, List<Guid>>>(v) ?? new Dictionary<string, List<Guid>>()
        );
        builder.Entity<ChecksheetSection>().Property(e => e.FieldsHistory).HasConversion(fieldsConverter);
    }
}

/// <summary>
/// An EF command interceptor that forwards failed commands to Sentry and then lets normal failure
/// handling continue.
/// </summary>
public class SentryCommandInterceptor : DbCommandInterceptor
{
    public override void CommandFailed(
        System.Data.Common.DbCommand command,
        CommandErrorEventData eventData)
    {
        // The failure is recorded before the base call, so it is captured whatever the base
        // handling does next.
        CaptureCommandFailure(command, eventData);
        base.CommandFailed(command, eventData);
    }

    public override Task CommandFailedAsync(
        System.Data.Common.DbCommand command,
        CommandErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        CaptureCommandFailure(command, eventData);
        return base.CommandFailedAsync(command, eventData, cancellationToken);
    }

    private static void CaptureCommandFailure(
        System.Data.Common.DbCommand command,
        CommandErrorEventData eventData)
    {
        // Command type and connection state are tags, which Sentry can filter on. Command text,
        // timeout and duration go in as extras.
        Sentry.SentrySdk.CaptureException(eventData.Exception, scope =>
        {
            scope.SetTag("ef.command_type", command.CommandType.ToString());
            // A command with no connection is reported as "null" instead of throwing inside the
            // capture callback.
            scope.SetTag("ef.connection_state", command.Connection?.State.ToString() ?? "null");
            scope.SetExtra("ef.command_text", command.CommandText);
            scope.SetExtra("ef.command_timeout", command.CommandTimeout);
            scope.SetExtra("ef.duration_ms", eventData.Duration.TotalMilliseconds);

            // Only each parameter's name, DbType and nullability are sent, never its value. For
            // example, "@p0" is sent as "String (IsNullable=False)".
            if (command.Parameters.Count > 0)
            {
                var parameters = new Dictionary<string, string>();
                foreach (System.Data.Common.DbParameter param in command.Parameters)
                {
                    parameters[param.ParameterName] = $"{param.DbType} (IsNullable={param.IsNullable})";
                }
                scope.SetExtra("ef.parameters", parameters);
            }
        });
    }
}
