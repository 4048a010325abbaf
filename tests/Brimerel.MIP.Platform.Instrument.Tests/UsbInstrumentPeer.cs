using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    /// <summary>
    /// Plays a plugged-in USB instrument: listens on the socket that the SkanItUSB stand-in connects to.
    /// </summary>
    public sealed class UsbInstrumentPeer : IDisposable
    {
        private readonly Socket _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        private readonly string _path;

        private Socket _link;

        public UsbInstrumentPeer(short productId)
        {
            // A random 10-character serial number keeps socket paths from clashing between tests
            // and runs.
            SerialNumber = "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var folder = Environment.GetEnvironmentVariable("SKANITUSB_DIR");
            folder = string.IsNullOrEmpty(folder) ? "/tmp/skanitusb" : folder;
            Directory.CreateDirectory(folder);
            // For example, 357-T0123456789.sock in the folder.
            _path = Path.Combine(folder, productId + "-" + SerialNumber + ".sock");
            _listener.Bind(new UnixDomainSocketEndPoint(_path));
            // Backlog of one: a single link is expected.
            _listener.Listen(1);
        }

        public string SerialNumber { get; private set; }

        /// <summary>
        /// Waits for the driver to open the link and reads one line from it.
        /// </summary>
        public string ReadLine()
        {
            Accept();
            var text = new StringBuilder();
            var one = new byte[1];
            // Reads one byte at a time up to '\n', which is left out. The loop also stops when
            // Receive returns 0. Each byte is cast to char, so only ASCII comes through intact.
            while (_link.Receive(one) == 1 && one[0] != '\n')
            {
                text.Append((char)one[0]);
            }

            return text.ToString();
        }

        public void Send(string lines)
        {
            Accept();
            _link.Send(Encoding.ASCII.GetBytes(lines));
        }

        /// <summary>
        /// True when the driver has closed the link.
        /// </summary>
        public bool IsClosedByDriver()
        {
            Accept();
            // Returning 0 means an orderly close. If a data byte arrives instead, it is consumed
            // and the result is false.
            return _link.Receive(new byte[1]) == 0;
        }

        /// <summary>
        /// The instrument closes the link (unplugged).
        /// </summary>
        public void Unplug()
        {
            Accept();
            _link.Close();
        }

        public void Dispose()
        {
            _link?.Dispose();
            _listener.Dispose();
            // The socket file stays after the listener closes. It is removed here so the path does
            // not linger in the folder.
            File.Delete(_path);
        }

        private void Accept()
        {
            // Accepts on first use, so every method works whatever the driver has done so far.
            // Only the first call waits, for up to 15 s.
            if (_link == null)
            {
                var accept = _listener.AcceptAsync();
                Xunit.Assert.True(accept.Wait(15000), "the driver did not open the link");
                _link = accept.Result;
                _link.ReceiveTimeout = 15000;
            }
        }
    }
}
