using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Maps procedures and steps to instrument commands.
    /// </summary>
    public interface ICommandMapper
    {
    }

    /// <summary>
    /// What a command is to do.
    /// </summary>
    public interface ICommandInformation
    {
        Guid Id { get; }

        CommandType CommandType { get; }
    }

    /// <summary>
    /// A command ready to be executed on an instrument.
    /// </summary>
    public interface IInstrumentCommand
    {
        event EventHandler Executing;

        event EventHandler Executed;
    }

    /// <summary>
    /// Something that can be executed.
    /// </summary>
    public interface IAction
    {
    }

    /// <summary>
    /// A parsed instrument response.
    /// </summary>
    public interface IResponse
    {
        Guid CommandId { get; }

        CommandType CommandType { get; }

        bool IsOnlyInfo { get; }

        bool HasData { get; }

        bool IsExecuting { get; }

        bool IsCompleted { get; }

        bool IsError { get; }

        bool IsWarning { get; }

        int CompletionStatusCode { get; }

        RunLogData RunLogData { get; set; }
    }

    /// <summary>
    /// An instrument procedure asked for by the client.
    /// </summary>
    public interface IInstrumentProcedure
    {
        InstrumentAsyncProcedures Procedure { get; }
    }
}
