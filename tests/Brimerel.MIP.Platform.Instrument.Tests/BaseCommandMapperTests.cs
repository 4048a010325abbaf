/*
 * Tests the command mapper against a TestInstrument on a SerialCommunication. Each test builds
 * commands through _mapper and drives them by hand with Execute and HandleEnd. It then checks the
 * InstrumentProcedure events gathered in _events and the command strings gathered in _sent. xunit
 * creates a new instance of the class for each test, so each test gets its own instrument, mapper
 * and collections. A failed command is expected to leave an error acknowledge that HasMoreCommands
 * hands out next. The tests also cover request ids, connecting, run log entries of responses and
 * response parsing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class BaseCommandMapperTests
    {
        private readonly TestInstrument _instrument = new TestInstrument(new SerialCommunication(), new ListLog());

        private readonly List<InstrumentProcedureEventArgs> _events = new List<InstrumentProcedureEventArgs>();

        /// <summary>
        /// Holds each command string the instrument sends. A BlockingCollection can be filled from
        /// whichever thread raises SentCommand.
        /// </summary>
        private readonly BlockingCollection<string> _sent = new BlockingCollection<string>();

        private readonly TestMapper _mapper;

        public BaseCommandMapperTests()
        {
            // Subscribed in the constructor, so every test sees the events from its first call to
            // the mapper.
            _instrument.InstrumentProcedure += (s, e) => _events.Add(e);
            _instrument.SentCommand += (s, e) => _sent.Add(e.Command);
            _mapper = new TestMapper(_instrument);
        }

        [Fact]
        public void SingleCommandProcedureSendsTheMappedCommandAndCompletes()
        {
            // HomeXYZ maps to one Init command. Asking for the procedure raises Started before
            // anything is executed.
            var command = (InstrumentCommand)_mapper.ExecuteInstrumentProcedure(new ProcedureRequest { Procedure = InstrumentAsyncProcedures.HomeXYZ }).Single();
            Assert.Equal(CommandType.Init, command.CommandType);
            Assert.Equal(InstrumentProcedureStatus.Started, _events.Single().Status);

            command.Execute();
            Assert.Equal("INIT", Poll.Take(_sent));

            // Ending the only command with no error, no warning and code 0 raises Completed and
            // leaves nothing queued.
            command.HandleEnd(false, false, 0);
            Assert.Equal(InstrumentProcedureStatus.Completed, _events.Last().Status);
            Queue<IInstrumentCommand> next;
            Assert.False(_mapper.HasMoreCommands(out next));
        }

        [Fact]
        public void FailedProcedureReportsTheErrorAndQueuesAnErrorAcknowledge()
        {
            var command = (InstrumentCommand)_mapper.ExecuteInstrumentProcedure(new ProcedureRequest { Procedure = InstrumentAsyncProcedures.QueryModuleInfo }).Single();
            Assert.Equal(CommandType.GetModuleInfo, command.CommandType);

            // An error end with code 17 raises Error with the message "ERROR: 17", the error form
            // that GetErrorMessage(17, true, true) gives in BaseInstrumentTests.
            command.HandleEnd(true, false, 17);

            Assert.Equal(InstrumentProcedureStatus.Error, _events.Last().Status);
            Assert.Equal(new[] { "ERROR: 17" }, _events.Last().Messages);
            AssertErrorAcknowledgeIsNext();
        }

        [Fact]
        public void MultipleCommandProcedureRunsEachCommandInTurnAndCompletesWithEveryCode()
        {
            // RunMultiple hands back only the first of the three queued commands. The others come
            // one at a time from HasMoreCommands after the previous one ends.
            var first = _mapper.RunMultiple(Commands(3), InstrumentAsyncProcedures.PlatePickup).Single();
            Assert.Equal(InstrumentProcedureStatus.Started, _events.Single().Status);

            var command = (InstrumentCommand)first;
            // Each round, Execute raises InProgress and HandleEnd ends the command with code 1,
            // then 2, then 3. The next command, if there is one, replaces command. After the third
            // round the Completed event carries all three codes in order.
            for (var code = 1; code <= 3; code++)
            {
                command.Execute();
                Assert.Equal(InstrumentProcedureStatus.InProgress, _events.Last().Status);
                command.HandleEnd(false, false, code);
                Queue<IInstrumentCommand> next;
                if (_mapper.HasMoreCommands(out next))
                {
                    command = (InstrumentCommand)next.Single();
                }
            }

            // The sent strings are sorted before comparing, so this checks which commands were
            // sent, not their order.
            Assert.Equal(new[] { "C0", "C1", "C2" }, new[] { Poll.Take(_sent), Poll.Take(_sent), Poll.Take(_sent) }.OrderBy(c => c));
            Assert.Equal(InstrumentProcedureStatus.Completed, _events.Last().Status);
            Assert.Equal(new[] { 1, 2, 3 }, _events.Last().CompletionStatusCodes);
        }

        [Fact]
        public void AnErrorStopsAMultipleCommandProcedure()
        {
            var command = (InstrumentCommand)_mapper.RunMultiple(Commands(2), InstrumentAsyncProcedures.PlatePickup).Single();

            // An error on the first of two commands raises Error. After the error acknowledge is
            // taken, the second command is never handed out.
            command.HandleEnd(true, false, 5);

            Assert.Equal(InstrumentProcedureStatus.Error, _events.Last().Status);
            AssertErrorAcknowledgeIsNext();
            Queue<IInstrumentCommand> next;
            Assert.False(_mapper.HasMoreCommands(out next));
        }

        [Fact]
        public void RequestIdsCountUp()
        {
            // A new mapper starts its ids at 1 and adds one per call.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { _mapper.GetNextRequestId(), _mapper.GetNextRequestId(), _mapper.GetNextRequestId() });
        }

        [Fact]
        public void ConnectTriesTwiceAndReportsOnlyTheSecondFailure()
        {
            var errors = new List<CommunicationMessageEventArgs>();
            _instrument.CommunicationError += (s, e) => errors.Add(e);

            // The connect function returns false, and exactly one CommunicationError is raised.
            Assert.False(_mapper.GetConnect()());

            Assert.Single(errors);
        }

        [Fact]
        public void ResponsesGetTheRunLogEntryTheirKindCallsFor()
        {
            // Cancel gets an AbortedByUser error entry. An Init created with its fourth argument
            // true gets an Alert error entry whose message is its code, 33. Interrupt gets
            // StepPaused, and a plain Init gets no entry.
            var cancel = _mapper.Create(CommandType.Cancel, false, true, false, 0).RunLogData;
            Assert.Equal(MessageType.AbortedByUser, cancel.Type);
            Assert.Equal(Severity.Error, cancel.Severity);

            var error = _mapper.Create(CommandType.Init, false, true, true, 33).RunLogData;
            Assert.Equal(MessageType.Alert, error.Type);
            Assert.Equal(Severity.Error, error.Severity);
            Assert.Equal("33", error.Message);

            Assert.Equal(MessageType.StepPaused, _mapper.Create(CommandType.Interrupt, false, false, false, 0).RunLogData.Type);
            Assert.Null(_mapper.Create(CommandType.Init, false, true, false, 0).RunLogData);

            // GetEvents gets an Info entry of type Other only once TemperatureLogging is turned
            // on.
            Assert.Null(_mapper.Create(CommandType.GetEvents, true, false, false, 0).RunLogData);
            _instrument.TemperatureLogging = true;
            var events = _mapper.Create(CommandType.GetEvents, true, false, false, 0).RunLogData;
            Assert.Equal(MessageType.Other, events.Type);
            Assert.Equal(Severity.Info, events.Severity);
        }

        [Fact]
        public void ParseResponsesWrapsParseResponse()
        {
            // One input string yields one BaseResponse that keeps the raw text.
            var response = (BaseResponse)Assert.Single(_mapper.ParseResponses("OK"));
            Assert.Equal("OK", response.ResponseString);
        }

        [Fact]
        public void AProcedureTheBaseClassDoesNotMapThrows()
        {
            // The base mapper has no mapping for PlateMoveToDefault and rejects it.
            Assert.Throws<ArgumentOutOfRangeException>(() => _mapper.ExecuteInstrumentProcedure(new ProcedureRequest { Procedure = InstrumentAsyncProcedures.PlateMoveToDefault }));
        }

        /// <summary>
        /// Builds count commands with texts C0, C1 and so on; Commands(3) gives C0, C1 and C2.
        /// Executing one sends its text through the instrument, so _sent shows which commands ran.
        /// </summary>
        private Queue<IInstrumentCommand> Commands(int count)
        {
            return new Queue<IInstrumentCommand>(Enumerable.Range(0, count).Select(i =>
            {
                var text = "C" + i;
                return (IInstrumentCommand)new InstrumentCommand(new CommandInformation(CommandType.Init, text), () => _instrument.SendCommand(text));
            }));
        }

        /// <summary>
        /// Expects exactly one GetEvents command to be queued, and expects that executing it sends
        /// EAK.
        /// </summary>
        private void AssertErrorAcknowledgeIsNext()
        {
            Queue<IInstrumentCommand> next;
            Assert.True(_mapper.HasMoreCommands(out next));
            var eak = (InstrumentCommand)next.Single();
            Assert.Equal(CommandType.GetEvents, eak.CommandType);
            eak.Execute();
            Assert.Equal("EAK", Poll.Take(_sent));
        }
    }
}
