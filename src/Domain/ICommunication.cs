/*
 * Defines the contract for a USB or serial link: events report replies and errors, and callers
 * connect, send, abort and read or set connection parameters.
 */
using System;
using System.Xml;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The link to an instrument (USB or serial).
    /// </summary>
    public interface IInstrumentCommunication : IDisposable
    {
        event EventHandler<CommunicationMessageEventArgs> NewResponse;

        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        bool IsConnected { get; }

        /// <summary>
        /// Connect takes the product id and serial number; sendErrorEvent defaults to true.
        /// </summary>
        bool Connect(short productId, string serialNumber, bool sendErrorEvent = true);

        void Disconnect();

        bool SendCommand(string command);

        bool Abort();

        void SetConnectionParameters(XmlElement parameters);

        /// <summary>
        /// Program passes a Communication XML element as text to this overload.
        /// </summary>
        void SetConnectionParameters(string communicationProtocol);

        string GetConnectionParameters();
    }

    /// <summary>
    /// The application log.
    /// </summary>
    public interface ILog
    {
        void Write(LogLevel level, string message);
    }
}
