#pragma warning disable IDE0300

using LorraTix.Inspection.Manager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Inspection.Manager.Migrations
{
    [DbContext(typeof(InspectionContext))]
    [Migration("20240702225658_Initial Commit")]
    public partial class InitialCommit : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("AssociatedDeviceChecksheet", b =>
                {
                    b.Property<Guid>("ChecksheetsId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AssociatedDevicesCertificate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AssociatedDevicesCatalogId")
                        .HasColumnType("TEXT");

                    b.HasKey("ChecksheetsId", "AssociatedDevicesCertificate", "AssociatedDevicesCatalogId");

                    b.HasIndex("AssociatedDevicesCertificate", "AssociatedDevicesCatalogId");

                    b.ToTable("AssociatedDeviceChecksheet");
                });

            modelBuilder.Entity("ChecksheetDocument", b =>
                {
                    b.Property<Guid>("ChecksheetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DocumentsId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("DocumentsWorkpackId")
                        .HasColumnType("TEXT");

                    b.HasKey("ChecksheetId", "DocumentsId", "DocumentsWorkpackId");

                    b.HasIndex("DocumentsId", "DocumentsWorkpackId");

                    b.ToTable("ChecksheetDocument");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ADHD.AdhdDetail", b =>
                {
                    b.Property<int>("DefectsId")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CatalogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionedDt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AdhdType")
                        .IsRequired()
                        .HasMaxLength(13)
                        .HasColumnType("TEXT");

                    b.Property<string>("Comment")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommentInsp")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommentPrefill")
                        .HasColumnType("TEXT");

                    b.Property<string>("DossierId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsRemoved")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ItemNo")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Priority")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("DefectsId", "CatalogId");

                    b.HasIndex("CatalogId");

                    b.ToTable("AdhdDetails");

                    b.HasDiscriminator<string>("AdhdType").HasValue("AdhdDetail");

                    b.UseTphMappingStrategy();
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.AssociatedDevice", b =>
                {
                    b.Property<string>("Certificate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CatalogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExRating")
                        .HasColumnType("TEXT");

                    b.Property<string>("Group")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ip")
                        .HasColumnType("TEXT");

                    b.Property<string>("Manufacturer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Model")
                        .HasColumnType("TEXT");

                    b.Property<string>("Tmax")
                        .HasColumnType("TEXT");

                    b.HasKey("Certificate", "CatalogId");

                    b.ToTable("AssociatedDevices");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Catalog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("IqsId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Version")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkpackPath")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Catalogs");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Area")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AssociatedDevicesHistory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("BlankCsId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("DossierId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Grade")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("InspectedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("InspectionType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasJsonPropertyName("insp_type");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsLocked")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTransferred")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Location")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ProjectGroupId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProtectionType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TagNo")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("WorkpackId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("WorkpackId");

                    b.ToTable("Checksheets");

                    b.HasAnnotation("Relational:JsonPropertyName", "ics");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Data.ChecksheetSection", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ChecksheetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FieldName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FieldsHistory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InputType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsAdditional")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ItemNo")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OwnedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChecksheetId");

                    b.HasIndex("OwnedById");

                    b.ToTable("ChecksheetSections");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Data.DataField", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ChecksheetSectionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("ColSpan")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Comment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CommentHistory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DataType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DropdownValue")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DropdownValueHistory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Editable")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FieldName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InitialValue")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InputType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("InspectionQuestionId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsHidden")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ItemNo")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastUpdate")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ValueHistory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChecksheetSectionId");

                    b.HasIndex("InspectionQuestionId");

                    b.ToTable("DataFields");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Data.InspectionQuestion", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("DustGas")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExGroup")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExGroupLabel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InspGrade")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Inspection")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("InspectionsId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("IqsId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ItemNo")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Prefill")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Prefills")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("PriorityZ0")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PriorityZ1")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PriorityZ2")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtD")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtDip")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtE")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtI")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtM")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtN")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtNr")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtP")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProtT")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Segment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TemplateRev")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("InspectionQuestions");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Document", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasJsonPropertyName("document_id");

                    b.Property<Guid>("WorkpackId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DispLink")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasJsonPropertyName("file");

                    b.Property<string>("NoIssued")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasJsonPropertyName("document_no_issued");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasJsonPropertyName("doc_type");

                    b.HasKey("Id", "WorkpackId");

                    b.ToTable("Documents");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Photo", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("WorkpackId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Comment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(21)
                        .HasColumnType("TEXT");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TakenDt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id", "WorkpackId");

                    b.ToTable("Photos");

                    b.HasDiscriminator<string>("Discriminator").HasValue("Photo");

                    b.UseTphMappingStrategy();
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ADHD.Action", b =>
                {
                    b.HasBaseType("LorraTix.Inspection.Manager.Models.Workpack.ADHD.AdhdDetail");

                    b.HasDiscriminator().HasValue("UserAction");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ADHD.Defect", b =>
                {
                    b.HasBaseType("LorraTix.Inspection.Manager.Models.Workpack.ADHD.AdhdDetail");

                    b.HasDiscriminator().HasValue("SystemDefect");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ADHD.UserDefect", b =>
                {
                    b.HasBaseType("LorraTix.Inspection.Manager.Models.Workpack.ADHD.AdhdDetail");

                    b.HasDiscriminator().HasValue("UserDefect");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.AreaPhoto", b =>
                {
                    b.HasBaseType("LorraTix.Inspection.Manager.Models.Workpack.Photo");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Other1")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Other2")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasIndex("WorkpackId");

                    b.HasDiscriminator().HasValue("AreaPhoto");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ChecksheetPhoto", b =>
                {
                    b.HasBaseType("LorraTix.Inspection.Manager.Models.Workpack.Photo");

                    b.Property<Guid>("ChecksheetId")
                        .HasColumnType("TEXT");

                    b.HasIndex("ChecksheetId");

                    b.HasDiscriminator().HasValue("ChecksheetPhoto");
                });

            modelBuilder.Entity("AssociatedDeviceChecksheet", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", null)
                        .WithMany()
                        .HasForeignKey("ChecksheetsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.AssociatedDevice", null)
                        .WithMany()
                        .HasForeignKey("AssociatedDevicesCertificate", "AssociatedDevicesCatalogId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ChecksheetDocument", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", null)
                        .WithMany()
                        .HasForeignKey("ChecksheetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Document", null)
                        .WithMany()
                        .HasForeignKey("DocumentsId", "DocumentsWorkpackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ADHD.AdhdDetail", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Catalog", null)
                        .WithMany("Adhd")
                        .HasForeignKey("CatalogId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Catalog", b =>
                {
                    b.OwnsOne("LorraTix.Inspection.Manager.Models.Workpack.Metadata", "MetaData", b1 =>
                        {
                            b1.Property<Guid>("CatalogId")
                                .HasColumnType("TEXT");

                            b1.Property<string>("AppVersion")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasJsonPropertyName("app");

                            b1.Property<string>("CreatedBy")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<string>("CreatedDt")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<double>("Timestamp")
                                .HasColumnType("REAL");

                            b1.Property<string>("Type")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<string>("Version")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.HasKey("CatalogId");

                            b1.ToTable("Catalogs");

                            b1.WithOwner()
                                .HasForeignKey("CatalogId");
                        });

                    b.OwnsOne("LorraTix.Inspection.Manager.Models.Workpack.Project", "Project", b1 =>
                        {
                            b1.Property<Guid>("CatalogId")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Client")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<string>("Description")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<int>("GroupId")
                                .HasColumnType("INTEGER")
                                .HasJsonPropertyName("project_group_id");

                            b1.Property<int>("Id")
                                .HasColumnType("INTEGER")
                                .HasJsonPropertyName("project_id");

                            b1.Property<string>("IqsDescription")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasJsonPropertyName("iqs_description");

                            b1.Property<string>("IqsHash")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasJsonPropertyName("iqs_hash");

                            b1.Property<int>("IqsId")
                                .HasColumnType("INTEGER")
                                .HasJsonPropertyName("iqs_id");

                            b1.Property<string>("JobNo")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasJsonPropertyName("project_job_no");

                            b1.Property<string>("Name")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasJsonPropertyName("project_name");

                            b1.Property<int>("StandardsFramework")
                                .HasColumnType("INTEGER")
                                .HasJsonPropertyName("standards_framework");

                            b1.HasKey("CatalogId");

                            b1.ToTable("Catalogs");

                            b1.WithOwner()
                                .HasForeignKey("CatalogId");
                        });

                    b.Navigation("MetaData")
                        .IsRequired();

                    b.Navigation("Project")
                        .IsRequired();
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Catalog", "Catalog")
                        .WithMany("Checksheets")
                        .HasForeignKey("WorkpackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Catalog");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Data.ChecksheetSection", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", "Checksheet")
                        .WithMany("Sections")
                        .HasForeignKey("ChecksheetId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Data.ChecksheetSection", "OwnedBy")
                        .WithMany("Sections")
                        .HasForeignKey("OwnedById")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Checksheet");

                    b.Navigation("OwnedBy");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Data.DataField", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Data.ChecksheetSection", null)
                        .WithMany("Fields")
                        .HasForeignKey("ChecksheetSectionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Data.InspectionQuestion", "InspectionQuestion")
                        .WithMany()
                        .HasForeignKey("InspectionQuestionId");

                    b.Navigation("InspectionQuestion");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.AreaPhoto", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Catalog", "Catalog")
                        .WithMany("AreaPhotos")
                        .HasForeignKey("WorkpackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Catalog");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.ChecksheetPhoto", b =>
                {
                    b.HasOne("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", "Checksheet")
                        .WithMany("Photos")
                        .HasForeignKey("ChecksheetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Checksheet");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Catalog", b =>
                {
                    b.Navigation("Adhd");

                    b.Navigation("AreaPhotos");

                    b.Navigation("Checksheets");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Checksheet", b =>
                {
                    b.Navigation("Photos");

                    b.Navigation("Sections");
                });

            modelBuilder.Entity("LorraTix.Inspection.Manager.Models.Workpack.Data.ChecksheetSection", b =>
                {
                    b.Navigation("Fields");

                    b.Navigation("Sections");
                });
#pragma warning restore 612, 618
        }
    }
}
#pragma warning restore IDE0300
