// Stand-in for the maker's base libraries: the entity interfaces, models and audit types that
// JournalDal uses, with only the members it calls. Not the maker's code.

namespace Proline.CommonUtils.BaseEntities
{
    public interface IEntityRefId<TId>
    {
        TId Id { get; set; }
    }

    public interface IEntityWithId<TId>
    {
        TId Id { get; set; }
    }

    /// <summary>An entity that derives its own Id; the collection asks for it when the Id is unset.</summary>
    public interface IEntityWithGenerateId<TId>
    {
        TId GenerateId();
    }

    public interface IEntityCreatedOn
    {
        DateTime CreatedOn { get; set; }
    }
}

namespace Proline.CommonUtils.Metrics
{
    public class MetricsRecordEntity : Proline.CommonUtils.BaseEntities.IEntityRefId<string>
    {
        public string Id { get; set; }
        public DateTime Time { get; set; }
        public List<string> Tags { get; set; }
        public string Process { get; set; }
        public string Name { get; set; }
    }
}

namespace Proline.CommonUtils.PLogger.Models
{
    public enum AuditAction
    {
        Insert, Update, Delete
    }

    public class AuditUserInfo
    {
        public DateTime Time { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
    }

    public class AuditLogInfo : Proline.CommonUtils.BaseEntities.IEntityRefId<string>
    {
        public string Id { get; set; }
        public string DataBaseName { get; set; }
        public string CollectionName { get; set; }
        public string EntityName { get; set; }
        public string RecordId { get; set; }
        public AuditAction Action { get; set; }
        public AuditUserInfo AuditUserInfo { get; set; }
    }

    public interface IAuditLog
    {
        void SaveAuditRecord(AuditLogInfo auditInfo);
        void SaveAuditBulkRecords(List<AuditLogInfo> auditInfoList);
    }
}

namespace BaseDal.Models
{
    public class MongoConfig
    {
        public string ConnectionString { get; set; }
        public string DbName { get; set; }
    }

    /// <summary>The licence as the caller hands it in; this stand-in only keeps it.</summary>
    public class LicenseRecord
    {
    }

    /// <summary>The distinct values seen for one audit field.</summary>
    public class AuditLogKeyValue : Proline.CommonUtils.BaseEntities.IEntityRefId<string>
    {
        public string Id { get; set; }
        public List<string> Values { get; set; }
    }
}
