/*
 * Root entity storing a network partner's number and name as plain strings.
 */
using SeliseBlocks.Genesis.Framework.PDS.Entity;

namespace AdvanceRule.Entities
{
    public class NetworkPartner : BlocksRootEntityBase
    {
        public string NetworkPartnerNr { get; set; }
        public string Name { get; set; }
    }
}
