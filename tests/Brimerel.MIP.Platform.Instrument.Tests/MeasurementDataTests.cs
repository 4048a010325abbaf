/*
 * Tests MeasurementData's CSV form: writing a row and reading it back must give the same CSV and
 * the same values, and FromCsv must return false for malformed rows.
 */
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class MeasurementDataTests
    {
        [Fact]
        public void ToCsvThenFromCsvRestoresEveryField()
        {
            // The first row sets every field, with a long fraction and a tiny GFactor to test
            // numeric precision. The second leaves most fields at their defaults and uses negative
            // numbers.
            var rows = new[]
            {
                new MeasurementData { PlateIndex = 1, WellX = 2, WellY = 3, WellPointX = 4, WellPointY = 5, StepIndex = 6, Iteration = 7, Saturation = true, MeasurementValue = 0.1234567890123, RelativeMeasurementTime = 8, ExcitationWavelength = 485, EmissionWavelength = 538, NoFilterUsed = false, DecayTime = 9, Polarisation = 10, GFactor = 1.5e-7 },
                new MeasurementData { PlateIndex = -1, WellX = 12, WellY = 8, Saturation = false, MeasurementValue = -3.5, NoFilterUsed = true, GFactor = 2 }
            };

            foreach (var row in rows)
            {
                var copy = new MeasurementData();
                Assert.True(copy.FromCsv(row.ToCsv()));
                // Comparing the two CSV strings covers all fields at once; the checks after it
                // confirm that the double and bool values themselves survive.
                Assert.Equal(row.ToCsv(), copy.ToCsv());
                Assert.Equal(row.MeasurementValue, copy.MeasurementValue);
                Assert.Equal(row.Saturation, copy.Saturation);
                Assert.Equal(row.NoFilterUsed, copy.NoFilterUsed);
                Assert.Equal(row.GFactor, copy.GFactor);
            }
        }

        /// <summary>
        /// The first row has 15 fields, one fewer than the other two cases. The other two have
        /// "abc" and "x" where the valid rows have numbers.
        /// </summary>
        [Theory]
        [InlineData("1,2,3,4,5,6,7,1,0.5,8,485,538,0,9,10")]
        [InlineData("1,2,3,4,5,6,7,1,abc,8,485,538,0,9,10,1")]
        [InlineData("1,2,3,4,5,6,7,1,0.5,8,485,538,0,9,x,1")]
        public void FromCsvRefusesAShortRowOrANonNumber(string csv)
        {
            Assert.False(new MeasurementData().FromCsv(csv));
        }
    }
}
