/*
 * Tests BaseInstrument's own behaviour through a TestInstrument with serial number SN1. Its
 * ListLog records each log entry as a pair of level and text. The tests cover handshake results,
 * asynchronous procedure events, error message forms, the communications log, the configuration
 * lock and a failed connect.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class BaseInstrumentTests
    {
        private readonly ListLog _log = new ListLog();

        private readonly TestInstrument _instrument;

        public BaseInstrumentTests()
        {
            _instrument = new TestInstrument(new SerialCommunication(), _log);
        }

        [Fact]
        public void HandshakeDoneSetsTakingCommandsAndRaisesTheEvent()
        {
            var done = new List<HandshakeDoneEventArgs>();
            _instrument.HandshakeDone += (s, e) => done.Add(e);

            // With no arguments the handshake counts as a success and the instrument takes
            // commands. A failed handshake with error 7 makes it stop taking them.
            _instrument.SetHandshakeDone();
            Assert.True(_instrument.TakingCommands);

            _instrument.SetHandshakeDone(false, true, 7, "no lamp");
            Assert.False(_instrument.TakingCommands);

            Assert.True(done[0].Success);
            Assert.False(done[1].Success);
            Assert.True(done[1].HasError);
            Assert.Equal(7, done[1].ErrorCode);
            Assert.Equal("no lamp", done[1].ErrorMessage);
        }

        [Fact]
        public void AsyncProcedureRaisesStatusCodesAndMessagesAndStartClearsTheEarlierOnes()
        {
            var events = new List<InstrumentProcedureEventArgs>();
            _instrument.InstrumentProcedure += (s, e) => events.Add(e);

            // Five calls raise five events. events[2] still holds "jammed" after the later Start
            // because each event holds its own copy of codes and messages. The Start of
            // BarcodeRead clears HomeXYZ's codes, so its Completed event holds only code 0.
            // Because it did not fail, that event has no message even though "unused" was passed.
            _instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.HomeXYZ);
            _instrument.InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures.HomeXYZ, false, 3);
            _instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.HomeXYZ, true, 12, "jammed");
            _instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.BarcodeRead);
            _instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.BarcodeRead, false, 0, "unused");

            Assert.Equal(
                new[] { InstrumentProcedureStatus.Started, InstrumentProcedureStatus.InProgress, InstrumentProcedureStatus.Error, InstrumentProcedureStatus.Started, InstrumentProcedureStatus.Completed },
                events.Select(e => e.Status));
            Assert.Equal(new[] { 3 }, events[1].CompletionStatusCodes);
            Assert.True(events[2].IsError);
            Assert.Equal(new[] { 12 }, events[2].CompletionStatusCodes);
            Assert.Equal(new[] { "jammed" }, events[2].Messages);
            Assert.Equal("SN1", events[2].SerialNumber);
            Assert.Equal(InstrumentAsyncProcedures.BarcodeRead, events[4].Procedure);
            Assert.Equal(new[] { 0 }, events[4].CompletionStatusCodes);
            Assert.Empty(events[4].Messages);
        }

        [Fact]
        public void ErrorMessageForms()
        {
            // The first flag chooses ERROR over Warning. The second flag chooses either of those
            // over the Status Code form. A fourth argument of false gives Status Code even for an
            // error.
            Assert.Equal("ERROR: 5", _instrument.GetErrorMessage(5, true, true));
            Assert.Equal("Warning: 5", _instrument.GetErrorMessage(5, false, true));
            Assert.Equal("Status Code: 5", _instrument.GetErrorMessage(5, false, false));
            Assert.Equal("Status Code: 5", _instrument.GetErrorMessage(5, true, false, false));
        }

        [Fact]
        public void CommunicationsLogIsWrittenOnlyWhenTurnedOn()
        {
            // Nothing is logged until SetGenerateCommunicationsLog(true). After that, a Debug
            // entry holds the serial number, a timestamp, an eight-digit number in brackets, the
            // direction and the text without its trailing line break.
            _instrument.WriteToLog("->", "VER");
            Assert.Empty(_log.Entries);

            _instrument.SetGenerateCommunicationsLog(true);
            _instrument.WriteToLog("<-", "VER 1.2\r\n");

            var entry = Assert.Single(_log.Entries);
            Assert.Equal(LogLevel.Debug, entry.Item1);
            Assert.Matches(@"^SN1; \d{4}-\d\d-\d\dT[^;]+; \[#\d{8}\]; <-; VER 1\.2$", entry.Item2);
        }

        [Fact]
        public void ConfigLockHoldsWaitersUntilReleased()
        {
            // While the configuration lock is set, WaitLock(50) returns false. Clearing the lock
            // makes it return true.
            _instrument.SetConfigLock(true);
            Assert.False(_instrument.WaitLock(50));

            _instrument.SetConfigLock(false);
            Assert.True(_instrument.WaitLock(50));
        }

        [Fact]
        public void ConnectWithoutThePortRelaysTheWarningAsCommunicationError()
        {
            var errors = new List<CommunicationMessageEventArgs>();
            _instrument.CommunicationError += (s, e) => errors.Add(e);
            // Set first, so the test can see the failed connect clear it.
            _instrument.TakingCommands = true;

            // Connect fails because the port does not exist. The warning text is raised as a
            // CommunicationError of type Warning carrying an error response of type
            // CommunicationError, and it is also logged at Error level. The serial number SN2 is
            // taken over anyway.
            Assert.False(_instrument.Connect("SN2"));

            var error = Assert.Single(errors);
            Assert.Equal(CommunicationMessageType.Warning, error.Type);
            Assert.Equal("Check: Port COM1 does not exist", error.Message);
            Assert.Equal(CommandType.CommunicationError, error.Response.CommandType);
            Assert.True(error.Response.IsError);
            Assert.False(_instrument.TakingCommands);
            Assert.Equal("SN2", _instrument.SerialNumber);
            Assert.Contains(_log.Entries, e => e.Item1 == LogLevel.Error && e.Item2 == error.Message);
        }
    }
}
