#pragma warning disable CS0612, CS1591

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Inspection.Manager.Migrations
{
    [DbContext(typeof(LorraTix.Inspection.Manager.Data.InspectionContext))]
    [Migration("20240702225658_Initial Commit")]
    partial class InitialCommit
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
      
            modelBuilder.HasAnnotation("ProductVersion", "8.0.2");

            modelBuilder.Entity("LorraTix.Inspection.Application.Managers.AssociatedDevice", b =>
                {
                    b.Property<int>("CatalogId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Certificate")
                        .HasColumnType("INTEGER");

                    b.HasKey("CatalogId", "Certificate");

                    b.ToTable("AssociatedDevices");
                });

            modelBuilder.Entity("LorraTix.Inspection.Application.Managers.AssociatedDeviceChecksheet", b =>
                {
                    b.Property<int>("ChecksheetsId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("AssociatedDevicesCertificate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AssociatedDevicesCatalogId")
                        .HasColumnType("INTEGER");

                    b.HasKey("ChecksheetsId", "AssociatedDevicesCertificate", "AssociatedDevicesCatalogId");

                    b.HasIndex("AssociatedDevicesCertificate", "AssociatedDevicesCatalogId");

                    b.ToTable("AssociatedDeviceChecksheet");
                });

            modelBuilder.Entity("LorraTix.Inspection.Application.Managers.ChecksheetDocument", b =>
                {
                    b.Property<string>("ChecksheetId")
                        .HasColumnType("TEXT");

                    b.Property<long>("DocumentsId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DocumentsWorkpackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("ChecksheetId", "DocumentsId", "DocumentsWorkpackId");

                    b.HasIndex("DocumentsId", "DocumentsWorkpackId");

                    b.ToTable("ChecksheetDocument");
                });
#pragma warning restore 612, 618
        }
    }
}
#pragma warning restore CS0612, CS1591
