/*
 * Tests SerialCommunication over a linked pair of serial ports: the library uses one end and the
 * test uses the other end as the instrument. The tests cover how configuration XML is parsed and
 * written back, the warning for a missing port, STX/ETX framing in both directions, the idle
 * heartbeat with its connection error, and that no errors arrive after Dispose. CommunicationError
 * events are collected into a blocking collection so tests can wait for them or check that none
 * arrived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Xml;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    /// <summary>
    /// Runs under stubs/serial-port/with-serial-port.sh: SERIAL_PORT is the library's end, SERIAL_PEER the instrument's.
    /// </summary>
    public class SerialTests : IDisposable
    {
        private readonly SerialCommunication _serial = new SerialCommunication();

        private readonly BlockingCollection<CommunicationMessageEventArgs> _errors = new BlockingCollection<CommunicationMessageEventArgs>();

        /// <summary>
        /// The instrument end of the link. It is opened only by Connect, so it stays null in tests
        /// that never connect.
        /// </summary>
        private SerialPort _instrument;

        public SerialTests()
        {
            _serial.CommunicationError += (s, e) => _errors.Add(e);
        }

        public void Dispose()
        {
            _serial.Dispose();
            _instrument?.Dispose();
        }

        [Fact]
        public void ConfigurationSetsThePortAndTimeout()
        {
            _serial.SetConnectionParameters(Element("<Configuration><PortName>/dev/ttyACM3</PortName><Speed>115200</Speed><DataBits>7</DataBits><Parity>Even</Parity><StopBits>2</StopBits><FlowControl>RtsCts</FlowControl><ConnectionTimeoutSeconds>9</ConnectionTimeoutSeconds><SerialNumber>S1</SerialNumber></Configuration>"));

            // Only the port name and the connection timeout are written back; the speed, frame,
            // flow and serial number settings are accepted but not echoed.
            Assert.Equal("<Communication type=\"Serial\"><Configuration><PortName>/dev/ttyACM3</PortName><ConnectionTimeoutSeconds>9</ConnectionTimeoutSeconds></Configuration></Communication>", _serial.GetConnectionParameters());
        }

        [Fact]
        public void UserSettingsAndProtocolStrings()
        {
            // portNumber "4" becomes the port name COM4.
            _serial.SetConnectionParameters(Element("<UserSettings portNumber=\"4\" speed=\"19200\" Frame=\"7E2\" Flow=\"Hardware\" />"));
            Assert.Contains("<PortName>COM4</PortName>", _serial.GetConnectionParameters());

            _serial.SetConnectionParameters("<Communication type=\"USB\"><Configuration><PortName>COM9</PortName></Configuration></Communication>");
            // The expected port is still COM4 after this string, so a Communication element with
            // type "USB" leaves the serial settings unchanged.
            Assert.Contains("<PortName>COM4</PortName>", _serial.GetConnectionParameters());

            // A bad Frame code and an unknown Parity name are rejected, each with its own
            // exception type.
            Assert.Throws<ArgumentOutOfRangeException>(() => _serial.SetConnectionParameters(Element("<UserSettings Frame=\"7X2\" />")));
            Assert.Throws<ArgumentException>(() => _serial.SetConnectionParameters(Element("<Configuration><Parity>Sometimes</Parity></Configuration>")));
        }

        [Fact]
        public void ConnectToAPortThatDoesNotExistFails()
        {
            _serial.SetConnectionParameters(Element("<Configuration><PortName>/dev/ttyNONE9</PortName><SerialNumber>S2</SerialNumber></Configuration>"));

            // Connecting to a missing port returns false and reports exactly one Warning naming
            // the port and carrying the serial number passed to Connect.
            Assert.False(_serial.Connect(0, "S2"));

            var error = Assert.Single(_errors);
            Assert.Equal(CommunicationMessageType.Warning, error.Type);
            Assert.Equal("Check: Port /dev/ttyNONE9 does not exist", error.Message);
            Assert.Equal("S2", error.SerialNumber);
        }

        [Fact]
        public void SerialLinkCarriesFramedCommandsAndResponses()
        {
            var commands = new BlockingCollection<string>();
            var responses = new BlockingCollection<string>();
            _serial.NewCommand += (s, e) => commands.Add(e.Message);
            _serial.NewResponse += (s, e) => responses.Add(e.Message);
            Connect(20);

            Assert.True(_serial.SendCommand("VER"));
            Assert.Equal("VER", ReadFrame());
            Assert.Equal("VER", Poll.Take(commands));

            // Bytes outside STX…ETX frames are dropped, and two frames in a single write become
            // two responses.
            Write("noise\u0002A1 OK\u0003between\u0002B2\u0003");
            Assert.Equal("A1 OK", Poll.Take(responses));
            Assert.Equal("B2", Poll.Take(responses));

            // The "µ" character is multibyte in UTF-8, so this round trip checks that text is
            // encoded and decoded in UTF-8 in both directions.
            Assert.True(_serial.SendCommand("VOL 5 µl"));
            Assert.Equal("VOL 5 µl", ReadFrame());
            Write("\u0002µl\u0003");
            Assert.Equal("µl", Poll.Take(responses));

            Assert.True(_serial.Abort());
            _serial.Disconnect();
            Assert.False(_serial.IsConnected);
            // After Disconnect, SendCommand and Abort return false and raise no
            // CommunicationError.
            Assert.False(_serial.SendCommand("VER"));
            Assert.False(_serial.Abort());
            Assert.Empty(_errors);
        }

        [Fact]
        public void IdleLinkSendsAHeartbeatAndASilentInstrumentIsAConnectionError()
        {
            // A 1 second connection timeout keeps the heartbeat and the silence check fast.
            Connect(1);
            Assert.True(_serial.SendCommand("VER"));
            Assert.Equal("VER", ReadFrame());
            Write("\u0002VER 1.0\u0003");

            // After the answer to VER the test sends nothing more, so the link reports a
            // ConnectionError with code 1167.
            var error = Poll.Take(_errors);
            Assert.Equal(CommunicationMessageType.ConnectionError, error.Type);
            Assert.Equal(1167, error.Code);

            // The heartbeat is an empty frame. It is still waiting in the peer's input buffer, so
            // it can be read after the error.
            Assert.Equal(string.Empty, ReadFrame());

            _serial.Dispose();
            Assert.False(_serial.IsConnected);
        }

        [Fact]
        public void DisposingAConnectedLinkStopsWatchingIt()
        {
            var responses = new BlockingCollection<string>();
            _serial.NewResponse += (s, e) => responses.Add(e.Message);
            Connect(3);
            Write("\u0002VER 1.0\u0003");
            Assert.Equal("VER 1.0", Poll.Take(responses));

            _serial.Dispose();

            // The 5 s wait is longer than the 3 s timeout, so an error would have arrived if the
            // link were still being watched.
            Assert.False(Poll.Until(() => _errors.Count > 0, 5000), "a disposed link reported the instrument as silent");
        }

        private static XmlElement Element(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        private void Connect(int timeoutSeconds)
        {
            var peer = Environment.GetEnvironmentVariable("SERIAL_PEER");
            Assert.False(string.IsNullOrEmpty(peer), "run the tests through stubs/serial-port/with-serial-port.sh");
            // The 15 s read timeout makes ReadByte throw TimeoutException instead of hanging when
            // no frame arrives.
            _instrument = new SerialPort(peer) { ReadTimeout = 15000, Encoding = Encoding.UTF8 };
            _instrument.Open();
            // Clears bytes left on the peer from an earlier test before the library connects.
            _instrument.DiscardInBuffer();

            _serial.SetConnectionParameters(Element(string.Format("<Configuration><PortName>{0}</PortName><ConnectionTimeoutSeconds>{1}</ConnectionTimeoutSeconds><SerialNumber>S3</SerialNumber></Configuration>", Environment.GetEnvironmentVariable("SERIAL_PORT"), timeoutSeconds)));
            Assert.True(_serial.Connect(0, "S3"));
            Assert.True(_serial.IsConnected);
        }

        private void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _instrument.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads the next STX … ETX frame that the library sent.
        /// </summary>
        private string ReadFrame()
        {
            // Skips every byte up to the next STX (0x02).
            while (_instrument.ReadByte() != 0x02)
            {
            }

            var frame = new List<byte>();
            // Collects bytes up to ETX (0x03) and decodes them only once the frame is complete, so
            // multibyte characters stay intact. An STX followed directly by ETX returns an empty
            // string.
            for (var b = _instrument.ReadByte(); b != 0x03; b = _instrument.ReadByte())
            {
                frame.Add((byte)b);
            }

            return Encoding.UTF8.GetString(frame.ToArray());
        }
    }
}
