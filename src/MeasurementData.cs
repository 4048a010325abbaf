/*
 * Holds one measurement result and converts it to and from a single comma-separated line. ToCsv
 * writes sixteen fields in a fixed order using invariant culture, and FromCsv reads them back in
 * the same order, so the two methods must change together. ResultId, ResultIndex, PlateId and
 * StepID are not part of the line. They survive a round trip only if they are already set on the
 * target object.
 */
using System;
using System.Globalization;
using System.Text;

using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
    public class MeasurementData : IMeasurementData
    {
        /// <summary>
        /// Each new instance gets a fresh random ResultId, so an object filled by FromCsv has a
        /// different identifier from the one that wrote the line.
        /// </summary>
        public MeasurementData()
        {
            ResultId = Guid.NewGuid();
        }

        #region IMeasurementData members

        public Guid ResultId { get; set; }

        public ulong ResultIndex { get; set; }

        public Guid PlateId { get; set; }

        public int PlateIndex { get; set; }

        public int WellX { get; set; }

        public int WellY { get; set; }

        public int WellPointX { get; set; }

        public int WellPointY { get; set; }

        public Guid StepID { get; set; }

        public int StepIndex { get; set; }

        public int Iteration { get; set; }

        public bool Saturation { get; set; }

        public double MeasurementValue { get; set; }

        public int RelativeMeasurementTime { get; set; }

        public int ExcitationWavelength { get; set; }

        public int EmissionWavelength { get; set; }

        public bool NoFilterUsed { get; set; }

        public int DecayTime { get; set; }

        public int Polarisation { get; set; }

        public double GFactor { get; set; }

        #endregion

        /// <summary>
        /// Booleans are written as 1 or 0, and numbers use invariant formatting, so 12.5 is written
        /// with a period and never a locale comma that would split the field. For example,
        /// PlateIndex 0, well 3,5, step 1, iteration 2, value 12.5, time 1500, wavelengths 485 and
        /// 535, and GFactor 1 give 0,3,5,0,0,1,2,0,12.5,1500,485,535,0,0,0,1.
        /// </summary>
        public string ToCsv()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", PlateIndex);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", WellX);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", WellY);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", WellPointX);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", WellPointY);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", StepIndex);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", Iteration);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", Saturation ? 1 : 0);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", MeasurementValue);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", RelativeMeasurementTime);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", ExcitationWavelength);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", EmissionWavelength);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", NoFilterUsed ? 1 : 0);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", DecayTime);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0},", Polarisation);
            // The last field has no trailing comma, so splitting the line on commas yields exactly
            // sixteen parts.
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0}", GFactor);

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns false at the first field that fails to parse. Properties set from earlier fields
        /// keep their new values, so a rejected line can leave the object partly updated. A null
        /// argument throws at Split instead of returning false.
        /// </summary>
        public bool FromCsv(string csv)
        {
            var measurementValues = csv.Split(',');
            // A trailing comma, a missing field or an extra field changes the count, and the line
            // is then rejected before any property is touched.
            if (measurementValues.Length != 16)
            {
                return false;
            }

            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
            // point or thousands separator, so " -3" parses while "3.0" fails.
            if (int.TryParse(measurementValues[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int valI))
            {
                PlateIndex = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                WellX = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                WellY = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                WellPointX = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                WellPointY = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                StepIndex = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                Iteration = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                // Any nonzero integer reads as true, not only 1. ToCsv writes it back as 1, so an
                // input of 2 round-trips to 1.
                Saturation = valI != 0;
            }
            else
            {
                return false;
            }

            // NumberStyles.Float accepts a decimal point, a sign and an exponent such as 1.5E3,
            // but no thousands separator.
            if (double.TryParse(measurementValues[8], NumberStyles.Float, CultureInfo.InvariantCulture, out double valD))
            {
                MeasurementValue = valD;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                RelativeMeasurementTime = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                ExcitationWavelength = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                EmissionWavelength = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                // Uses the same nonzero-is-true rule as Saturation.
                NoFilterUsed = valI != 0;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                DecayTime = valI;
            }
            else
            {
                return false;
            }

            if (int.TryParse(measurementValues[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out valI))
            {
                Polarisation = valI;
            }
            else
            {
                return false;
            }

            // GFactor is parsed as a double with the same rules as MeasurementValue.
            if (double.TryParse(measurementValues[15], NumberStyles.Float, CultureInfo.InvariantCulture, out valD))
            {
                GFactor = valD;
            }
            else
            {
                return false;
            }

            // Reached only when all sixteen fields have been parsed and assigned.
            return true;
        }
    }
}
