using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A command, response or error of an instrument communication.
    /// </summary>
    public class CommunicationMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public CommunicationMessageType Type { get; set; }

        public string SerialNumber { get; set; }

        public int Code { get; set; }

        public bool IsPopup { get; set; }

        public IResponse Response { get; set; }
    }

    /// <summary>
    /// A command string sent to an instrument.
    /// </summary>
    public class StringCommandEventArgs : EventArgs
    {
        public string Command { get; set; }
    }

    /// <summary>
    /// The outcome of an instrument handshake.
    /// </summary>
    public class HandshakeDoneEventArgs : EventArgs
    {
        public bool Success { get; set; }

        public bool HasError { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public bool StartupChecksOk { get; set; }

        public InstrumentCompatibility Compatibility { get; set; }

        public IList<StartupCheckItem> CheckItems { get; set; }
    }

    /// <summary>
    /// The progress of an instrument procedure.
    /// </summary>
    public class InstrumentProcedureEventArgs : EventArgs
    {
        public InstrumentProcedureEventArgs(string serialNumber, InstrumentAsyncProcedures procedure, InstrumentProcedureStatus status, bool isError, int completionStatusCode, IEnumerable<string> messages)
            : this(serialNumber, procedure, status, isError, new[] { completionStatusCode }, messages, null)
        {
        }

        public InstrumentProcedureEventArgs(string serialNumber, InstrumentAsyncProcedures procedure, InstrumentProcedureStatus status, bool isError, IEnumerable<int> completionStatusCodes, IEnumerable<string> messages, IList<ReportData> reportDatas)
        {
            SerialNumber = serialNumber;
            Procedure = procedure;
            Status = status;
            IsError = isError;
            // copies: the instrument clears its collections when the next procedure starts
            CompletionStatusCodes = (completionStatusCodes ?? new int[0]).ToList();
            Messages = (messages ?? new string[0]).ToList();
            ReportDatas = reportDatas;
        }

        public string SerialNumber { get; private set; }

        public InstrumentAsyncProcedures Procedure { get; private set; }

        public InstrumentProcedureStatus Status { get; private set; }

        public bool IsError { get; private set; }

        public IList<int> CompletionStatusCodes { get; private set; }

        public IList<string> Messages { get; private set; }

        public IList<ReportData> ReportDatas { get; private set; }
    }

    /// <summary>
    /// The end of an instrument command.
    /// </summary>
    public class InstrumentCmdEventArgs : EventArgs
    {
        public InstrumentCmdEventArgs(bool isError, bool isWarning, int completionStatusCode)
        {
            IsError = isError;
            IsWarning = isWarning;
            CompletionStatusCode = completionStatusCode;
        }

        public bool IsError { get; private set; }

        public bool IsWarning { get; private set; }

        public int CompletionStatusCode { get; private set; }
    }

    /// <summary>
    /// An instrument found or lost by the poller.
    /// </summary>
    public class InstrumentInfoEventArgs : EventArgs
    {
        public InstrumentInfo Instrument { get; set; }
    }

    /// <summary>
    /// A step (or a loop run by the instrument) started.
    /// </summary>
    public class StepStartedEventArgs : EventArgs
    {
        public DateTime StartTime { get; set; }

        public Guid DomainStepId { get; set; }
    }

    /// <summary>
    /// A step (or a loop run by the instrument) ended.
    /// </summary>
    public class StepEndedEventArgs : EventArgs
    {
        public DateTime EndTime { get; set; }

        public Guid DomainStepId { get; set; }
    }

    /// <summary>
    /// A step got an error reply.
    /// </summary>
    public class ExecutionErrorEventArgs : EventArgs
    {
        public IResponse Response { get; set; }

        public Guid DomainStepId { get; set; }

        public DateTime Time { get; set; }
    }

    /// <summary>
    /// A step waits out the rest of its duration.
    /// </summary>
    public class DurationWaitEventArgs : EventArgs
    {
        public TimeSpan Wait { get; set; }

        public Guid DomainStepId { get; set; }
    }

    /// <summary>
    /// A step moved to another iteration.
    /// </summary>
    public class StepIterationChangedEventArgs : EventArgs
    {
        public int Iteration { get; set; }

        public Guid DomainStepId { get; set; }
    }
}
