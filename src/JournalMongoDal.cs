/*
 * Stores journal records, metrics, audit logs, user activities and AskAI audit entries in MongoDB.
 * Journal records are queued by SaveJournalRecord and written by a consumer thread that the
 * constructor starts. That thread drains the queue in batches and first records each batch's
 * lookup values (modules, actions, tags, origin apps, partitions, environments) through
 * HandleSearchParams. It then bulk saves the records into one collection per partition and month.
 * Static concurrent maps shared by all instances remember which lookup values were already
 * written, so repeats skip the database. Audit saves run fire-and-forget on the thread pool and
 * also upsert sets of distinct key values used for filtering.
 */
using BaseDal;
using BaseDal.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using Proline.CommonUtils.BaseEntities;
using Proline.CommonUtils.Metrics;
using Proline.CommonUtils.PLogger.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace JournalDal

{

    /// <summary>
    /// Implements IAuditLog through SaveAuditRecord and SaveAuditBulkRecords. Dispose stops the
    /// journal consumer thread.
    /// </summary>
    public class JournalMongoDal : BaseMongoDal,IAuditLog,IDisposable
    {

        #region members

        /// <summary>
        /// Journal records, one collection per key made of the partition name, an underscore, a
        /// two-digit year and a two-digit month. The writer and JournalRecordsQueryable must build
        /// this key the same way.
        /// </summary>
        private JournalRecordPartitionedCollection _journalRecordPartitionedCollection;
        /// <summary>
        /// Module, action, tag-key and tag-value lookups are partitioned by partition name only,
        /// with no month. Each document's Id is the value itself.
        /// </summary>
        private JournalBasePartitionedCollection<JournalModuleEntity> _journalModulePartitionedCollection;
        private JournalBasePartitionedCollection<JournalActionEntity> _journalActionPartitionedCollection;
        private JournalBasePartitionedCollection<JournalTagKeyEntity> _journalTagsKeysPartitionedCollection;
        private JournalBasePartitionedCollection<JournalTagEntity> _journalTagsValuesPartitionedCollection;
        /// <summary>
        /// Origin apps, partitions and environments are single global collections, read directly
        /// from _database.
        /// </summary>
        private IMongoCollection<JournalOriginAppEntity> _originsAppsCollection;
        private IMongoCollection<JournalPartitionEntity> _partitionsCollection;
        private IMongoCollection<JournalEnvironmentEntity> _environmentsCollection;
        /// <summary>
        /// Metrics are partitioned by partition name only. JournalMetricsQueryable ignores its time
        /// argument.
        /// </summary>
        private JournalMetricsPartitionedCollection _metricsPartitionedCollection;
        /// <summary>
        /// Set by Dispose and polled by the consumer thread between its steps.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Tag values are keyed as partition plus "." plus the whole tag, for example
        /// "Sales.env:prod". Only the presence of a key matters; the bool is always true.
        /// </summary>
        private static ConcurrentDictionary<string, bool> _tagsValuesMap = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Tag keys are keyed as partition plus "." plus key. The same scheme is used for modules
        /// and actions.
        /// </summary>
        private static ConcurrentDictionary<string, bool> _tagsKeysMap = new ConcurrentDictionary<string, bool>();
        private static ConcurrentDictionary<string, bool> _modulesMap = new ConcurrentDictionary<string, bool>();
        private static ConcurrentDictionary<string, bool> _actionsMap = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Origin apps, partitions and environments are global, so these three maps are keyed by
        /// the bare value. Nothing here removes entries, so a value is written at most once per
        /// process by this check.
        /// </summary>
        private static ConcurrentDictionary<string, bool> _originsAppMap = new ConcurrentDictionary<string, bool>();
        private static ConcurrentDictionary<string, bool> _partitionsMap = new ConcurrentDictionary<string, bool>();
        private static ConcurrentDictionary<string, bool> _environmentsMap = new ConcurrentDictionary<string, bool>();

        #endregion

        #region Audits

        /// <summary>
        /// Returns at once and does the save on the thread pool. The discarded task means
        /// exceptions from the save or the key-value upserts never reach the caller.
        /// </summary>
        public void SaveAuditRecord(AuditLogInfo auditInfo)
        {
            _ = Task.Run(() =>
            {
                DbAudit.Save(auditInfo);
                AddAuditLogKeyValue(auditInfo);
            });
        }

        /// <summary>
        /// The whole list is saved in one bulk call before any key values are added. The key-value
        /// upserts then run one record at a time.
        /// </summary>
        public void SaveAuditBulkRecords(List<AuditLogInfo> auditInfoList)
        {
            _ = Task.Run(() =>
            {
                DbAudit.SaveBulk(auditInfoList);
                foreach (AuditLogInfo auditInfo in auditInfoList)
                {
                    AddAuditLogKeyValue(auditInfo);
                }
            });
        }

        /// <summary>
        /// Upserts four lookup documents, each adding one value to its Values list. For a record
        /// with DataBaseName "Crm" and CollectionName "Users", the document "DataBaseName" gains
        /// "Crm" and the document "CollectionName.Crm" gains "Users". Collection and entity names
        /// are therefore listed per database, while actions are listed globally.
        /// </summary>
        private void AddAuditLogKeyValue(AuditLogInfo auditInfo)
        {
            DbAuditLogKeyValue.AddToSet(x => x.Id == "DataBaseName", x => x.Values, auditInfo.DataBaseName, new UpdateOptionsEx() { IsUpsert = true });
            DbAuditLogKeyValue.AddToSet(x => x.Id == $"{nameof(AuditLogInfo.CollectionName)}.{auditInfo.DataBaseName}", x => x.Values, auditInfo.CollectionName, new UpdateOptionsEx() { IsUpsert = true });
            DbAuditLogKeyValue.AddToSet(x => x.Id == $"{nameof(AuditLogInfo.EntityName)}.{auditInfo.DataBaseName}", x => x.Values, auditInfo.EntityName, new UpdateOptionsEx() { IsUpsert = true });
            DbAuditLogKeyValue.AddToSet(x => x.Id == nameof(AuditLogInfo.Action), x => x.Values, auditInfo.Action.ToString(), new UpdateOptionsEx() { IsUpsert = true });
        }

        #endregion

        #region public

        /// <summary>
        /// Earliest journal record Time seen so far. It is loaded from config at startup and only
        /// lowered, never raised, by HandleSearchParams. The default value means none is known yet.
        /// </summary>
        public DateTime FirstJournalDate { get; private set; }

        /// <summary>
        /// Audit entries, created in the constructor with single-member index keys for lookups by
        /// database, time, record, entity and user.
        /// </summary>
        public EntitiesCollectionRef<AuditLogInfo> DbAudit { get; }
        public EntitiesCollectionRef<AuditLogKeyValue> DbAuditLogKeyValue { get; }

        public EntitiesCollectionRef<UserActivitiesEntity> UsersActivities { get; }
        public EntitiesCollectionRef<AskAIAuditEntity> AskAIAudit { get; }
        #endregion

        #region ctor

        /// <summary>
        /// The static constructor runs once, before the first instance is built. This registers the
        /// convention before any JournalRecordEntity is serialized, since MongoDB class maps pick
        /// up conventions only when they are created.
        /// </summary>
        static JournalMongoDal()
        {
            SetMongoDbRuntimeConventions();
        }

        /// <summary>
        /// The pack's filter accepts every type. Which members are affected is decided by the
        /// IgnoreDefaultPropertiesConvention it holds.
        /// </summary>
        static void SetMongoDbRuntimeConventions()
        {
            // Register a convention pack at runtime
            var conventionPack = new ConventionPack
            {
                new IgnoreDefaultPropertiesConvention<JournalRecordEntity>()
            };

            ConventionRegistry.Register(
                "IgnoreDefaultPropertiesConvention for JournalRecordEntity",
                conventionPack,
                t => true
            );
        }

        /// <summary>
        /// Unbounded FIFO queue between SaveJournalRecord (producers on any thread) and the single
        /// consumer thread.
        /// </summary>
        BlockingCollection<JournalRecordEntity> _journalRecordsBlockingCollections = new BlockingCollection<JournalRecordEntity>();
        /// <summary>
        /// Cancelling this wakes the consumer from its blocking Take. The consumer thread, not
        /// Dispose, disposes it when it returns.
        /// </summary>
        private readonly CancellationTokenSource _journalRecordsCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The order matters: the license is set first, InitJournalRecords reads FirstJournalDate
        /// from the database, and the consumer thread starts last. That way the thread only ever
        /// sees initialized collections.
        /// </summary>
        public JournalMongoDal(MongoConfig dbConfig, LicenseRecord licenseRecord, string licenseSignature) : base(dbConfig)
        {
            SetLicense(licenseRecord, licenseSignature);

            InitJournalRecords();

            InitMetricsRecords();

            #region Audits

            // The collection is named "DbAudit" through nameof. Renaming the property would change
            // the collection it points at.
            DbAudit = new EntitiesCollectionRef<AuditLogInfo>(nameof(DbAudit), this,
                indexesCreateAction: null,
                indexesKeys: new List<Expression<Func<AuditLogInfo, object>>>
                {
                    _ => _.DataBaseName,
                    _ => _.AuditUserInfo.Time,
                    _ => _.RecordId,
                    _ => _.EntityName,
                    _ => _.AuditUserInfo.UserId,
                    _ => _.AuditUserInfo.Username,
                });
            DbAuditLogKeyValue = new EntitiesCollectionRef<AuditLogKeyValue>(nameof(DbAuditLogKeyValue), this);
            #endregion

            #region User Activities

            // User activities are indexed on Hour.
            UsersActivities = new EntitiesCollectionRef<UserActivitiesEntity>(nameof(UsersActivities), this, indexesKeys: new List<Expression<Func<UserActivitiesEntity, object>>> { _ => _.Hour });

            #endregion

            #region AskAI Audit

            // AskAI audit documents are given CreatedOn as the expiry property and a 90-day expiry
            // period.
            AskAIAudit = new EntitiesCollectionRef<AskAIAuditEntity>(nameof(AskAIAudit), this, expireDocumentsByProperty: _ => _.CreatedOn, expireDocumentsAfter: TimeSpan.FromDays(90));

            #endregion

            // Created with default settings, this is a foreground thread. It keeps the process
            // alive until Dispose makes JournalRecordsConsumer return.
            Thread thread = new Thread(JournalRecordsConsumer);
            thread.Start();
        }

        /// <summary>
        /// Builds the partitioned and global journal collections, then loads the stored earliest
        /// journal date.
        /// </summary>
        private void InitJournalRecords()
        {
            _journalRecordPartitionedCollection = new JournalRecordPartitionedCollection("JournalRecord", this);
            _journalModulePartitionedCollection = new JournalBasePartitionedCollection<JournalModuleEntity>("Module", this);
            _journalActionPartitionedCollection = new JournalBasePartitionedCollection<JournalActionEntity>("Action", this);
            _journalTagsKeysPartitionedCollection = new JournalBasePartitionedCollection<JournalTagKeyEntity>("TagsKeys", this);

            // The callback runs when a partition's TagsValues collection is created. It adds
            // separate ascending indexes on Key and Val for tag searches.
            _journalTagsValuesPartitionedCollection = new JournalBasePartitionedCollection<JournalTagEntity>("TagsValues", this, onCreateCollection: (collection) =>
            {
                var indexKeys = Builders<JournalTagEntity>.IndexKeys;
                collection.Indexes.CreateOne(new CreateIndexModel<JournalTagEntity>(indexKeys.Ascending(_ => _.Key)));
                collection.Indexes.CreateOne(new CreateIndexModel<JournalTagEntity>(indexKeys.Ascending(_ => _.Val)));
            });
            _originsAppsCollection = _database.GetCollection<JournalOriginAppEntity>("OriginApps");
            _partitionsCollection = _database.GetCollection<JournalPartitionEntity>("Partitions");
            _environmentsCollection = _database.GetCollection<JournalEnvironmentEntity>("Environments");

            // Reads the value that HandleSearchParams saves with SaveConfig under the same name.
            FirstJournalDate = GetConfig<DateTime>(nameof(FirstJournalDate));
        }

        private void InitMetricsRecords()
        {
            _metricsPartitionedCollection = new JournalMetricsPartitionedCollection("Metrics", this);
        }

        #endregion

        #region Public

        /// <summary>
        /// Repeat calls do nothing because of the _disposed check. Cancel breaks a blocked Take at
        /// once. A consumer that is busy saving finishes its current batch and exits when it next
        /// checks _disposed. Dispose does not wait for the thread.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _journalRecordsCancellationTokenSource.Cancel();
                _disposed = true;
            }
        }

        /// <summary>
        /// Assigns a new ObjectId string when Id is null or empty, so every queued record carries
        /// an Id before it is written. The call returns without waiting for the database.
        /// </summary>
        public void SaveJournalRecord(JournalRecordEntity journalRecord)
        {
            if (string.IsNullOrEmpty(journalRecord.Id)) { journalRecord.Id = ObjectId.GenerateNewId().ToString(); }
            _journalRecordsBlockingCollections.Add(journalRecord);
        }

        /// <summary>
        /// Builds the same partition-plus-"_yyMM" key as the consumer's grouping, so it reads only
        /// the one month collection that contains time. A range across months needs one call per
        /// month.
        /// </summary>
        public IQueryable<JournalRecordEntity> JournalRecordsQueryable(string partition, DateTime time)
        {

            return _journalRecordPartitionedCollection.AsQueryable($"{partition}{time.ToString("_yyMM")}");

        }

        /// <summary>
        /// Runs on the thread started by the constructor. It loops until _disposed is set, writing
        /// one batch per pass and pausing about a second between passes.
        /// </summary>
        private void JournalRecordsConsumer()
        {
            try
            {
                while (!_disposed)
                {
                    List<JournalRecordEntity> list = new List<JournalRecordEntity>();
                    try
                    {
                        // Blocks until at least one record is queued. If the token is cancelled it
                        // throws, and the catch below disposes the token source and ends the
                        // thread.
                        var entity = _journalRecordsBlockingCollections.Take(_journalRecordsCancellationTokenSource.Token);
                        list.Add(entity);
                    }
                    catch
                    {
                        _journalRecordsCancellationTokenSource.Dispose();
                        return;
                    }
                    // Checked again after waking, so a record taken just as Dispose ran is not
                    // written.
                    if (_disposed)
                    {
                        _journalRecordsCancellationTokenSource.Dispose();
                        return;
                    }
                    // Drains everything else already queued without blocking, so a burst is
                    // written in one pass.
                    while (_journalRecordsBlockingCollections.TryTake(out JournalRecordEntity entity))
                    {
                        list.Add(entity);
                    }
                    if (_disposed)
                    {
                        _journalRecordsCancellationTokenSource.Dispose();
                        return;
                    }
                    try
                    {
                        // Lookup values are recorded before the records themselves are saved. An
                        // exception here skips saving the whole batch.
                        list.ForEach(x => HandleSearchParams(x));
                        // The grouping key has no separator between the partition and the month
                        // suffix. Partition "Sales" gives "Sales_yyMM" for each month present, so
                        // one batch can write to several collections. A null Partition gives a key
                        // that is only the suffix.
                        foreach (var item in list.GroupBy(x => x.Partition + x.Time.ToString("_yyMM")).Select(group => new { Partition = group.Key, Records = group.ToList() }).ToList())
                        {
                            SaveJournalRecords(item.Partition, item.Records);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error from indexing or saving loses the rest of this batch only; it is
                        // traced and the loop goes on with the records queued later.
                        System.Diagnostics.Trace.TraceError($"JournalDal: journal records batch not saved: {ex}");
                    }
                    // The pause lets records accumulate into larger bulk writes. It also delays
                    // noticing Dispose by up to a second when the thread is not blocked in Take.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// GetOrCreate creates the collection on first use for a key, which runs
        /// JournalRecordCollection.OnCollectionCreated to build its indexes.
        /// </summary>
        private void SaveJournalRecords(string partition, List<JournalRecordEntity> records)
        {
            _journalRecordPartitionedCollection.GetOrCreate(partition).SaveBulk(records);
        }

        /// <summary>
        /// The outer key of metricsMap is the partition. Only the inner dictionary's values are
        /// saved, as one bulk call per partition, and the inner keys are not stored.
        /// </summary>
        public void SaveMetricsRecord(DateTime minute, Dictionary<string, Dictionary<string, MetricsRecordEntity>> metricsMap)
        {
            foreach (var item in metricsMap)
            {
                _metricsPartitionedCollection.GetOrCreate(item.Key).SaveBulk(item.Value.Values.ToList());
            }
        }

        /// <summary>
        /// Reads the partition's metrics. The metrics collections are not kept per month, so time is
        /// not used.
        /// </summary>
        public IQueryable<MetricsRecordEntity> JournalMetricsQueryable(string partition, DateTime time)
        {
            return _metricsPartitionedCollection.AsQueryable(partition);

        }

        #endregion

        #region Private

        /// <summary>
        /// Runs on the consumer thread for each record before it is saved. It writes each lookup
        /// value only when the matching static map lacks it, and marks the map before writing.
        /// </summary>
        private void HandleSearchParams(JournalRecordEntity journalRecord)
        {

            // Each record earlier than the stored date lowers it and persists it immediately. A
            // batch in descending time order can therefore call SaveConfig once per record.
            if (FirstJournalDate == default(DateTime) || journalRecord.Time < FirstJournalDate)
            {
                FirstJournalDate = journalRecord.Time;
                SaveConfig(nameof(FirstJournalDate), FirstJournalDate);
            }

            
            // Modules and actions are tracked per partition. Module "Billing" in partitions
            // "Sales" and "Ops" is saved into both partitions' Module collections.
            if (!string.IsNullOrEmpty(journalRecord.Module) && !_modulesMap.ContainsKey($"{journalRecord.Partition}.{journalRecord.Module}"))
            {
                _modulesMap[$"{journalRecord.Partition}.{journalRecord.Module}"] = true;
                JournalModuleEntity journalModuleEntity = new JournalModuleEntity() { Id = journalRecord.Module };
                _journalModulePartitionedCollection.GetOrCreate(journalRecord.Partition).Save(journalModuleEntity);
            }
            if (!string.IsNullOrEmpty(journalRecord.Action) && !_actionsMap.ContainsKey($"{journalRecord.Partition}.{journalRecord.Action}"))
            {
                _actionsMap[$"{journalRecord.Partition}.{journalRecord.Action}"] = true;
                JournalActionEntity journalActionEntity = new JournalActionEntity() { Id = journalRecord.Action };
                _journalActionPartitionedCollection.GetOrCreate(journalRecord.Partition).Save(journalActionEntity);
            }
            // A ReplaceOne with IsUpsert inserts the document when no document with that Id exists
            // and replaces it otherwise. Repeated writes from separate processes therefore leave
            // one document.
            if (!string.IsNullOrEmpty(journalRecord.OriginApp) && !_originsAppMap.ContainsKey(journalRecord.OriginApp))
            {
                _originsAppMap[journalRecord.OriginApp] = true;
                JournalOriginAppEntity journalOriginAppEntity = new JournalOriginAppEntity() { Id = journalRecord.OriginApp };
                _originsAppsCollection.ReplaceOne(x => x.Id == journalOriginAppEntity.Id, journalOriginAppEntity, new ReplaceOptions { IsUpsert = true });
            }
            // The partition name itself is listed globally so PartitionsQueryable can enumerate
            // partitions.
            if (!string.IsNullOrEmpty(journalRecord.Partition) && !_partitionsMap.ContainsKey(journalRecord.Partition))
            {
                _partitionsMap[journalRecord.Partition] = true;
                JournalPartitionEntity journalPartitionEntity = new JournalPartitionEntity() { Id = journalRecord.Partition };
                _partitionsCollection.ReplaceOne(x => x.Id == journalPartitionEntity.Id, journalPartitionEntity, new ReplaceOptions { IsUpsert = true });
            }
            if (!string.IsNullOrEmpty(journalRecord.Environment) && !_environmentsMap.ContainsKey(journalRecord.Environment))
            {
                _environmentsMap[journalRecord.Environment] = true;
                JournalEnvironmentEntity journalEnvironmentEntity = new JournalEnvironmentEntity() { Id = journalRecord.Environment };
                _environmentsCollection.ReplaceOne(x => x.Id == journalEnvironmentEntity.Id, journalEnvironmentEntity, new ReplaceOptions { IsUpsert = true });
            }
            if (journalRecord.Tags != null && journalRecord.Tags.Count > 0)
            {
                foreach (var tag in journalRecord.Tags)
                {
                    // Splits only at the first colon. "env:prod:eu" gives key "env" and value
                    // "prod:eu", "env:" gives an empty value, and a tag with no colon is skipped
                    // entirely.
                    string[] tagParts = tag.Split(new char[] { ':' }, 2);
                    if (tagParts.Length == 2)
                    {
                        string key = tagParts[0];
                        string value = tagParts[1];

                        // Tag keys are only checked when a tag value is new. Every new key arrives
                        // with a new tag value, so each key still reaches this check.
                        if (!_tagsValuesMap.ContainsKey($"{journalRecord.Partition}.{tag}"))
                        {
                            _tagsValuesMap[$"{journalRecord.Partition}.{tag}"] = true;
                            JournalTagEntity journalTagEntity = new JournalTagEntity() { Id = tag, Key = key, Val = value };
                            _journalTagsValuesPartitionedCollection.GetOrCreate(journalRecord.Partition).Save(journalTagEntity);

                            if (!_tagsKeysMap.ContainsKey($"{journalRecord.Partition}.{key}"))
                            {
                                _tagsKeysMap[$"{journalRecord.Partition}.{key}"] = true;
                                JournalTagKeyEntity journalTagKeyEntity = new JournalTagKeyEntity() { Id = key };
                                _journalTagsKeysPartitionedCollection.GetOrCreate(journalRecord.Partition).Save(journalTagKeyEntity);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Partitions, origin apps and environments are global, so these queries take no partition.
        /// </summary>
        public IQueryable<JournalPartitionEntity> PartitionsQueryable()
        {
            return _partitionsCollection.AsQueryable();
        }
        public IQueryable<JournalOriginAppEntity> OriginsAppsQueryable()
        {
            return _originsAppsCollection.AsQueryable();
        }

        public IQueryable<JournalEnvironmentEntity> JournalEnvironmentsQueryable()
        {
            return _environmentsCollection.AsQueryable();
        }

        /// <summary>
        /// The lookup collections have no month suffix, so the partition name alone selects them.
        /// </summary>
        public IQueryable<JournalModuleEntity> JournalModuleQueryable(string partition)
        {
            return _journalModulePartitionedCollection.AsQueryable(partition);
        }

        public IQueryable<JournalActionEntity> JournalActionsQueryable(string partition)
        {
            return _journalActionPartitionedCollection.AsQueryable(partition);
        }

        public IQueryable<JournalTagKeyEntity> JournalTagKeysQueryable(string partition)
        {
            return _journalTagsKeysPartitionedCollection.AsQueryable(partition);
        }

        public IQueryable<JournalTagEntity> JournalTagsQueryable(string partition)
        {
            return _journalTagsValuesPartitionedCollection.AsQueryable(partition);
        }
        #endregion

        /// <summary>
        /// Per-partition metrics collection. It passes throwExceptionIfExist: false and registers
        /// OnCollectionCreated to build its indexes.
        /// </summary>
        public class JournalMetricsCollection : MongoCollectionRefIdEx<MetricsRecordEntity, string>
        {
            public JournalMetricsCollection(string collectionName, BaseMongoDal dal) : base(collectionName, dal,
                onCreateCollection: OnCollectionCreated, throwExceptionIfExist: false)
            {

            }
            /// <summary>
            /// Time is indexed descending, and Tags, Process and Name ascending, each as a separate
            /// single-field index.
            /// </summary>
            public static void OnCollectionCreated(IMongoCollection<MetricsRecordEntity> collection)
            {
                var indexKeys = Builders<MetricsRecordEntity>.IndexKeys;
                collection.Indexes.CreateOne(new CreateIndexModel<MetricsRecordEntity>(indexKeys.Descending(_ => _.Time)));
                collection.Indexes.CreateOne(new CreateIndexModel<MetricsRecordEntity>(indexKeys.Ascending(_ => _.Tags)));
                collection.Indexes.CreateOne(new CreateIndexModel<MetricsRecordEntity>(indexKeys.Ascending(_ => _.Process)));
                collection.Indexes.CreateOne(new CreateIndexModel<MetricsRecordEntity>(indexKeys.Ascending(_ => _.Name)));
            }
        }
        /// <summary>
        /// Builds one JournalMetricsCollection per partition, named through the base class's
        /// GetCollectionName.
        /// </summary>
        public class JournalMetricsPartitionedCollection : MongoPartitionedCollectionEx<MetricsRecordEntity, JournalMetricsCollection, string>
        {
            public JournalMetricsPartitionedCollection(string collectionPrefix, BaseMongoDal dal) : base(collectionPrefix, dal)
            {

            }

            protected override JournalMetricsCollection CreateMongoCollectionEx(string partition)
            {
                return new JournalMetricsCollection(GetCollectionName(partition), _dal);
            }
        }
        public class JournalRecordCollection : MongoCollectionRefIdEx<JournalRecordEntity, string>
        {
            public JournalRecordCollection(string collectionName, BaseMongoDal dal) : base(collectionName, dal,
                onCreateCollection: OnCollectionCreated, throwExceptionIfExist: false)
            {
                
            }
            /// <summary>
            /// The TTL index uses ExpireAfter zero, so MongoDB deletes a record once the date in
            /// its TTL field has passed. Records without a date in TTL are never expired.
            /// </summary>
            public static void OnCollectionCreated(IMongoCollection<JournalRecordEntity> collection)
            {
                var indexKeys = Builders<JournalRecordEntity>.IndexKeys;
                collection.Indexes.CreateOne(new CreateIndexModel<JournalRecordEntity>(indexKeys.Descending(_ => _.Time)));
                collection.Indexes.CreateOne(new CreateIndexModel<JournalRecordEntity>(indexKeys.Ascending(_ => _.Tags)));
                collection.Indexes.CreateOne(new CreateIndexModel<JournalRecordEntity>(indexKeys.Ascending(_ => _.LogLevel)));
                collection.Indexes.CreateOne(new CreateIndexModel<JournalRecordEntity>(indexKeys.Ascending(_ => _.OriginApp)));
                collection.Indexes.CreateOne(new CreateIndexModel<JournalRecordEntity>(indexKeys.Ascending(_ => _.Environment)));
                collection.Indexes.CreateOne(new CreateIndexModel<JournalRecordEntity>(indexKeys.Ascending(_ => _.Action)));
                collection.Indexes.CreateOne(
                    new CreateIndexModel<JournalRecordEntity>(
                        indexKeys.Ascending(_ => _.TTL),
                        new CreateIndexOptions { ExpireAfter = TimeSpan.FromSeconds(0) }
                    )
                );
            }
        }
        /// <summary>
        /// Called through GetOrCreate with partition-plus-month keys from the consumer and
        /// JournalRecordsQueryable.
        /// </summary>
        public class JournalRecordPartitionedCollection : MongoPartitionedCollectionEx<JournalRecordEntity, JournalRecordCollection, string>
        {
            public JournalRecordPartitionedCollection(string collectionPrefix, BaseMongoDal dal) : base(collectionPrefix, dal)
            {

            }

            protected override JournalRecordCollection CreateMongoCollectionEx(string partition)
            {
                return new JournalRecordCollection(GetCollectionName(partition), _dal);
            }
        }

        /// <summary>
        /// Generic partitioned lookup collection for entities whose Id is a string. It is used for
        /// modules, actions, tag keys and tag values.
        /// </summary>
        public class JournalBasePartitionedCollection<T> : MongoPartitionedCollectionEx<T, MongoCollectionRefIdEx<T, string>, string> where T : IEntityRefId<string>
        {
            public JournalBasePartitionedCollection(string collectionPrefix, BaseMongoDal dal, Action<IMongoCollection<T>> onCreateCollection = null) : base(collectionPrefix, dal, onCreateCollection)
            {

            }

            /// <summary>
            /// Passes on the onCreateCollection callback given to the constructor, so only
            /// partitions of a collection built with one, such as TagsValues, get extra indexes.
            /// </summary>
            protected override MongoCollectionRefIdEx<T, string> CreateMongoCollectionEx(string partition)
            {
                return new MongoCollectionRefIdEx<T, string>(GetCollectionName(partition), _dal, _onCreateCollection, false);
            }
        }
    }

}
