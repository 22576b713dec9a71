/*
 * Runs each test against a real MongoDB server, with a fresh database and partition named by
 * NewName, so collections, indexes and value lists start empty. Most tests save through JournalApi
 * or its Dal and read back through the Dal's queryables. Raw and IndexOn open the same server
 * directly to inspect collection names and indexes. Journal and audit reads go through Poll
 * because those saves are written later. Metrics, user activities and AskAIAudit saves are read
 * without Poll, so the tests expect those writes to be done when the call returns.
 */
using BaseDal.Models;
using JournalDal;
using MongoDB.Bson;
using MongoDB.Driver;
using Proline.CommonUtils.Metrics;
using Proline.CommonUtils.PLogger.Models;
using Xunit;

namespace JournalDal.Tests
{
    /// <summary>
    /// Runs against the MongoDB server at MONGODB_URI (the stand-in, stubs/mongod.py). The DAL's
    /// maps of values already saved are static, so each test takes a database and a partition of
    /// its own.
    /// </summary>
    public class JournalTests
    {
        /// <summary>
        /// Falls back to the default local port when MONGODB_URI is unset.
        /// </summary>
        static readonly string Uri = Environment.GetEnvironmentVariable("MONGODB_URI") ?? "mongodb://localhost:27017";

        /// <summary>
        /// Takes the first 12 of the 32 hex digits of a dashless GUID, so NewName("P") gives a
        /// 13-character name such as P followed by 12 hex digits.
        /// </summary>
        static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// The OriginApp set here is the value SavedRecordReadsBackWithTagsDetailsTimespanAndTtl
        /// expects to find on saved records.
        /// </summary>
        static JournalApi NewApi(string dbName) =>
            new JournalApi(new MongoConfig { ConnectionString = Uri, DbName = dbName }, null, null) { OriginApp = "TestApp" };

        /// <summary>
        /// Opens a separate client, so checks on collection names and indexes do not depend on what
        /// the Dal exposes.
        /// </summary>
        static IMongoDatabase Raw(string dbName) => new MongoClient(Uri).GetDatabase(dbName);

        /// <summary>
        /// Single throws unless exactly one index key contains field, so a missing or duplicated
        /// index fails the test here.
        /// </summary>
        static BsonDocument IndexOn(string dbName, string collection, string field) =>
            Raw(dbName).GetCollection<BsonDocument>(collection).Indexes.List().ToList().Single(x => x["key"].AsBsonDocument.Contains(field));

        /// <summary>The consumer writes about a second after a save: read until count items come, within a bound.</summary>
        static List<T> Poll<T>(Func<IEnumerable<T>> read, int count = 1)
        {
            // After 15 seconds the last read is returned even if it has fewer than count items, so
            // the caller's assertion reports the shortfall instead of the test hanging.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            List<T> items;
            // read is called again on each pass, so every loop runs a fresh query rather than a
            // cached list.
            while ((items = read().ToList()).Count < count && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            return items;
        }

        [Fact]
        public void ApiWithoutDbNameWritesToJournalDatabase()
        {
            var config = new MongoConfig { ConnectionString = Uri };
            var partition = NewName("P");
            using var dal = new JournalApi(config, null, null).Dal;
            // DbName is left null here; the test expects JournalApi to fill it in on the same
            // config object with "Journal".
            dal.SaveJournalRecord(new JournalRecordEntity { Partition = partition, Time = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc) });

            // A May 2024 record is expected in a collection suffixed with the two-digit year and
            // month, _2405.
            var records = Poll(() => Raw("Journal").GetCollection<BsonDocument>($"JournalRecord_{partition}_2405").Find(FilterDefinition<BsonDocument>.Empty).ToList());
            Assert.Equal("Journal", config.DbName);
            Assert.Single(records);
        }

        [Fact]
        public void SavedRecordReadsBackWithTagsDetailsTimespanAndTtl()
        {
            var partition = NewName("P");
            var api = NewApi(NewName("D"));
            using var dal = api.Dal;
            // Debug level is expected to get a TTL about 30 days ahead; the default level of info
            // is expected to get none.
            var debug = api.CreateJournalRecord(partition, CustomModuleNames.Finance, "Pay", LogLevelType.Debug);
            debug.AddTag("UserId", "AbC");
            debug.AddDetails("text", "plain body");
            debug.AddDetails("object", new { Amount = 5 });
            var info = api.CreateJournalRecord(partition, CustomModuleNames.Finance, "View");
            var undated = api.CreateJournalRecord(partition, CustomModuleNames.Finance, "Old");
            // Time MinValue puts this record in a collection of its own month, and its preset
            // Timespan of 7 is expected to be kept.
            undated.Time = DateTime.MinValue;
            undated.Timespan = 7;
            var ownTtl = api.CreateJournalRecord(partition, CustomModuleNames.Finance, "Keep", LogLevelType.Debug);
            // An explicit TTL on a Debug record is expected to be kept, not replaced by the 30-day
            // one.
            ownTtl.TTL = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The 50 ms pause makes the elapsed Timespan of the first records at least 0.04 s, the
            // lower bound checked below.
            Thread.Sleep(50);
            api.SaveJournalRecord(debug);
            api.SaveJournalRecord(info);
            api.SaveJournalRecord(undated);
            api.SaveJournalRecord(ownTtl);

            // Three records share debug.Time's month; undated is in another collection.
            // ToDictionary throws if two saved records share an Action.
            var records = Poll(() => dal.JournalRecordsQueryable(partition, debug.Time), 3).ToDictionary(x => x.Action);
            var saved = records["Pay"];
            Assert.Equal(Environment.MachineName, saved.Environment);
            Assert.Equal("TestApp", saved.OriginApp);
            // Tag key and value are expected lowercased and joined by a colon: "UserId" and "AbC"
            // give "userid:abc".
            Assert.Equal(new[] { "userid:abc" }, saved.Tags);
            // A string detail keeps its text, while an object detail is expected as JSON.
            Assert.Equal(new[] { "text:plain body", "object:{\"Amount\":5}" }, saved.Details.Select(x => $"{x.Header}:{x.Body}"));
            Assert.InRange(saved.Timespan, 0.04m, 5m);
            Assert.InRange(saved.TTL!.Value, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30));
            Assert.Null(records["View"].TTL);
            Assert.Equal(ownTtl.TTL, records["Keep"].TTL);
            // undated is read from the collection for DateTime.MinValue's month.
            Assert.Equal(7m, Poll(() => dal.JournalRecordsQueryable(partition, DateTime.MinValue)).Single().Timespan);
        }

        [Fact]
        public void RecordsOfTwoMonthsGoToTwoCollections()
        {
            var partition = NewName("P");
            var api = NewApi(NewName("D"));
            using var dal = api.Dal;
            // One hour before the month boundary; the record is expected in the 2405 collection.
            var may = new DateTime(2024, 5, 31, 23, 0, 0, DateTimeKind.Utc);
            // Two hours after may, but in the 2406 collection, so each month query returns exactly
            // one record.
            var june = new DateTime(2024, 6, 1, 1, 0, 0, DateTimeKind.Utc);
            dal.SaveJournalRecord(new JournalRecordEntity { Partition = partition, Action = "May", Time = may });
            dal.SaveJournalRecord(new JournalRecordEntity { Partition = partition, Action = "June", Time = june });

            Assert.Equal("June", Poll(() => dal.JournalRecordsQueryable(partition, june)).Single().Action);
            Assert.Equal("May", Poll(() => dal.JournalRecordsQueryable(partition, may)).Single().Action);
        }

        [Fact]
        public void RecordsAfterAFailedWriteAreStillSaved()
        {
            var partition = NewName("P");
            var api = NewApi(NewName("D"));
            using var dal = api.Dal;
            // The '$' in the partition makes the collection name one the server refuses, so this
            // save's write fails.
            dal.SaveJournalRecord(new JournalRecordEntity { Partition = "bad$" + partition, Module = "M", Time = DateTime.UtcNow });
            // FirstJournalDate is set after the batch is taken and before the server refuses the '$' name.
            Poll(() => dal.FirstJournalDate == default ? new bool[0] : new[] { true });
            // Saved only after the failed write has started, so it checks that the writer goes on.
            var record = api.CreateJournalRecord(partition, "M", "Run");
            api.SaveJournalRecord(record);

            Assert.Single(Poll(() => dal.JournalRecordsQueryable(partition, record.Time)));
        }

        [Fact]
        public void SearchListsHoldEachSavedValue()
        {
            var partition = NewName("P");
            var origin = NewName("O");
            var environment = NewName("E");
            var api = NewApi(NewName("D"));
            using var dal = api.Dal;
            var record = new JournalRecordEntity { Partition = partition, OriginApp = origin, Environment = environment, Module = CustomModuleNames.Deals, Action = "Open", Time = DateTime.UtcNow };
            // The value contains a colon: the tag is expected as "env:a:b" with key "env" and
            // value "a:b", split at the first colon.
            record.AddTag("Env", "a:B");
            // A tag without a colon, added directly to Tags, is expected to appear in neither the
            // tag nor the tag-key lists.
            record.Tags.Add("plain");
            dal.SaveJournalRecord(record);
            // An empty Module is expected to be left out of the module list, while its Action
            // "Close" is still listed.
            dal.SaveJournalRecord(new JournalRecordEntity { Partition = partition, Module = "", Action = "Close", Time = DateTime.UtcNow });

            // Waits for both actions, since the lists fill only when the records are written.
            Assert.Equal(new[] { "Close", "Open" }, Poll(() => dal.JournalActionsQueryable(partition), 2).Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(new[] { CustomModuleNames.Deals }, dal.JournalModuleQueryable(partition).Select(x => x.Id).ToList());
            Assert.Contains(dal.PartitionsQueryable().ToList(), x => x.Id == partition);
            // The second record sets no OriginApp or Environment, and the database is new, so each
            // list holds just the first record's value.
            Assert.Equal(new[] { origin }, dal.OriginsAppsQueryable().Select(x => x.Id).ToList());
            Assert.Equal(new[] { environment }, dal.JournalEnvironmentsQueryable().Select(x => x.Id).ToList());
            Assert.Equal(new[] { "env" }, dal.JournalTagKeysQueryable(partition).Select(x => x.Id).ToList());
            var tag = dal.JournalTagsQueryable(partition).ToList().Single();
            Assert.Equal(("env:a:b", "env", "a:b"), (tag.Id, tag.Key, tag.Val));
        }

        [Fact]
        public void FirstJournalDateIsEarliestAndReloads()
        {
            var partition = NewName("P");
            var dbName = NewName("D");
            var early = new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            using (var dal = NewApi(dbName).Dal)
            {
                dal.SaveJournalRecord(new JournalRecordEntity { Partition = partition, Action = "A", Time = early });
                dal.SaveJournalRecord(new JournalRecordEntity { Partition = partition, Action = "B", Time = early.AddDays(1) });
                // Waits until both records are written before reading FirstJournalDate.
                Poll(() => dal.JournalRecordsQueryable(partition, early), 2);
                Assert.Equal(early, dal.FirstJournalDate);
            }
            // A new Dal on the same database is expected to load the earliest date that the first
            // Dal saved.
            using var reopened = NewApi(dbName).Dal;
            Assert.Equal(early, reopened.FirstJournalDate);
        }

        [Fact]
        public void MetricsGoToTheirPartitionCollections()
        {
            var billing = NewName("B");
            var other = NewName("O");
            var dbName = NewName("D");
            var api = NewApi(dbName);
            using var dal = api.Dal;
            var now = DateTime.UtcNow;
            // Metrics are keyed first by partition and then by metric name; each partition is
            // expected in its own Metrics_ collection.
            api.SaveMetrics(now, new Dictionary<string, Dictionary<string, MetricsRecordEntity>>
            {
                [billing] = new() { ["a"] = new MetricsRecordEntity { Name = "a", Time = now }, ["b"] = new MetricsRecordEntity { Name = "b", Time = now } },
                [other] = new() { ["c"] = new MetricsRecordEntity { Name = "c", Time = now } },
            });

            Assert.Equal(new[] { "a", "b" }, dal.JournalMetricsQueryable(billing, now).Select(x => x.Name).OrderBy(x => x).ToList());
            Assert.Equal(new[] { "c" }, dal.JournalMetricsQueryable(other, now).Select(x => x.Name).ToList());
            // Time is expected to be indexed descending (-1), and Tags, Process and Name ascending
            // (1).
            Assert.Equal(-1, IndexOn(dbName, $"Metrics_{billing}", "Time")["key"]["Time"].ToInt32());
            foreach (var field in new[] { "Tags", "Process", "Name" })
            {
                Assert.Equal(1, IndexOn(dbName, $"Metrics_{billing}", field)["key"][field].ToInt32());
            }
        }

        [Fact]
        public void AuditRecordsAndTheirValueListsAreSaved()
        {
            var api = NewApi(NewName("D"));
            using var dal = api.Dal;
            // RecordId and user are fixed, so only database, collection, entity and action vary
            // between records.
            AuditLogInfo Audit(string db, string collection, string entity, AuditAction action) => new AuditLogInfo
            {
                DataBaseName = db, CollectionName = collection, EntityName = entity, Action = action, RecordId = "1",
                AuditUserInfo = new AuditUserInfo { Time = DateTime.UtcNow, UserId = "7", Username = "bob" },
            };
            dal.SaveAuditRecord(Audit("Sales", "Orders", "Order", AuditAction.Insert));
            // The bulk call adds two records to the one single save, three in all.
            dal.SaveAuditBulkRecords(new List<AuditLogInfo> { Audit("Sales", "Orders", "Order", AuditAction.Update), Audit("HR", "Staff", "Person", AuditAction.Insert) });

            Assert.Equal(3, Poll(() => dal.DbAudit.AsQueryable(), 3).Count);
            // Eight values are expected: Insert occurs twice but is listed once, and collection
            // and entity names are keyed with their database, as in CollectionName.Sales.
            var values = Poll(() => dal.DbAuditLogKeyValue.AsQueryable().ToList().SelectMany(x => x.Values.Select(v => $"{x.Id}={v}")), 8);
            // Ordinal sort keeps the order fixed whatever the culture.
            Assert.Equal(new[] { "Action=Insert", "Action=Update", "CollectionName.HR=Staff", "CollectionName.Sales=Orders",
                "DataBaseName=HR", "DataBaseName=Sales", "EntityName.HR=Person", "EntityName.Sales=Order" }, values.OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void UserActivitiesKeepOneRecordPerHour()
        {
            var api = NewApi(NewName("D"));
            using var dal = api.Dal;
            var hour = new DateTime(2024, 3, 5, 14, 37, 0, DateTimeKind.Utc);
            // The Id is derived from the hour and users: 14:37 on 2024-03-05 with users 7, 7 and
            // "x" gives "2024-03-05-14.7.7.x".
            dal.UsersActivities.Save(new UserActivitiesEntity { Hour = hour, User = 7, OriginUser = 7, BoUser = "x", Activities = new() { ["login"] = 1 } });
            // Ten minutes later is the same hour, so the Id is the same, and the upsert by Id
            // replaces the first record, leaving login at 2.
            dal.UsersActivities.Save(new UserActivitiesEntity { Hour = hour.AddMinutes(10), User = 7, OriginUser = 7, BoUser = "x", Activities = new() { ["login"] = 2 } });

            var saved = dal.UsersActivities.AsQueryable().ToList().Single();
            Assert.Equal("2024-03-05-14.7.7.x", saved.Id);
            Assert.Equal(2, saved.Activities["login"]);
        }

        [Fact]
        public void AskAIAuditAndJournalRecordsHaveTheirTtlIndexes()
        {
            var partition = NewName("P");
            var dbName = NewName("D");
            var api = NewApi(dbName);
            using var dal = api.Dal;
            dal.AskAIAudit.Save(new AskAIAuditEntity { CreatedOn = DateTime.UtcNow, UserId = "7", UserPrompt = "why?" });
            var record = api.CreateJournalRecord(partition, CustomModuleNames.ETL, "Run");
            api.SaveJournalRecord(record);

            Assert.Equal("why?", dal.AskAIAudit.AsQueryable().Single().UserPrompt);
            // 90 days in seconds is 7,776,000.
            Assert.Equal(90 * 24 * 3600, IndexOn(dbName, "AskAIAudit", "CreatedOn")["expireAfterSeconds"].ToInt32());
            Poll(() => dal.JournalRecordsQueryable(partition, record.Time));
            // An expireAfterSeconds of 0 makes MongoDB delete each record once the date in its TTL
            // field has passed.
            Assert.Equal(0, IndexOn(dbName, $"JournalRecord_{partition}{record.Time:_yyMM}", "TTL")["expireAfterSeconds"].ToInt32());
        }
    }
}
