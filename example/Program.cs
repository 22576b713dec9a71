// What a caller of JournalDal does: save a journal record and a metrics map, then read them back.
// It needs a MongoDB server at MONGODB_URI (default mongodb://localhost:27017), such as stubs/mongod.py.
using BaseDal.Models;
using JournalDal;
using Proline.CommonUtils.Metrics;

var uri = Environment.GetEnvironmentVariable("MONGODB_URI") ?? "mongodb://localhost:27017";
var api = new JournalApi(new MongoConfig { ConnectionString = uri }, null, null) { OriginApp = "Example" };
// Disposing the DAL stops its writer thread, so that the process ends.
using var dal = api.Dal;
const string partition = "Billing";

var journalRecord = api.CreateJournalRecord(partition, CustomModuleNames.Finance, "Pay");
journalRecord.AddTag(JournalTagEntity.TagUserId, "7");
journalRecord.AddDetails("Invoice", new { Number = 1001, Amount = 25.5m });
api.SaveJournalRecord(journalRecord);

var now = DateTime.UtcNow;
api.SaveMetrics(now, new Dictionary<string, Dictionary<string, MetricsRecordEntity>>
{
    [partition] = new() { ["requests"] = new MetricsRecordEntity { Name = "requests", Process = "example", Time = now } },
});

// The writer thread saves the record about a second later.
var deadline = DateTime.UtcNow.AddSeconds(10);
JournalRecordEntity saved;
while ((saved = dal.JournalRecordsQueryable(partition, journalRecord.Time).FirstOrDefault(x => x.Id == journalRecord.Id)) == null && DateTime.UtcNow < deadline)
{
    Thread.Sleep(200);
}
if (saved == null)
{
    Console.WriteLine("The record was not written.");
    return 1;
}

Console.WriteLine($"record: {saved.Action} in {saved.Module} at {saved.Time:u} from {saved.OriginApp}, tags {string.Join(", ", saved.Tags)}, "
    + $"details {string.Join(", ", saved.Details.Select(x => $"{x.Header}={x.Body}"))}, saved after {saved.Timespan:0.###} s");
Console.WriteLine($"modules of {partition}: {string.Join(", ", dal.JournalModuleQueryable(partition).Select(x => x.Id))}");
Console.WriteLine($"tags of {partition}: {string.Join(", ", dal.JournalTagsQueryable(partition).Select(x => x.Id))}");
foreach (var metric in dal.JournalMetricsQueryable(partition, now))
{
    Console.WriteLine($"metrics of {partition}: {metric.Name} by {metric.Process} at {metric.Time:u}");
}
return 0;
