/*
 * Wraps a Mongo data layer for journal records and metrics. The constructor fills in a default
 * database name before building that layer. CreateJournalRecord stamps a new record with the
 * machine name, origin app and a UTC start time. SaveJournalRecord later turns that start time
 * into an elapsed duration before storing the record.
 */
using BaseDal;
using BaseDal.Models;
using Proline.CommonUtils.Metrics;

namespace JournalDal
{
    public class JournalApi
    {
        public JournalMongoDal Dal;
        public string? OriginApp { get; set; }
        public JournalApi(MongoConfig dbConfig, LicenseRecord licenseRecord, string? licenseSignature)
        {
            if (string.IsNullOrEmpty(dbConfig.DbName))
            {
                dbConfig.DbName = "Journal";
            }
            Dal = new JournalMongoDal(dbConfig, licenseRecord, licenseSignature);
        }
        public JournalRecordEntity CreateJournalRecord(string partition, string module, string action, LogLevelType logLevel = LogLevelType.Info)
        {
            return new JournalRecordEntity { Environment = Environment.MachineName, OriginApp = this.OriginApp, Time = DateTime.UtcNow, Partition = partition, Module = module, Action = action, LogLevel = logLevel };
        }
        public void SaveJournalRecord(JournalRecordEntity journalRecord)
        {
            // A record built without a Time skips the duration. Otherwise Timespan is the seconds
            // between creation and save; a record created 2.5 s earlier gets 2.5.
            if (journalRecord.Time != DateTime.MinValue)
            {
                journalRecord.Timespan = (decimal)(DateTime.UtcNow - journalRecord.Time).TotalSeconds;
            }
            if (journalRecord.LogLevel == LogLevelType.Debug)
            {
                // Debug records expire 30 days out unless the caller already set a TTL.
                journalRecord.TTL ??= DateTime.UtcNow.AddDays(30);
            }
            this.Dal.SaveJournalRecord(journalRecord);
        }
        public void SaveMetrics(DateTime minute, Dictionary<string, Dictionary<string, MetricsRecordEntity>> metricsMap)
        {
            this.Dal.SaveMetricsRecord(minute, metricsMap);
        }
    }
}
