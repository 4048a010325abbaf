using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A protocol step as the instrument executes it.
    /// </summary>
    public interface IExecutableStep
    {
    }

    /// <summary>
    /// Creates the executable steps of a protocol.
    /// </summary>
    public interface IExecutableStepCreator
    {
    }

    /// <summary>
    /// A step of the measurement protocol.
    /// </summary>
    public interface IProtocolStep
    {
        Guid Id { get; }

        StepType Type { get; }

        TimeSpan? Duration { get; }

        IProtocolStep ParentStep { get; }
    }

    /// <summary>
    /// What the user is asked to do during a run, and the answer.
    /// </summary>
    public interface IUserActionPackage
    {
        Guid Id { get; }

        string Message { get; set; }

        bool TimeExpired { get; set; }

        bool TimeExpiredOrUserAction { get; set; }

        bool UserAction { get; set; }

        TimeSpan PauseTime { get; set; }

        bool AddEntryToRunLog { get; set; }

        bool Continue { get; set; }
    }

    /// <summary>
    /// Parameters of one dispenser.
    /// </summary>
    public interface IDispenserParameters
    {
    }
}
