using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// An instrument found by the poller.
    /// </summary>
    public class InstrumentInfo
    {
        public InstrumentType InstType { get; set; }

        public string SerialNumber { get; set; }

        public InstrumentState State { get; set; }

        public DateTime LastSeen { get; set; }

        /// <summary>
        /// The communication protocol (XML) of an instrument on a serial line; null for USB.
        /// </summary>
        public string CommProtocol { get; set; }
    }

    /// <summary>
    /// A product: its USB product id and its name.
    /// </summary>
    public class InstrumentType
    {
        public InstrumentType(short productId, string name)
        {
            ProductId = productId;
            Name = name;
        }

        public short ProductId { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Tells the products apart by their product id.
    /// </summary>
    public static class InstrumentIdentification
    {
        public const short LUMINOSKAN_ID = 0x0188;

        public const short FLUOROSKAN_ID = 0x0176;

        /// <summary>
        /// The Fluoroskan FL shares the Fluoroskan's USB id and is told apart by its serial number: this id is not on the USB.
        /// </summary>
        public const short FLUOROSKAN_FL_ID = 0x0177;

        private static readonly Dictionary<short, InstrumentType> _types = new Dictionary<short, InstrumentType>
        {
            { 357, new InstrumentType(357, "Multiskan FC") },
            { 1510, new InstrumentType(1510, "Multiskan GO") },
            { 1530, new InstrumentType(1530, "Multiskan Sky") },
            { 1540, new InstrumentType(1540, "accuSkan Sky") },
            { 3020, new InstrumentType(3020, "Varioskan LUX") },
            { LUMINOSKAN_ID, new InstrumentType(LUMINOSKAN_ID, "Luminoskan") },
            { FLUOROSKAN_ID, new InstrumentType(FLUOROSKAN_ID, "Fluoroskan") },
            { FLUOROSKAN_FL_ID, new InstrumentType(FLUOROSKAN_FL_ID, "Fluoroskan FL") }
        };

        /// <summary>
        /// The product of the given id.
        /// </summary>
        /// <returns>The product, or null for an id that is not known.</returns>
        public static InstrumentType GetInstrumentType(short productId)
        {
            InstrumentType type;
            return _types.TryGetValue(productId, out type) ? type : null;
        }
    }
}
