/*
 * Shared test doubles and helpers for the instrument tests. Poll waits for conditions set on other
 * threads. ListLog, ProtocolStep and ProcedureRequest are plain data holders for the library's
 * interfaces. TestInstrument and TestMapper subclass the library bases just enough to expose
 * protected members and to give fixed answers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    /// <summary>
    /// Polls for a condition with a generous limit.
    /// </summary>
    public static class Poll
    {
        /// <summary>
        /// Checks the condition first, so a condition that already holds returns at once. Otherwise
        /// it checks again every 20 ms. It returns false only after a failed check finds more than
        /// timeoutMs elapsed, so the last check can come up to one 20 ms sleep past the limit.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }

                Thread.Sleep(20);
            }

            return true;
        }

        public static T Take<T>(BlockingCollection<T> collection, int timeoutMs = 15000)
        {
            T item;
            // On timeout the assertion throws, so the method never returns a default item.
            Assert.True(collection.TryTake(out item, timeoutMs), "nothing arrived in time");
            return item;
        }
    }

    /// <summary>
    /// An ILog that keeps what is written.
    /// </summary>
    public class ListLog : ILog
    {
        /// <summary>
        /// A concurrent queue, so log writes from library threads can be read in order by the test
        /// thread.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<LogLevel, string>> Entries = new ConcurrentQueue<Tuple<LogLevel, string>>();

        public void Write(LogLevel level, string message)
        {
            Entries.Enqueue(Tuple.Create(level, message));
        }
    }

    /// <summary>
    /// A protocol step as the application hands it in.
    /// </summary>
    public class ProtocolStep : IProtocolStep
    {
        /// <summary>
        /// A new Guid for each instance, so two steps never share an Id unless a test sets one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public StepType Type { get; set; }

        public TimeSpan? Duration { get; set; }

        public IProtocolStep ParentStep { get; set; }
    }

    /// <summary>
    /// An instrument procedure as the application asks for it.
    /// </summary>
    public class ProcedureRequest : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure { get; set; }
    }

    /// <summary>
    /// The smallest instrument subclass: opens what the tests need of the protected surface.
    /// </summary>
    public class TestInstrument : BaseInstrument
    {
        /// <summary>
        /// Defaults to the Fluoroskan product id, and the instrument type is looked up from
        /// whichever id is given.
        /// </summary>
        public TestInstrument(IInstrumentCommunication communication, ILog log, short productId = InstrumentIdentification.FLUOROSKAN_ID)
            : base(communication, log)
        {
            Type = InstrumentIdentification.GetInstrumentType(productId);
            SerialNumber = "SN1";
        }

        /// <summary>
        /// Write-only access to the protected IsTemperatureLoggingRequired.
        /// </summary>
        public bool TemperatureLogging
        {
            set { IsTemperatureLoggingRequired = value; }
        }

        /// <summary>
        /// Exposes the protected WaitConfigLock, which takes a millisecond timeout.
        /// </summary>
        public bool WaitLock(int timeOutMs)
        {
            return WaitConfigLock(timeOutMs);
        }
    }

    /// <summary>
    /// The smallest command mapper: instrument-specific mappers come from the library's callers.
    /// </summary>
    public class TestMapper : BaseCommandMapper
    {
        public TestMapper(IInstrument instrument)
            : base(instrument)
        {
        }

        /// <summary>
        /// Handshake and step mapping return empty queues, and single-command mapping returns null,
        /// so no instrument commands are ever produced.
        /// </summary>
        public override Queue<IInstrumentCommand> Handshake()
        {
            return new Queue<IInstrumentCommand>();
        }

        public override Queue<IInstrumentCommand> Map(IExecutableStep executableStep)
        {
            return new Queue<IInstrumentCommand>();
        }

        public override IInstrumentCommand Map(ICommandInformation cmdInfo)
        {
            return null;
        }

        public override IResponse ParseResponse(string respose)
        {
            // Wraps the raw string in a BaseResponse without parsing it.
            return new BaseResponse { ResponseString = respose };
        }

        /// <summary>
        /// Exposes the protected multi-command procedure runner unchanged.
        /// </summary>
        public Queue<IInstrumentCommand> RunMultiple(Queue<IInstrumentCommand> commands, InstrumentAsyncProcedures procedure)
        {
            return StartMultipleCommandProcedureExecution(commands, procedure);
        }

        public IResponse Create(CommandType type, bool infoOnly, bool completed, bool isError, int code)
        {
            // Builds a response through the protected factory with a fixed string "r" and the
            // remaining flags false.
            return CreateResponse("r", type, infoOnly, false, false, completed, isError, false, code);
        }

        protected override string GetCmdString(CommandType cmdType)
        {
            // The command text is the enum name upper-cased, so CommandType.Init becomes "INIT".
            return cmdType.ToString().ToUpperInvariant();
        }

        protected override void ParseCmdErrorAcknowledge(out CommandType cmdTypeEAK, out string cmdStringEAK)
        {
            // The error acknowledge is reported as GetEvents with the text "EAK".
            cmdTypeEAK = CommandType.GetEvents;
            cmdStringEAK = "EAK";
        }
    }
}
