/*
 * Runs a console client that connects to one instrument, sends it each command from the command
 * line and prints the reply. The first argument picks USB or serial and sets which communication
 * object and product id are used. Replies come in through the NewResponse event and go into a
 * blocking queue, which the command loop reads with a timeout. The exit code is 2 for bad usage, 1
 * when the connection fails, and 0 otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument.Example
{
    /// <summary>
    /// Connects to one instrument, sends it commands and prints what comes back.
    /// </summary>
    /// <remarks>
    /// usb &lt;productId&gt; &lt;serial&gt; &lt;command&gt;… or serial &lt;port&gt; &lt;command&gt;…
    /// </remarks>
    public static class Program
    {
        /// <summary>
        /// How long the loop waits for a reply to each command before it prints "(no response)".
        /// </summary>
        private const int ResponseTimeoutMs = 5000;

        public static int Main(string[] args)
        {
            // USB needs at least the mode, product id and serial, and serial needs the mode and
            // port; with only these given, no command is sent and the program just connects and
            // disconnects.
            var usb = args.Length >= 3 && args[0] == "usb";
            if (!usb && !(args.Length >= 2 && args[0] == "serial"))
            {
                Console.Error.WriteLine("usage: usb <productId> <serial> <command>... | serial <port> <command>...");
                return 2;
            }

            IInstrumentCommunication communication;
            short productId;
            string serialNumber;
            if (usb)
            {
                communication = new USBCommunication();
                // Parsed as a decimal number, so the Luminoskan id 0x0188 is given as 392;
                // short.Parse throws on text that is not a number or does not fit in 16 bits.
                productId = short.Parse(args[1]);
                serialNumber = args[2];
            }
            else
            {
                communication = new SerialCommunication();
                // The port name fills both PortName and SerialNumber, so the serial number later
                // passed to Connect is the port name, for example "COM3".
                communication.SetConnectionParameters(string.Format("<Communication type=\"Serial\"><Configuration><PortName>{0}</PortName><SerialNumber>{0}</SerialNumber></Configuration></Communication>", args[1]));
                productId = InstrumentIdentification.FLUOROSKAN_ID;
                serialNumber = args[1];
            }

            // Passes each reply from the event handler to the loop below, which waits on it.
            var responses = new BlockingCollection<string>();
            // The using block disposes the instrument on every path, including the early return
            // when Connect fails.
            using (var instrument = new BaseInstrument(communication, new ConsoleLog()) { Type = InstrumentIdentification.GetInstrumentType(productId) })
            {
                instrument.NewResponse += (s, e) => responses.Add(e.Message);
                instrument.CommunicationError += (s, e) => Console.WriteLine("communication error: {0}", e.Message);

                if (!instrument.Connect(serialNumber))
                {
                    Console.WriteLine("not connected to {0} {1}", instrument.Type.Name, serialNumber);
                    return 1;
                }

                Console.WriteLine("connected to {0} {1}", instrument.Type.Name, serialNumber);
                // Skips the arguments that chose the link: 3 for USB, 2 for serial.
                foreach (var command in args.Skip(usb ? 3 : 2))
                {
                    Console.WriteLine("-> {0}", command);
                    instrument.SendCommand(command);
                    string response;
                    // Takes exactly one reply per command, so a second reply to one command stays
                    // queued and is printed for the next command.
                    Console.WriteLine(responses.TryTake(out response, ResponseTimeoutMs) ? "<- " + response.TrimEnd() : "(no response)");
                }

                instrument.Disconnect();
                Console.WriteLine("disconnected");
            }

            return 0;
        }

        /// <summary>
        /// Writes the library's log to the console.
        /// </summary>
        private class ConsoleLog : ILog
        {
            public void Write(LogLevel level, string message)
            {
                Console.WriteLine("[{0}] {1}", level, message);
            }
        }
    }
}
