/*
 * Maps the application's entities to a PostgreSQL database through EF Core and builds the schema
 * at start. Every context registers ExecToCallInterceptor, so SQL Server style EXEC commands reach
 * PostgreSQL as CALL. Every DateTime is converted to UTC on the way in and out. OnModelCreating
 * seeds the roles and sets keys, column names and delete rules that the conventions would not
 * choose. It also maps TbUser and TbResidence as views over the Users and Residences tables.
 * CreateSchemaAsync must run before the services use the database; it creates the tables and then
 * the two stored procedures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RMS.Utility.Models;
using RMS.Utility.Models.Commitee;
using RMS.Utility.Models.Inquiry;
using RMS.Utility.Models.Panics;
using RMS.Utility.Models.Entities;

namespace RMS.GrpcService.Context;

public class AppDbContext : DbContext {

    // Procedures that the services call with the SQL Server form "EXEC name args" (see ExecToCallInterceptor).
    private const string Procedures = """
        CREATE OR REPLACE PROCEDURE UpdateUserActiveStatus(user_id integer, active_status boolean)
        LANGUAGE sql AS $$ UPDATE "Users" SET "ActiveStatus" = active_status WHERE "Id" = user_id $$;
        CREATE OR REPLACE PROCEDURE UpdateAnnouncementDetails(announcement_id integer, active_status boolean, updated_by text)
        LANGUAGE sql AS $$ UPDATE "Announcements" SET "ActiveStatus" = active_status, "UpdatedBy" = updated_by WHERE "AnnouncementId" = announcement_id $$;
        """;

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<User> Users { get; set; }
    public DbSet<Resident> Residents { get; set; }
    public DbSet<Role> Roles { get; set; }
    public DbSet<Datarepository> Datarepositories { get; set; }
    public DbSet<DataProtection> DataProtections { get; set; }
    public DbSet<OtpTracker> OtpTrackers { get; set; }
    public DbSet<Residence> Residences { get; set; }
    public DbSet<Unit> Units { get; set; }
    public DbSet<Announcement> Announcements { get; set; }
    public DbSet<AnnouncementDocs> AnnouncementDocs { get; set; }
    public DbSet<Noticeboard> Noticeboards { get; set; }
    public DbSet<CommiteeMember> commitees { get; set; }
    public DbSet<Inquiry> Inquirys { get; set; }
    public DbSet<Panic> Panics { get; set; }
    public DbSet<Install> Installs { get; set; }
    public DbSet<ResidenceUser> UserResidences { get; set; }
    public DbSet<Management> Managements { get; set; }
    public DbSet<ManagementDoc> ManagementDocs { get; set; }
    public DbSet<Complaint> Complaints { get; set; }
    public DbSet<SerProvider> SerProviders { get; set; }
    public DbSet<Facility> Facilities { get; set; }
    public DbSet<ResidenceFacility> ResidenceFacilities { get; set; }
    public DbSet<ResidenceFacilityLink> ResidenceFacilityLinks { get; set; }
    /// <summary>
    /// TbUser and TbResidence read the same rows as Users and Residences, through the view mappings
    /// in OnModelCreating.
    /// </summary>
    public DbSet<UserRecord> TbUser { get; set; }
    public DbSet<ResidenceRecord> TbResidence { get; set; }
    public DbSet<BookingFacility> TbFacility { get; set; }
    public DbSet<EquipmentFacility> TbEquipmentFacility { get; set; }
    public DbSet<Slot> TbSlot { get; set; }
    public DbSet<FacilityBooking> TbFacilityBooking { get; set; }
    public DbSet<FacilitySchedule> TbFacilitySchedule { get; set; }
    public DbSet<AccidentLocalPath> TbAccidentLocalPath { get; set; }
    public DbSet<Notification> Notifications { get; set; }
    public DbSet<ComplaintDocs> ComplaintDocs { get; set; }
    public DbSet<DocBanner> TbDocBanner { get; set; }
    public DbSet<DocBannerDocs> TbDocBannerDocs { get; set; }
    public DbSet<Visitor> Visitors { get; set; }
    public DbSet<Parking> Parkings { get; set; }
    public DbSet<Building> Buildings { get; set; }
    public DbSet<Technician> Technicians { get; set; }
    public DbSet<ResidenceBuilding> ResBuildings { get; set; }
    public DbSet<ResidenceDoc> ResidenceDocs { get; set; }
    public DbSet<Document> Documents { get; set; }
    public DbSet<UnitParking> UnitParking { get; set; }
    public DbSet<TechnicianDocs> TechnicianDocs { get; set; }

    /// <summary>
    /// Runs for every instance, including those built with new() outside dependency injection, so
    /// each one rewrites EXEC commands.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
        optionsBuilder.AddInterceptors(new ExecToCallInterceptor());
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) {
        // The services write DateTime.Now as well as DateTime.UtcNow; timestamptz columns take UTC only.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder) {
        // HasData rows need their explicit RoleId keys; EnsureCreatedAsync inserts them only when
        // it creates the schema.
        modelBuilder.Entity<Role>().HasData(Role.Seeded);
        // ResidenceFacility is not mapped to a view.
        modelBuilder.Entity<ResidenceFacility>().ToView(null);
        modelBuilder.Entity<Residence>(e => {
            e.ToTable("Residences");
            // A Residence points to its Management by ManagementId, and its Buildings and
            // Documents point back to it by ResId, all keyed on Id.
            e.HasOne(x => x.Management).WithMany().HasForeignKey(x => x.ManagementId).HasPrincipalKey(x => x.Id);
            e.HasMany(x => x.Buildings).WithOne().HasForeignKey(x => x.ResId).HasPrincipalKey(x => x.Id);
            e.HasMany(x => x.Documents).WithOne().HasForeignKey(x => x.ResId).HasPrincipalKey(x => x.Id);
            e.HasMany(x => x.Facilities).WithOne().HasForeignKey(x => x.ResidenceId);
        });
        modelBuilder.Entity<Management>().HasMany(x => x.Documents).WithOne().HasForeignKey(x => x.ManagementId).HasPrincipalKey(x => x.Id);
        // The model keeps FacilityId as text while the column holds a Guid; text that is not a
        // GUID makes Guid.Parse throw a FormatException on save.
        modelBuilder.Entity<ResidenceFacilityLink>().Property(x => x.FacilityId).HasConversion(v => Guid.Parse(v), v => v.ToString());
        // A deleted residence leaves its users and complaints without one.
        modelBuilder.Entity<User>().HasOne(x => x.Residence).WithMany().HasForeignKey(x => x.ResidenceId).HasPrincipalKey(x => x.Id).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<Complaint>(e => {
            e.HasOne(x => x.Residence).WithMany().OnDelete(DeleteBehavior.SetNull);
            // Every Complaint query loads its User, Residence and documents without an explicit
            // Include.
            e.Navigation(x => x.User).AutoInclude();
            e.Navigation(x => x.Residence).AutoInclude();
            e.Navigation(x => x.ComplaintDocs).AutoInclude();
        });
        modelBuilder.Entity<UserRecord>(e => {
            // Taken out of any inheritance so that it maps on its own to the Users view. Its key
            // is ID, read from the Id column, and its own Id and Residence members are left out.
            e.HasBaseType((string?)null).ToView("Users").HasKey(x => x.ID);
            e.Ignore(x => x.Id).Property(x => x.ID).HasColumnName("Id");
            e.Ignore(x => x.Residence);
        });
        modelBuilder.Entity<ResidenceRecord>(e => {
            // The same pattern for Residences. Every navigation is ignored, so the record carries
            // no relationships.
            e.HasBaseType((string?)null).ToView("Residences").HasKey(x => x.ID);
            e.Ignore(x => x.Id).Property(x => x.ID).HasColumnName("Id");
            e.Ignore(x => x.Management).Ignore(x => x.Buildings).Ignore(x => x.Documents).Ignore(x => x.Facilities);
        });
    }

    /// <summary>
    /// EnsureCreatedAsync leaves the schema of an existing database unchanged. The procedures use
    /// CREATE OR REPLACE, so running this at every start replaces them instead of failing.
    /// </summary>
    public async Task CreateSchemaAsync() {
        await Database.EnsureCreatedAsync();
        await Database.ExecuteSqlRawAsync(Procedures);
    }

    /// <summary>
    /// On write, a Local value is shifted to UTC, and an Unspecified or Utc value is labelled UTC
    /// without change. On read, every value is labelled UTC. Example: 14:00 Local in a UTC+2 zone
    /// is stored as 12:00 UTC, while 14:00 Unspecified is stored as 14:00 UTC.
    /// </summary>
    private class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc),
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
}
