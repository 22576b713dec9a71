/*
 * Holds one audit entry for an AI request: the user's prompt, the full prompt and response,
 * generated Python code, its run result and any error.
 */
using Proline.CommonUtils.BaseEntities;

namespace JournalDal
{
    public record AskAIAuditEntity : IEntityRefId<string>, IEntityCreatedOn
    {
        public string? Id { get; set; }
        public DateTime CreatedOn { get; set; }
        public string? UserId { get; set; }
        public string? UserPrompt { get; set; }
        public string? FullAIPrompt { get; set; }
        public string? FullAIResponse { get; set; }
        public string? PythonCode { get; set; }
        public string? CodeRunResult { get; set; }
        public string? Error { get; set; }
    }
}
