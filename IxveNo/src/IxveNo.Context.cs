/*
 * Entity Framework context exposing the License and Version sets; csDbConfig.generalBaseStr must
 * hold a connection string before this context is constructed.
 */
namespace IxveNo
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public partial class generalEntities : DbContext
    {
        public generalEntities()
            : base(csDbConfig.generalBaseStr)
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Refuses to build the model from these classes.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<License> License { get; set; }
        public virtual DbSet<Version> Version { get; set; }
    }
}
