/*
 * Entity for one Version row, reached through generalEntities.Version.
 */
namespace IxveNo
{
    using System;
    
    public partial class Version
    {
        public string Plugin { get; set; }
        public string Number { get; set; }
        public string Info { get; set; }
        public int ID { get; set; }
    }
}
