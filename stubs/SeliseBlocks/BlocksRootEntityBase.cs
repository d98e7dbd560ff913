// Stand-in for the SELISE Blocks framework, which no registry serves: only the members this project calls.
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;

namespace SeliseBlocks.Genesis.Framework.PDS.Entity
{
    public abstract class BlocksRootEntityBase
    {
        [BsonId(IdGenerator = typeof(StringObjectIdGenerator))]
        public string ItemId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string[] Tags { get; set; }
    }
}
