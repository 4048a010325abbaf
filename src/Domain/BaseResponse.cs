using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A parsed instrument response.
    /// </summary>
    public class BaseResponse : IResponse
    {
        /// <summary>
        /// The response as the instrument sent it.
        /// </summary>
        public string ResponseString { get; set; }

        /// <summary>
        /// The request this response answers.
        /// </summary>
        public int RequestId { get; set; }

        public Guid CommandId { get; set; }

        public CommandType CommandType { get; set; }

        public bool IsOnlyInfo { get; set; }

        public bool HasData { get; set; }

        public bool IsExecuting { get; set; }

        public bool IsCompleted { get; set; }

        public bool IsError { get; set; }

        public bool IsWarning { get; set; }

        public int CompletionStatusCode { get; set; }

        public RunLogData RunLogData { get; set; }
    }

    /// <summary>
    /// An entry of the run log.
    /// </summary>
    public class RunLogData
    {
        public Severity Severity { get; set; }

        public MessageType Type { get; set; }

        public DateTime Time { get; set; }

        public Guid StepId { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// A report produced by an instrument procedure.
    /// </summary>
    public class ReportData
    {
    }

    /// <summary>
    /// The plate layout that steps operate on.
    /// </summary>
    public class LayoutData
    {
    }

    /// <summary>
    /// One startup check of an instrument and its status.
    /// </summary>
    public class StartupCheckItem
    {
        public StartupCheckItem(int id, CheckStatus status)
        {
            Id = id;
            Status = status;
        }

        public int Id { get; private set; }

        public CheckStatus Status { get; private set; }
    }

    /// <summary>
    /// What the user is asked to do during a run, and the answer.
    /// </summary>
    public class UserActionPackageBase : IUserActionPackage
    {
        public Guid Id { get; set; }

        public string Message { get; set; }

        public bool TimeExpired { get; set; }

        public bool TimeExpiredOrUserAction { get; set; }

        public bool UserAction { get; set; }

        public TimeSpan PauseTime { get; set; }

        public bool AddEntryToRunLog { get; set; }

        public bool Continue { get; set; }
    }
}
