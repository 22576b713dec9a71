// Stand-in for the maker's BaseDal library: the MongoDB base classes that JournalDal builds on, with
// only the members it calls. The work is handed to MongoDB.Driver. Not the maker's code.
using System.Linq.Expressions;
using BaseDal.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using Proline.CommonUtils.BaseEntities;

namespace BaseDal
{
    public class BaseMongoDal
    {
        protected internal readonly IMongoDatabase _database;
        protected LicenseRecord _licenseRecord;
        protected string _licenseSignature;

        public BaseMongoDal(MongoConfig dbConfig)
        {
            _database = new MongoClient(dbConfig.ConnectionString).GetDatabase(dbConfig.DbName);
        }

        /// <summary>Keeps the licence as given; this stand-in neither makes nor verifies one.</summary>
        public void SetLicense(LicenseRecord licenseRecord, string licenseSignature)
        {
            _licenseRecord = licenseRecord;
            _licenseSignature = licenseSignature;
        }

        /// <summary>The value saved under name, or default(T) when none was saved.</summary>
        public T GetConfig<T>(string name)
        {
            var entry = ConfigCollection<T>().Find(x => x.Id == name).FirstOrDefault();
            return entry == null ? default : entry.Value;
        }

        public void SaveConfig<T>(string name, T value)
        {
            ConfigCollection<T>().ReplaceOne(x => x.Id == name, new ConfigEntry<T> { Id = name, Value = value }, new ReplaceOptions { IsUpsert = true });
        }

        private IMongoCollection<ConfigEntry<T>> ConfigCollection<T>() => _database.GetCollection<ConfigEntry<T>>("Config");

        private class ConfigEntry<T>
        {
            public string Id { get; set; }
            public T Value { get; set; }
        }
    }

    /// <summary>
    /// A collection whose documents are saved by Id. The collection is created when missing, and
    /// onCreateCollection then runs on it once, which is where its indexes are made.
    /// </summary>
    public class MongoCollectionRefIdEx<T, TId> where T : IEntityRefId<TId>
    {
        private const int NamespaceExists = 48;
        private readonly IMongoCollection<T> _collection;

        public MongoCollectionRefIdEx(string collectionName, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null, bool throwExceptionIfExist = false)
        {
            _collection = dal._database.GetCollection<T>(collectionName);
            try
            {
                dal._database.CreateCollection(collectionName);
            }
            catch (MongoCommandException e) when (e.Code == NamespaceExists && !throwExceptionIfExist)
            {
                return;
            }
            onCreateCollection?.Invoke(_collection);
        }

        public void Save(T entity)
        {
            SetId(entity);
            _collection.ReplaceOne(ById(entity), entity, new ReplaceOptions { IsUpsert = true });
        }

        public void SaveBulk(List<T> entities)
        {
            entities.ForEach(SetId);
            _collection.BulkWrite(entities.Select(entity => new ReplaceOneModel<T>(ById(entity), entity) { IsUpsert = true }));
        }

        public IQueryable<T> AsQueryable() => _collection.AsQueryable();

        public void AddToSet<TItem>(Expression<Func<T, bool>> filter, Expression<Func<T, IEnumerable<TItem>>> field, TItem value, UpdateOptionsEx options)
        {
            _collection.UpdateOne(filter, Builders<T>.Update.AddToSet(field, value), options);
        }

        private static FilterDefinition<T> ById(T entity) => Builders<T>.Filter.Eq("_id", entity.Id);

        private static void SetId(T entity)
        {
            if (!string.IsNullOrEmpty(entity.Id?.ToString())) return;
            entity.Id = entity is IEntityWithGenerateId<TId> generated ? generated.GenerateId() : (TId)(object)ObjectId.GenerateNewId().ToString();
        }
    }

    /// <summary>A collection of string-keyed entities that makes its indexes, and its TTL index, when created.</summary>
    public class EntitiesCollectionRef<T> : MongoCollectionRefIdEx<T, string> where T : IEntityRefId<string>
    {
        public EntitiesCollectionRef(string name, BaseMongoDal dal, Action<IMongoCollection<T>> indexesCreateAction = null,
            List<Expression<Func<T, object>>> indexesKeys = null, Expression<Func<T, object>> expireDocumentsByProperty = null, TimeSpan? expireDocumentsAfter = null)
            : base(name, dal, collection => CreateIndexes(collection, indexesCreateAction, indexesKeys, expireDocumentsByProperty, expireDocumentsAfter), false)
        {
        }

        private static void CreateIndexes(IMongoCollection<T> collection, Action<IMongoCollection<T>> indexesCreateAction,
            List<Expression<Func<T, object>>> indexesKeys, Expression<Func<T, object>> expireDocumentsByProperty, TimeSpan? expireDocumentsAfter)
        {
            indexesCreateAction?.Invoke(collection);
            var keys = Builders<T>.IndexKeys;
            foreach (var key in indexesKeys ?? new List<Expression<Func<T, object>>>())
            {
                collection.Indexes.CreateOne(new CreateIndexModel<T>(keys.Ascending(key)));
            }
            if (expireDocumentsByProperty != null)
            {
                collection.Indexes.CreateOne(new CreateIndexModel<T>(keys.Ascending(expireDocumentsByProperty), new CreateIndexOptions { ExpireAfter = expireDocumentsAfter }));
            }
        }
    }

    /// <summary>One collection per partition, named from the prefix and the partition.</summary>
    public abstract class MongoPartitionedCollectionEx<T, TCollection, TId> where T : IEntityRefId<TId> where TCollection : MongoCollectionRefIdEx<T, TId>
    {
        private readonly string _collectionPrefix;
        private readonly Dictionary<string, TCollection> _collections = new Dictionary<string, TCollection>();
        protected readonly BaseMongoDal _dal;
        protected readonly Action<IMongoCollection<T>> _onCreateCollection;

        protected MongoPartitionedCollectionEx(string collectionPrefix, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null)
        {
            _collectionPrefix = collectionPrefix;
            _dal = dal;
            _onCreateCollection = onCreateCollection;
        }

        protected string GetCollectionName(string partition) => $"{_collectionPrefix}_{partition}";

        protected abstract TCollection CreateMongoCollectionEx(string partition);

        public TCollection GetOrCreate(string partition)
        {
            lock (_collections)
            {
                if (!_collections.TryGetValue(partition, out var collection))
                {
                    _collections[partition] = collection = CreateMongoCollectionEx(partition);
                }
                return collection;
            }
        }

        public IQueryable<T> AsQueryable(string partition) => GetOrCreate(partition).AsQueryable();
    }

    public class UpdateOptionsEx : UpdateOptions
    {
    }

    /// <summary>Leaves T's members out of the stored document while they hold their default value.</summary>
    public class IgnoreDefaultPropertiesConvention<T> : ConventionBase, IMemberMapConvention
    {
        public void Apply(BsonMemberMap memberMap)
        {
            if (memberMap.ClassMap.ClassType == typeof(T))
            {
                memberMap.SetIgnoreIfDefault(true);
            }
        }
    }
}
