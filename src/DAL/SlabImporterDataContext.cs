/*
 * Entity Framework Core context for the company and property-conversion tables in the Importer
 * schema on SQL Server. The connection string comes either from application settings or from the
 * caller, and it is applied only when no provider was configured earlier.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SlabImporter.Properties;

namespace SlabImporter.DAL
{
    public class SlabImporterDataContext : DbContext
    {
        private readonly string _connectionString;

        public SlabImporterDataContext()
            : base()
        {
            _connectionString = SlabImporter.Properties.Settings.Default.GallevanUpgradeConnectionString;
        }

        public SlabImporterDataContext(string connection)
            : base()
        {
            _connectionString = connection;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The stored connection string is used only if nothing else has already configured the
            // options.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlServer(_connectionString);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Company>().ToTable("Companies", "Importer");
            modelBuilder.Entity<PropertyConversion>().ToTable("PropertyConversion", "Importer");
        }

        public DbSet<Company> Companies { get; set; }
        public DbSet<PropertyConversion> PropertyConversions { get; set; }
    }
}
