using MongoDB.Driver;

namespace MongoWebOrders.Data
{
    public class MongoWebOrderCollection
    {
        public IMongoCollection<MongoWebOrder> Collection { get; }

        /// <param name="connectionString">mongodb://host:port/database</param>
        /// <param name="acknowledged">Whether the server acknowledges each write.</param>
        public MongoWebOrderCollection(string connectionString, bool acknowledged)
        {
            var url = new MongoUrl(connectionString);
            Collection = new MongoClient(url).GetDatabase(url.DatabaseName).GetCollection<MongoWebOrder>("WebOrders")
                .WithWriteConcern(acknowledged ? WriteConcern.Acknowledged : WriteConcern.Unacknowledged);
        }

        public MongoWebOrder GetById(string id) => Collection.Find(p => p.Id == id).FirstOrDefault();

        /// <summary>
        /// Replaces the whole stored document, or inserts it when no order has this Id, so every
        /// field of the object overwrites what was stored.
        /// </summary>
        public void Save(MongoWebOrder order) => Collection.ReplaceOne(p => p.Id == order.Id, order, new ReplaceOptions { IsUpsert = true });
    }
}
