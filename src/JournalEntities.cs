/*
 * Defines data shapes for journal records and their lookup sets, with no behavior beyond one id
 * builder. JournalRecordEntity carries one logged action with its level, parameters, tags and
 * details. The one-property entities hold only a string Id, under names matching the record's
 * fields. UserActivitiesEntity counts activities for a user within an hour and derives its own id.
 */
using System;
using System.Collections.Generic;
using Proline.CommonUtils.BaseEntities;

namespace JournalDal
{

    public class JournalRecordDetail
    {
        public string Header { get; set; }
        public string Body { get; set; }
    }



    /// <summary>
    /// Tags is a HashSet, so adding the same key twice keeps one copy, while Params and Details are
    /// lists that keep order and duplicates.
    /// </summary>
    public class JournalRecordEntity : IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }



        public DateTime Time { get; set; }
        public string Environment { get; set; }
        public string OriginApp { get; set; }
        public string Partition { get; set; }
        public string Module { get; set; }
        public string Action { get; set; }
        public LogLevelType LogLevel { get; set; }
        public string Exception { get; set; }
        /// <summary>
        /// the input paramters
        /// </summary>
        public List<string> Params { get; set; }
        /// <summary>
        /// important keys for search use like userid
        /// </summary>
        public HashSet<string> Tags { get; set; }
        public List<JournalRecordDetail> Details { get; set; }
        /// <summary>
        /// the time to run the action in seconds
        /// </summary>
        public decimal Timespan { get; set; }
        public string Result { get; set; }

        /// <summary>
        /// Nullable, so a record can carry no TTL at all; the type itself never sets one.
        /// </summary>
        public DateTime? TTL { get; set; }
    }

    public enum LogLevelType
    {
        /// <summary>
        /// Values rise with severity from Debug to Fatal, so levels can be compared numerically; NA
        /// is zero and is what an unset LogLevel holds.
        /// </summary>
        NA = 0, Debug = 1, Info = 2, Warning = 3, Error = 4, Fatal = 5
    }

    public class JournalTagEntity : IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Val { get; set; }


        /// <summary>
        /// Lowercase key strings declared beside Key; nothing in the type checks that Key matches
        /// one of them.
        /// </summary>
        public const string TagUserId = "userid";
        public const string TagAffiliateId = "affiliateid";
        public const string TagUsername = "username";
        public const string TagUserType = "usertype";
        public const string TagRetcode = "retcode";
        public const string TagIP = "ip";
    }

    public class JournalTagKeyEntity: IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
    }

    public class JournalModuleEntity: IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
    }
    public class JournalActionEntity : IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
    }
    public class JournalOriginAppEntity : IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
    }
    public class JournalEnvironmentEntity : IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
    }
    public class JournalPartitionEntity : IEntityRefId<string>, IEntityWithId<string>
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// As a record it compares by value, but Activities compares by reference, so two instances
    /// with equal counts in different dictionaries are not equal.
    /// </summary>
    public record UserActivitiesEntity : IEntityWithId<string>, IEntityRefId<string>, IEntityWithGenerateId<string>
    {
        public string Id { get; set; }
        public DateTime Hour { get; set; }
        public string UserLoginType { get; set; }
        public int User { get; set; }
        public int OriginUser { get; set; }
        public string BoUser { get; set; }
        public string RequestType { get; set; }
        public Dictionary<string, int> Activities { get; set; }

        /// <summary>
        /// Builds the id from this instance's fields but does not assign Id, so callers must store
        /// the result themselves.
        /// </summary>
        public string GenerateId()
        {
            return GenerateId(Hour, User, OriginUser, BoUser);
        }

        public static string GenerateId(DateTime hour, int user, int originUser, string boUser)
        {
            // Minutes and seconds are dropped, so all times within one hour give the same prefix;
            // with user 12, originUser 7 and boUser "ops" the key ends ".12.7.ops", and a null
            // boUser leaves a trailing dot.
            return $"{hour:yyyy-MM-dd-HH}.{user}.{originUser}.{boUser}";
        }
    }
}
