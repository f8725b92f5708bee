/*
 * Holds an integrity check outcome: a validity flag and a message, empty by default.
 */
namespace WordDupCheck
{
    public sealed class IntegrityCheckResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; } = "";
    }
}
