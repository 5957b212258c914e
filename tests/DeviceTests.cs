/*
 * Integration tests that drive PortHandler over the serial port named by SF15_PORT, with sensor
 * values written to the file named by SF15_SENSORS for Start to pick up. Each test first writes
 * the state it later checks (identity, clock, corrections or sensor file), so no test depends on
 * another having run first. AssertNear compares clock values with a tolerance because the device
 * clock keeps running between setting and reading.
 */
using System;
using System.IO;
using Xunit;

namespace Telneren.Meteo.SF15.HardLib.Tests
{
    /// <summary>
    /// One test a job, through PortHandler on the line to the device stand-in that stubs/line.sh
    /// starts. Each test sets what it reads.
    /// </summary>
    public class DeviceTests
    {
        private static PortHandler Device()
        {
            PortHandler handler = new PortHandler();
            handler.PortName = Environment.GetEnvironmentVariable("SF15_PORT");
            return handler;
        }

        private static void WriteSensors(string values)
        {
            File.WriteAllText(Environment.GetEnvironmentVariable("SF15_SENSORS"), values);
        }

        private static void AssertNear(DateTime expected, DateTime actual)
        {
            // Allows three seconds either way.
            Assert.InRange((actual - expected).TotalSeconds, -3, 3);
        }

        [Fact]
        public void ReadsSensors()
        {
            using (PortHandler handler = Device())
            {
                handler.SetDevId(new DateTime(2020, 3, 4), "0102030499");
                DateTime clock = new DateTime(2025, 6, 7, 10, 20, 0);
                handler.SetDateTime(clock);
                // Values may be split by any white space, including newlines; "-" makes the third
                // sensor null, and 327.67 is 32767 hundredths, the largest signed 16-bit value.
                WriteSensors("21.5 -3.25 -\n0 1 2 3 4 5 327.67");
                handler.Start();
                ThermometersReading reading = handler.GetThermometersReading();
                Assert.Equal(new double?[] { 21.5, -3.25, null, 0, 1, 2, 3, 4, 5, 327.67 }, reading.Data);
                Assert.True(reading.DataExist);
                // The measurement time holds only hours and minutes, so only those are checked
                // against the 10:20 clock just set.
                Assert.Equal(10, reading.MeasurementTime.Hour);
                Assert.Equal(20, reading.MeasurementTime.Minute);
                AssertNear(clock, reading.CurDevTime);
                Assert.Equal("0102030499", reading.DeviceNumber);
            }
        }

        [Fact]
        public void ReadsDeviceProfile()
        {
            using (PortHandler handler = Device())
            {
                // Includes seconds, so the manufacturing date must round-trip down to the second.
                handler.SetDevId(new DateTime(2019, 12, 31, 23, 59, 58), "9900000001");
                // The clock is set 90 minutes behind the PC, so DiffTime should come back as about
                // +90 minutes.
                handler.SetDateTime(DateTime.Now.AddMinutes(-90));
                handler.SetCorrection(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, -10 });
                DevProfile profile = handler.GetDevProfile();
                Assert.Equal("9900000001", profile.DevNumber);
                Assert.Equal(new DateTime(2019, 12, 31, 23, 59, 58), profile.ManufacturingDate);
                Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, -10 }, profile.Corrections);
                // The date of setting is checked against the PC clock, not the device clock that
                // was set 90 minutes back.
                AssertNear(DateTime.Now, profile.DateOfSetCorrections);
                Assert.InRange(profile.DiffTime.TotalMinutes, 89.9, 90.1);
            }
        }

        [Fact]
        public void WritesAndReadsCorrections()
        {
            using (PortHandler handler = Device())
            {
                // -327.68 is -32768 hundredths, the smallest signed 16-bit value, and 0.01, -0.57
                // and 0.29 check that hundredths survive the round trip.
                double[] values = { -0.5, 0.25, -12.75, 0.01, 100, -327.68, 3.5, 0, -0.57, 0.29 };
                handler.SetCorrection(values);
                Corrections corrections = handler.GetCorrections();
                Assert.Equal(values, corrections.Data);
                AssertNear(DateTime.Now, corrections.DateOfSetCorrections);
            }
        }

        [Fact]
        public void SetsIdentity()
        {
            using (PortHandler handler = Device())
            {
                // 29 February of a leap year checks that the whole date survives the round trip.
                handler.SetDevId(new DateTime(2024, 2, 29), "1234567890");
                DevProfile profile = handler.GetDevProfile();
                Assert.Equal("1234567890", profile.DevNumber);
                Assert.Equal(new DateTime(2024, 2, 29), profile.ManufacturingDate);
            }
        }

        [Fact]
        public void SetsClock()
        {
            using (PortHandler handler = Device())
            {
                DateTime clock = new DateTime(2031, 1, 2, 3, 4, 5);
                handler.SetDateTime(clock);
                AssertNear(clock, handler.GetThermometersReading().CurDevTime);
            }
        }

        [Fact]
        public void StartsAndClearsBuffer()
        {
            using (PortHandler handler = Device())
            {
                // Only the tenth sensor has a value, and that is enough for DataExist to be true.
                WriteSensors("- - - - - - - - - 7.5");
                handler.Start();
                Assert.True(handler.GetThermometersReading().DataExist);
                handler.ClearBuff();
                ThermometersReading reading = handler.GetThermometersReading();
                Assert.False(reading.DataExist);
                // After ClearBuff, MeasurementTime falls back to the default DateTime, which the
                // example program prints as "none".
                Assert.Equal(new DateTime(), reading.MeasurementTime);
            }
        }
    }
}
