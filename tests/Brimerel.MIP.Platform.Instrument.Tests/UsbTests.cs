/*
 * Exercises USBCommunication, and TestInstrument and TestMapper on top of it, against a
 * UsbInstrumentPeer that plays the instrument's end of the socket. xUnit builds a new UsbTests for
 * each test, so each test gets a fresh peer with its own serial number and socket file, and
 * Dispose removes them. Driver events are fed into BlockingCollections, and Poll.Take reads from
 * them, since events may be raised on another thread.
 */
using System;
using System.Collections.Concurrent;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class UsbTests : IDisposable
    {
        /// <summary>
        /// The peer names its socket after this product id and its serial number, the same pair
        /// each test passes to Connect.
        /// </summary>
        private readonly UsbInstrumentPeer _peer = new UsbInstrumentPeer(357);

        /// <summary>
        /// Shared by the error tests: each handler adds CommunicationError events here so the test
        /// can check their type, code, serial number and message.
        /// </summary>
        private readonly BlockingCollection<CommunicationMessageEventArgs> _errors = new BlockingCollection<CommunicationMessageEventArgs>();

        public void Dispose()
        {
            _peer.Dispose();
        }

        [Fact]
        public void UsbLinkCarriesCommandsAndResponses()
        {
            var usb = new USBCommunication();
            var commands = new BlockingCollection<string>();
            var responses = new BlockingCollection<string>();
            usb.NewCommand += (s, e) => commands.Add(e.Message);
            usb.NewResponse += (s, e) => responses.Add(e.Message);

            Assert.True(usb.Connect(357, _peer.SerialNumber));
            Assert.True(usb.IsConnected);

            Assert.True(usb.SendCommand("VER"));
            Assert.Equal("VER", _peer.ReadLine());
            Assert.Equal("VER", Poll.Take(commands));

            _peer.Send("L1\nL2\n");
            Assert.Equal("L1\r\nL2\r\n", Poll.Take(responses));

            Assert.True(usb.Abort());
            usb.Disconnect();
            Assert.False(usb.IsConnected);
            // After Disconnect, Abort returns false because there is no open link left to abort.
            Assert.False(usb.Abort());
            // A zero-byte receive on the peer side means the driver has closed its end.
            Assert.True(_peer.IsClosedByDriver());
        }

        [Fact]
        public void ConnectToAnInstrumentNotPluggedInFails()
        {
            var usb = new USBCommunication();
            usb.CommunicationError += (s, e) => _errors.Add(e);

            Assert.False(usb.Connect(357, "NOTPLUGGED"));

            // Assert.Single does not wait, so the error must already have been raised by the time
            // Connect returns false.
            var error = Assert.Single(_errors);
            Assert.Equal(CommunicationMessageType.Error, error.Type);
            Assert.Equal("NOTPLUGGED", error.SerialNumber);
            Assert.Equal("Cannot connect to the instrument NOTPLUGGED over USB.", error.Message);
            usb.Disconnect();
            Assert.False(usb.IsConnected);
        }

        [Fact]
        public void InstrumentClosingTheLinkIsReportedAsNotResponding()
        {
            var usb = new USBCommunication();
            usb.CommunicationError += (s, e) => _errors.Add(e);
            Assert.True(usb.Connect(357, _peer.SerialNumber));

            // Closes the link from the instrument's side, so the driver sees the link drop without
            // having called Disconnect itself.
            _peer.Unplug();

            var error = Poll.Take(_errors);
            Assert.Equal(CommunicationMessageType.UsbNotResponding, error.Type);
            Assert.Equal(1167, error.Code);
            Assert.Equal(_peer.SerialNumber, error.SerialNumber);
            Assert.Contains(_peer.SerialNumber, error.Message);
            Assert.False(usb.IsConnected);
        }

        [Fact]
        public void InstrumentOverUsbSendsAnswersAndReportsErrors()
        {
            var instrument = new TestInstrument(new USBCommunication(), new ListLog(), 357);
            var sent = new BlockingCollection<string>();
            var responses = new BlockingCollection<string>();
            instrument.SentCommand += (s, e) => sent.Add(e.Command);
            instrument.NewResponse += (s, e) => responses.Add(e.Message);
            instrument.CommunicationError += (s, e) => _errors.Add(e);

            Assert.True(instrument.Connect(_peer.SerialNumber));
            Assert.True(instrument.Connected);
            instrument.TakingCommands = true;

            instrument.SendCommand("GET TEMP");
            Assert.Equal("GET TEMP", _peer.ReadLine());
            Assert.Equal("GET TEMP", Poll.Take(sent));

            _peer.Send("TEMP 37.0\n");
            Assert.Equal("TEMP 37.0\r\n", Poll.Take(responses));
            Assert.True(instrument.Abort());

            _peer.Unplug();
            var error = Poll.Take(_errors);
            Assert.Equal(CommandType.CommunicationError, error.Response.CommandType);
            Assert.True(error.Response.IsError);
            Assert.False(instrument.TakingCommands);
            Assert.False(instrument.Connected);
        }

        [Fact]
        public void MapperConnectsToAPluggedInInstrumentAndDisconnects()
        {
            var instrument = new TestInstrument(new USBCommunication(), new ListLog(), 357) { SerialNumber = _peer.SerialNumber };
            var mapper = new TestMapper(instrument);

            // GetConnect and GetDisconnect return delegates, which are invoked at once to run the
            // mapper's connect and disconnect actions.
            Assert.True(mapper.GetConnect()());
            Assert.True(instrument.Connected);

            mapper.GetDisconnect()();
            Assert.False(instrument.Connected);
            Assert.True(_peer.IsClosedByDriver());
        }
    }
}
