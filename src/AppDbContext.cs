/*
 * Maps the service's entities to tables through one EF Core context. Program builds the schema
 * from this model at start-up with EnsureCreated, so the unique index and the seeded rows below
 * exist from the first run.
 */
using Microsoft.EntityFrameworkCore;
using OispRest.Models;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Group> Groups => Set<Group>();
    public DbSet<Configuration> Configurations => Set<Configuration>();
    public DbSet<DeviceBehaviourConfiguration> DeviceBehaviourConfigurations => Set<DeviceBehaviourConfiguration>();
    public DbSet<CommandRequest> CommandRequests => Set<CommandRequest>();
    public DbSet<Licence> Licences => Set<Licence>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<User> Users => Set<User>();
    public DbSet<SystemUser> SystemUsers => Set<SystemUser>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // DevicesController.CreateDevice retries when two allocated tunnel endpoints clash here.
        modelBuilder.Entity<Device>().HasIndex(d => d.localEndpoint).IsUnique();

        // Configurations are only ever updated, and groups only edited, so both start seeded.
        modelBuilder.Entity<Configuration>().HasData(
            Enum.GetValues<DeviceType>().Select(t => new Configuration { deviceType = t, defaults = "{}" }));
        // HasData needs an explicit key, so the one seeded group is Id 1; Groups_ListGetEdit
        // expects it to be the only group.
        modelBuilder.Entity<Group>().HasData(new Group { Id = 1, name = "default" });
    }
}
