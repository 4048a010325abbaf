namespace Brimerel.MIP.Platform.Instrument
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;

    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    ///     Polls for instruments found from USB
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class InstrumentPoller : IInstrumentPoller, IDisposable
    {
        /// <summary>
        /// Whether this instance is disposed.
        /// </summary>
        private bool _disposed;

        private ManagementEventWatcher _usbWatcher;

        private bool _isPolling;

        private readonly List<string> _ignoreList = new List<string>();

        /// <summary>
        /// PIDs listed here get the HidUsb service filter in GetUsbInstrumentSerials. They match
        /// the five keys registered in the constructor.
        /// </summary>
        private readonly List<short> _hidDevices = new List<short>()
        {
            357, 1510, 1530, 1540, 3020
        };

        /// <summary>
        ///     The usb integrated instruments
        /// </summary>
        private readonly Dictionary<short, string> _availableUSBInstrumentsTypes = new Dictionary<short, string>();

        /// <summary>
        /// Instruments which were found by poller
        /// </summary>
        private readonly ConcurrentDictionary<string, InstrumentInfo> _foundInstruments = new ConcurrentDictionary<string, InstrumentInfo>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="InstrumentPoller" /> class.
        /// </summary>
        public InstrumentPoller()
        {
            // Under unit tests, no watcher is created and no PIDs are registered, so Monitor and
            // Stop do nothing and the USB pass finds nothing.
            if (UnitTestDetector.IsInUnitTest)
            {
                return;
            }

            var supportedInstruments = new Dictionary<short, string>
                                       {
                                         {357 , "Multiskan&FC"},
                                         {1510 ,"Multiskan&GO"},
                                         {1530 ,"Multiskan&Sky"},
                                         {1540 ,"accuSkan&Sky"},
                                         {3020,"VarioskanLUX"}
                                       };

            // Add throws ArgumentException for a PID already present, so registering the same PID
            // twice fails.
            SetSupportedInstruments(supportedInstruments);

            // We poll on background for usb insertion and removal
            _usbWatcher = new ManagementEventWatcher();
            _usbWatcher.EventArrived += ManagementEventWatcherEventArrived;

            // https://msdn.microsoft.com/en-us/library/aa394124%28VS.85%29.aspx
            _usbWatcher.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3 GROUP WITHIN 1");
        }

        /// <summary>
        ///     Finalizes an instance of the <see cref="InstrumentPoller" /> class.
        /// </summary>
        ~InstrumentPoller()
        {
            // Finalizer calls Dispose(false) 
            this.Dispose(false);
        }

        /// <summary>
        ///     Occurs when new instrument found from usb
        /// </summary>
        public event EventHandler<InstrumentInfoEventArgs> NewInstrument;

        /// <summary>
        ///     Occurs when previously found instrument is not responding
        /// </summary>
        public event EventHandler<InstrumentInfoEventArgs> LostInstrument;

        /// <summary>
        ///     Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        public bool Disposed => this._disposed;

        /// <summary>
        ///     Gets the found instruments from usb
        /// </summary>
        public IEnumerable<InstrumentInfo> FoundInstruments => this._foundInstruments.Values.ToList();

        /// <summary>
        ///     Sets the supported instruments <see cref="Dictionary{TKey, TValue}" />
        /// </summary>
        /// <param name="instruments">The instruments dictionary</param>
        public void SetSupportedInstruments(Dictionary<short, string> instruments)
        {
            foreach (var instrument in instruments)
            {
                this._availableUSBInstrumentsTypes.Add(instrument.Key, instrument.Value);
            }
        }

        /// <summary>
        ///     Release managed objects
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        ///     Start instrument searching from usb
        /// </summary>
        public void Start()
        {
            this.Monitor();
            this.PollNow();
        }

        /// <summary>
        ///     Stops finding instruments
        /// </summary>
        public void Stop()
        {
            if (this.Disposed == false)
            {
                if (this._usbWatcher != null)
                {
                    this._usbWatcher.Stop();
                }
            }
        }

        /// <summary>
        ///     Temporary ignore instrument with certain serial.
        /// </summary>
        /// <param name="serial">The serial</param>
        /// <param name="waitTimeInMs">The time to wait when getting back to polling in ms</param>
        public async void TemporaryIgnore(string serial, int waitTimeInMs)
        {
            // The serial is ignored for waitTimeInMs. If the same serial is added twice, each
            // Remove takes out one copy, so it stays ignored until the last delay ends. Being
            // async void, exceptions here never reach the caller.
            lock (this._ignoreList)
            {
                this._ignoreList.Add(serial);
            }

            await Task.Delay(waitTimeInMs);

            lock (this._ignoreList)
            {
                this._ignoreList.Remove(serial);
            }
        }

        /// <summary>
        ///     Polls for instruments now.
        /// </summary>
        public void PollNow()
        {
            // Replays cached instruments as NewInstrument on the calling thread, then polls on a
            // pool thread. Exceptions there stay inside the returned Task.
            this.SendAllAsFound();
            Task.Factory.StartNew(this.PollUSB);
        }

        /// <summary>
        ///     Listens to usb changes
        /// </summary>
        public void Monitor()
        {
            if (this._usbWatcher != null)
            {
                this._usbWatcher.Start();
            }
        }

        /// <summary>
        ///     Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">
        ///     if set to <c>true</c> [disposing].
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose runs once. Stop is called before _disposed is set, because Stop does nothing
            // after disposal. The finalizer path stops the watcher but does not dispose it.
            if (this._disposed)
            {
                return;
            }

            this.Stop();

            if (disposing && this._usbWatcher != null)
            {
                this._usbWatcher.Dispose();
            }

            this._disposed = true;
        }

        /// <summary>
        ///     Events the watcher event arrived.
        /// </summary>
        /// <param name="sender">
        ///     The sender.
        /// </param>
        /// <param name="e">
        ///     The <see cref="EventArrivedEventArgs" /> instance containing the event data.
        /// </param>
        private void ManagementEventWatcherEventArrived(object sender, EventArrivedEventArgs e)
        {
            // Runs the poll on the watcher's event thread.
            PollUSB();
        }

        /// <summary>
        ///     Polls the USB device
        /// </summary>
        private void PollUSB()
        {
            // A call made while another poll holds the lock usually returns here rather than
            // waiting. A call that passes this check before the flag is set still waits on the
            // lock and then polls again.
            if (this._isPolling)
            {
                return;
            }

            lock (_foundInstruments)
            {
                _isPolling = true;

                try
                {
                    // find all usb devices based on supported pids
                    var foundDevices = new ConcurrentDictionary<string, InstrumentInfo>();
                    // Each PID is queried in parallel. If two PIDs report the same serial, TryAdd
                    // keeps whichever arrived first.
                    Parallel.ForEach(_availableUSBInstrumentsTypes.Keys, (pid) =>
                    {
                        GetUsbInstrumentSerials(pid).ForEach(s =>
                            {
                                foundDevices.TryAdd(
                                   s,
                                   new InstrumentInfo
                                   {
                                       InstType = InstrumentIdentification.GetInstrumentType(pid),
                                       SerialNumber = s,
                                       State = InstrumentState.Found
                                   });
                            });
                    });

                    // add virtual
                    foreach (var device in GetVirtualSerialInstrument())
                    {
                        // Added after the USB pass, so a serial already found over USB keeps its
                        // USB entry.
                        foundDevices.TryAdd(device.SerialNumber, device);
                    }

                    // Lazy query over _foundInstruments. removed and notChanged are turned into
                    // lists before any entry is added or removed, so later changes do not alter
                    // them.
                    var previousFoundSerials = _foundInstruments.Select(i => i.Value.SerialNumber);
                    var nowFoundSerials = foundDevices.Keys;

                    // remove ignore list
                    var added = nowFoundSerials.Except(previousFoundSerials).ToList();
                    var removed = previousFoundSerials.Except(nowFoundSerials).ToList();
                    var notChanged = previousFoundSerials.Except(removed).ToList();
                    // Ignored serials are neither announced, refreshed nor reported lost in this
                    // pass. An entry already in _foundInstruments stays there unchanged until the
                    // serial leaves the ignore list.
                    lock (_ignoreList)
                    {
                        foreach (var ignore in _ignoreList)
                        {
                            if (added.Contains(ignore))
                            {
                                added.Remove(ignore);
                            }

                            if (notChanged.Contains(ignore))
                            {
                                notChanged.Remove(ignore);
                            }

                            if (removed.Contains(ignore))
                            {
                                removed.Remove(ignore);
                            }
                        }
                    }

                    // Each notChanged serial came from _foundInstruments under this lock, and
                    // entries change only inside it, so the indexer finds it.
                    notChanged.ForEach(
                        serialNumber =>
                            {
                                // instrument is found since not in LostInstrument list -> update timestamp
                                var instrument = _foundInstruments[serialNumber];
                                instrument.LastSeen = DateTime.UtcNow;
                            });

                    removed.ForEach(
                        serialNumber =>
                            {
                                // instrument not found since not in NewInstrument list -> lost
                                var instrument = _foundInstruments[serialNumber];
                                // Handlers see the instrument marked Lost, still present in
                                // _foundInstruments. It is removed only after the event returns.
                                instrument.State = InstrumentState.Lost;
                                this.LostInstrument?.Invoke(this, new InstrumentInfoEventArgs { Instrument = instrument });
                                _foundInstruments.TryRemove(serialNumber, out _);
                            });

                    // INSTRUMENT FOUND
                    added.ForEach(
                        serialNumber =>
                            {
                                // save and notify
                                var newInstrument = foundDevices[serialNumber];
                                // Stored before NewInstrument is raised, so FoundInstruments
                                // already includes it inside the handler.
                                newInstrument.LastSeen = DateTime.UtcNow;
                                _foundInstruments.TryAdd(serialNumber, newInstrument);
                                this.NewInstrument?.Invoke(this, new InstrumentInfoEventArgs { Instrument = newInstrument });
                            });
                }
                finally
                {
                    // Reset in finally so an exception from a query or a handler does not block
                    // every later poll. The exception still propagates.
                    this._isPolling = false;
                }
            }
        }

        /// <summary>
        ///     Gets the ware deck instrument serials
        /// </summary>
        /// <param name="pid">The product id</param>
        /// <returns>List of serials or empty ones</returns>
        private List<string> GetUsbInstrumentSerials(short pid)
        {
            var interfaces = new List<string>();

            // https://msdn.microsoft.com/en-us/library/windows/desktop/aa394472%28v=vs.85%29.aspx
            var wmiQuery = string.Format(
                           "select PNPDeviceID,Name from Win32_PnPEntity where PNPDeviceID like '%{0}%'",
                           pid.ToString("X4"));
            if (this._hidDevices.Contains(pid))
            {
                // For PIDs in _hidDevices, only entries whose Service is HidUsb match.
                wmiQuery += " AND Service = 'HidUsb'";
            }

            var scope = new ManagementScope();
            var query = new ObjectQuery(wmiQuery);

            var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementBaseObject managementBaseObject in searcher.Get())
            {
                string interfaceSerial = this.ParseSerial(managementBaseObject);
                if (string.IsNullOrEmpty(interfaceSerial) == false)
                {
                    interfaces.Add(interfaceSerial);
                }
            }

            return interfaces;
        }

        /// <summary>
        ///     Parses the serial number from WMI query result
        /// </summary>
        /// <param name="mObject">The m object</param>
        /// <returns>The serial number or empty</returns>
        private string ParseSerial(ManagementBaseObject mObject)
        {
            var serialNumber = string.Empty;
            var pnpDeviceID = mObject["PNPDeviceID"].ToString();
            // Only IDs containing VID_0AB6 give a serial. The serial is the text after the last
            // backslash, e.g. "USB\VID_0AB6&PID_05E6\ABC123" gives "ABC123".
            if (!pnpDeviceID.Contains("VID_0AB6"))
            {
                return serialNumber;
            }

            var i = pnpDeviceID.LastIndexOf("\\");
            if (i > -1)
            {
                serialNumber = pnpDeviceID.Substring(i + 1);
            }

            return serialNumber;
        }

        /// <summary>
        ///     Sends the found devices as found
        /// </summary>
        private void SendAllAsFound()
        {
            // The handler is read once, so every cached instrument goes to the same subscribers.
            var eventHandler = this.NewInstrument;

            foreach (var instrument in this._foundInstruments.Values)
            {
                eventHandler?.Invoke(this, new InstrumentInfoEventArgs { Instrument = instrument });
            }
        }

        /// <summary>
        ///     We emulate FC, FL and Lumi serials
        /// </summary>
        /// <returns>List of virtual device information</returns>
        private IEnumerable<InstrumentInfo> GetVirtualSerialInstrument()
        {
            var devices = new List<InstrumentInfo>();
            string wmiQuery = "SELECT Name, DeviceID, PNPDeviceID FROM Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}' ";
            var scope = new ManagementScope();
            var query = new ObjectQuery(wmiQuery);
            var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementBaseObject queryObj in searcher.Get())
            {
                var pnpDeviceId = queryObj["PNPDeviceID"].ToString();
                if (pnpDeviceId.Contains("VID_0AB6"))
                {
                    string[] split = pnpDeviceId.Split('\\');
                    // Only IDs with exactly three backslash-separated parts are used. A serial
                    // already listed, compared ignoring case, is skipped.
                    if (split.Count() == 3 && !devices.Any(s => s.SerialNumber.Equals(split[2], StringComparison.InvariantCultureIgnoreCase)))
                    {
                        InstrumentType type;

                        // The type comes from the PID part. For PID_0176, a serial ending in "c"
                        // in either case selects the FL variant. Other PIDs are skipped.
                        if (split[1].Contains("PID_0188"))
                        {
                            type = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.LUMINOSKAN_ID);
                        }
                        else if (split[1].Contains("PID_0176"))
                        {
                            if (split[2].ToLowerInvariant().EndsWith("c"))
                            {
                                type = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.FLUOROSKAN_FL_ID);
                            }
                            else
                            {
                                type = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.FLUOROSKAN_ID);
                            }
                        }
                        else
                        {
                            continue; // not our instrument
                        }

                        var name = queryObj["Name"].ToString();
                        // The port is the text between the first '(' and the next ')', e.g.
                        // "Serial (COM3)" gives "COM3". With no '(' the search starts at index 0.
                        // With no ')' the second Substring throws.
                        var portName = name.Substring(name.IndexOf('(') + 1);
                        portName = portName.Substring(0, portName.IndexOf(')'));

                        // dummy serial com protocol
                        XmlElement commProtocol = CreateCommProtocol(portName, split[2]);
                        var info = new InstrumentInfo
                        {
                            InstType = type,
                            SerialNumber = split[2], // instrument serial
                            State = InstrumentState.Lost,
                            CommProtocol = commProtocol.OuterXml
                        };
                        devices.Add(info);
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Converts port name and serial number to communication protocol overview.
        /// </summary>
        /// <param name="portName">Serial port name.</param>
        /// <param name="serialNumber">Instrument serial number.</param>
        /// <returns>Communication protocol</returns>
        private XmlElement CreateCommProtocol(string portName, string serialNumber)
        {
            // Produces Communication type="Serial" containing Configuration with PortName,
            // ConnectionTimeoutSeconds and SerialNumber. The element is never attached to doc, yet
            // OuterXml still serialises it.
            var doc = new XmlDocument();
            var comNode = doc.CreateElement("Communication");
            comNode.SetAttribute("type", "Serial");
            var configNode = doc.CreateElement("Configuration");
            comNode.AppendChild(configNode);

            XmlElement port = doc.CreateElement("PortName");
            port.InnerText = portName;
            configNode.AppendChild(port);

            XmlElement timeout = doc.CreateElement("ConnectionTimeoutSeconds");
            // A fixed connection timeout of 20 seconds.
            timeout.InnerText = "20";
            configNode.AppendChild(timeout);

            XmlElement serial = doc.CreateElement("SerialNumber");
            serial.InnerText = serialNumber;
            configNode.AppendChild(serial);
            return comNode;
        }
    }
}
