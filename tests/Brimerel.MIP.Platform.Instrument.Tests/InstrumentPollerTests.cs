/*
 * Tests InstrumentPoller against devices registered through PlugAndPlay. Each test plugs devices,
 * triggers polls and waits for the NewInstrument or LostInstrument events, which the constructor
 * collects into concurrent queues. Found and Lost keep polling until the expected serial number
 * appears. Dispose stops the poller before unplugging everything the test plugged, so the next
 * test starts without these devices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class InstrumentPollerTests : IDisposable
    {
        /// <summary>
        /// Class GUID passed for the virtual serial devices, in place of Plug's default class.
        /// </summary>
        private const string SerialClass = "{4d36e978-e325-11ce-bfc1-08002be10318}";

        private readonly List<string> _plugged = new List<string>();

        private readonly InstrumentPoller _poller = new InstrumentPoller();

        private readonly ConcurrentQueue<InstrumentInfo> _found = new ConcurrentQueue<InstrumentInfo>();

        private readonly ConcurrentQueue<InstrumentInfo> _lost = new ConcurrentQueue<InstrumentInfo>();

        public InstrumentPollerTests()
        {
            // Only product ids in this table are reported. The poller calls happen on its own
            // threads, so the handlers enqueue into concurrent queues.
            _poller.SetSupportedInstruments(new Dictionary<short, string> { { 357, "Multiskan&FC" }, { 1510, "Multiskan&GO" }, { 1530, "Multiskan&Sky" }, { 1540, "accuSkan&Sky" }, { 3020, "VarioskanLUX" } });
            _poller.NewInstrument += (s, e) => _found.Enqueue(e.Instrument);
            _poller.LostInstrument += (s, e) => _lost.Enqueue(e.Instrument);
        }

        public void Dispose()
        {
            _poller.Dispose();
            _plugged.ForEach(PlugAndPlay.Unplug);
        }

        [Fact]
        public void PollFindsUsbInstrumentsOfTheSupportedTypes()
        {
            Plug(@"USB\VID_0AB6&PID_0165\FC0001", "HID-compliant device", "HidUsb");
            Plug(@"USB\VID_0AB6&PID_05FA\SKY0001", "HID-compliant device", "HidUsb");
            Plug(@"USB\VID_0AB6&PID_05E6\GO0001", "USB Composite Device", "usbccgp");

            _poller.PollNow();

            var fc = Found("FC0001");
            Assert.Equal(357, fc.InstType.ProductId);
            Assert.Equal(InstrumentState.Found, fc.State);
            Assert.Equal(1530, Found("SKY0001").InstType.ProductId);
            // GO0001 is plugged as a composite device under the usbccgp service, and the test
            // expects no report for it.
            Assert.DoesNotContain(_found, i => i.SerialNumber == "GO0001");
        }

        [Fact]
        public void PollFindsVirtualSerialInstrumentsWithTheirPort()
        {
            Plug(@"USB\VID_0AB6&PID_0176\FS0001", "USB Serial Device (COM7)", "usbser", SerialClass);
            Plug(@"USB\VID_0AB6&PID_0176\FS0002C", "USB Serial Device (COM8)", "usbser", SerialClass);
            Plug(@"USB\VID_0AB6&PID_0188\LU0001", "USB Serial Device (COM9)", "usbser", SerialClass);

            _poller.PollNow();

            var fluoroskan = Found("FS0001");
            Assert.Equal(InstrumentIdentification.FLUOROSKAN_ID, fluoroskan.InstType.ProductId);
            // FS0002C has the same device path prefix as FS0001 but ends in "C", and the test
            // expects the other Fluoroskan product id for it.
            Assert.Equal(InstrumentIdentification.FLUOROSKAN_FL_ID, Found("FS0002C").InstType.ProductId);
            Assert.Equal(InstrumentIdentification.LUMINOSKAN_ID, Found("LU0001").InstType.ProductId);

            var serial = new SerialCommunication();
            // The communication settings found for FS0001 carry the port named in the device name,
            // COM7, and the expected XML holds a 20 second connection timeout.
            serial.SetConnectionParameters(fluoroskan.CommProtocol);
            Assert.Equal("<Communication type=\"Serial\"><Configuration><PortName>COM7</PortName><ConnectionTimeoutSeconds>20</ConnectionTimeoutSeconds></Configuration></Communication>", serial.GetConnectionParameters());
        }

        [Fact]
        public void UnpluggedInstrumentsAreLostIgnoredOnesOnlyAfterTheIgnoreEnds()
        {
            Plug(@"USB\VID_0AB6&PID_0165\FC0002", "HID-compliant device", "HidUsb");
            Plug(@"USB\VID_0AB6&PID_0BCC\LUX0001", "HID-compliant device", "HidUsb");
            _poller.PollNow();
            Found("FC0002");
            Found("LUX0001");

            // Both serial numbers are ignored for 3000 ms, one already found and one not yet
            // plugged.
            _poller.TemporaryIgnore("LUX0001", 3000);
            _poller.TemporaryIgnore("FC0004", 3000);
            PlugAndPlay.Unplug(@"USB\VID_0AB6&PID_0BCC\LUX0001");
            Plug(@"USB\VID_0AB6&PID_0165\FC0004", "HID-compliant device", "HidUsb");
            Plug(@"USB\VID_0AB6&PID_0165\FC0003", "HID-compliant device", "HidUsb");
            PlugAndPlay.Unplug(@"USB\VID_0AB6&PID_0165\FC0002");

            // FC0002 is not ignored, so its removal is reported even while the others are ignored.
            Assert.Equal("FC0002", Lost("FC0002").SerialNumber);
            Found("FC0003");
            // While ignored, LUX0001 is not reported as lost and FC0004 is not reported as found.
            Assert.DoesNotContain(_lost, i => i.SerialNumber == "LUX0001");
            Assert.DoesNotContain(_found, i => i.SerialNumber == "FC0004");

            // Both are reported once the 3000 ms ignore ends; Await keeps polling until then.
            Lost("LUX0001");
            Found("FC0004");

            while (_found.TryDequeue(out _))
            {
            }

            _poller.PollNow();
            // After the queue is drained, one poll reports every supported device still plugged
            // in, here FC0003 and FC0004, not just newly seen ones.
            Assert.Equal(new[] { "FC0003", "FC0004" }, _found.Select(i => i.SerialNumber).OrderBy(s => s));
        }

        [Fact]
        public void APollWhoseHandlerThrowsDoesNotStopLaterPolls()
        {
            var thrown = 0;
            _poller.NewInstrument += (s, e) =>
            {
                // Interlocked.Exchange returns the previous value, so the handler throws only on
                // its first call.
                if (Interlocked.Exchange(ref thrown, 1) == 0)
                {
                    throw new InvalidOperationException("handler failed");
                }
            };
            Plug(@"USB\VID_0AB6&PID_0165\FC0005", "HID-compliant device", "HidUsb");
            // The queue handler was added in the constructor, before the throwing one, so it still
            // records FC0005 on the poll whose later handler throws.
            Found("FC0005");
            Assert.True(Poll.Until(() => thrown == 1));

            Plug(@"USB\VID_0AB6&PID_0165\FC0006", "HID-compliant device", "HidUsb");
            // A device plugged after the failure is still found, which shows polling continues.
            Found("FC0006");
        }

        private void Plug(string pnpDeviceId, string name, string service, string classGuid = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}")
        {
            // Records the id so Dispose can unplug it even when an assertion fails first.
            PlugAndPlay.Plug(pnpDeviceId, name, service, classGuid);
            _plugged.Add(pnpDeviceId);
        }

        private InstrumentInfo Found(string serial)
        {
            return Await(_found, serial);
        }

        private InstrumentInfo Lost(string serial)
        {
            return Await(_lost, serial);
        }

        /// <summary>
        /// Polls until the instrument shows up in the queue (a poll already running skips the next one).
        /// </summary>
        private InstrumentInfo Await(ConcurrentQueue<InstrumentInfo> queue, string serial)
        {
            Assert.True(Poll.Until(() =>
            {
                // A match from an earlier poll counts, so a device that has already been reported
                // returns at once.
                if (queue.Any(i => i.SerialNumber == serial))
                {
                    return true;
                }

                // Requests another poll after each miss, at the 20 ms pace of Poll.Until, for up
                // to 15 s.
                _poller.PollNow();
                return false;
            }), serial + " did not come");
            return queue.First(i => i.SerialNumber == serial);
        }
    }
}
