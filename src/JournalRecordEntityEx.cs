/*
 * Extension helpers that append tags and detail sections to a journal record, creating each
 * collection on first use.
 */
using Newtonsoft.Json;

namespace JournalDal
{
    public static class JournalRecordEntityEx
    {
        /// <summary>
        /// One static lock is shared by every record, so all additions, including the lazy creation
        /// of the collections, run one at a time.
        /// </summary>
        static readonly object JournalRecordEntityExLock = new object();
        public static void AddTag(this JournalRecordEntity journalRecord, string key, string value)
        {
            lock (JournalRecordEntityExLock)
            {
                journalRecord.Tags ??= new HashSet<string>();
                // The pair is lower-cased, so ("User", "Bob") is stored as "user:bob", and the set
                // drops duplicates.
                journalRecord.Tags.Add((key + ":" + value).ToLower());
            }
        }
        public static void AddDetails(this JournalRecordEntity journalRecord, string header, string body)
        {
            lock (JournalRecordEntityExLock)
            {
                journalRecord.Details ??= new List<JournalRecordDetail>();
                journalRecord.Details.Add(new JournalRecordDetail() { Header = header, Body = body });
            }
        }
        public static void AddDetails(this JournalRecordEntity journalRecord, string header, object body)
        {
            // Serializes the body to JSON and reuses the string overload.
            AddDetails(journalRecord, header, JsonConvert.SerializeObject(body));
        }
    }
}
