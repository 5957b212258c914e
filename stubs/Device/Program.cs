using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;

namespace Telneren.Meteo.SF15.Device
{
    /// <summary>
    /// Stand-in for the ten-sensor thermometer logger, not the device itself. It answers the 40-byte
    /// requests of PortHandler on the device's end of the stand-in serial line and keeps a clock, an
    /// identity, ten corrections and the last measurement, all set through the protocol; Start reads
    /// the ten sensor values from a text file.
    /// Usage: Device.exe port sensors-file
    /// </summary>
    internal static class Program
    {
        private const int packetSize = 40;
        private const int sensorsCount = 10;

        /// <summary>
        /// The device clock less the PC clock; SetDateTime sets it.
        /// </summary>
        private static TimeSpan clockOffset = TimeSpan.Zero;
        private static byte[] devNumber = new byte[5];
        private static DateTime manufDate = DateTime.Now;
        /// <summary>
        /// Kept as received, two bytes a sensor.
        /// </summary>
        private static byte[] corrections = new byte[2 * sensorsCount];
        private static DateTime correctionsDate = DateTime.Now;
        private static byte[] measurement = NoValues();
        private static DateTime? measurementTime = null;
        private static string sensorsFile;

        private static void Main(string[] args)
        {
            sensorsFile = args[1];
            using (SerialPort port = new SerialPort(args[0], 57600))
            {
                port.Open();
                Console.WriteLine("Device ready on " + args[0]);
                byte[] request = new byte[packetSize];
                while (true)
                {
                    // Skips bytes up to the start byte 0x20, then reads the rest of the packet.
                    do
                    {
                        request[0] = (byte)port.ReadByte();
                    }
                    while (request[0] != 0x20);
                    for (int i = 1; i < packetSize; i++)
                    {
                        request[i] = (byte)port.ReadByte();
                    }
                    byte[] checksum = Checksum(request);
                    // A bad request gets no answer.
                    if (request[39] == 13 && request[37] == checksum[0] && request[38] == checksum[1])
                    {
                        port.Write(Answer(request), 0, packetSize);
                    }
                }
            }
        }

        /// <summary>
        /// Carries out one request and builds the answer with the same command byte.
        /// </summary>
        private static byte[] Answer(byte[] request)
        {
            byte command = request[3];
            switch (command)
            {
                case 0x02:
                    measurement = NoValues();
                    measurementTime = null;
                    break;
                case 0x03:
                    clockOffset = ReadDate(request) - DateTime.Now;
                    break;
                case 0x05:
                    manufDate = ReadDate(request);
                    break;
                case 0x06:
                    Array.Copy(request, 10, devNumber, 0, devNumber.Length);
                    break;
                case 0x07:
                    Array.Copy(request, 15, corrections, 0, corrections.Length);
                    correctionsDate = ReadDate(request);
                    break;
                case 0x08:
                    measurement = ReadSensors();
                    measurementTime = DateTime.Now + clockOffset;
                    break;
            }
            byte[] answer = new byte[packetSize];
            // Start byte, header and command as in the request.
            Array.Copy(request, answer, 4);
            DateTime date = DateTime.Now + clockOffset;
            if (command == 0x04)
            {
                date = manufDate;
            }
            else if (command == 0x09)
            {
                date = correctionsDate;
            }
            answer[4] = ToBcd(date.Day);
            answer[5] = ToBcd(date.Month);
            answer[6] = ToBcd(date.Year % 100);
            answer[7] = ToBcd(date.Hour);
            answer[8] = ToBcd(date.Minute);
            answer[9] = ToBcd(date.Second);
            Array.Copy(devNumber, 0, answer, 10, devNumber.Length);
            Array.Copy(command == 0x09 ? corrections : measurement, 0, answer, 15, 2 * sensorsCount);
            // 0xD8 marks "no measurement time".
            answer[35] = measurementTime.HasValue ? ToBcd(measurementTime.Value.Hour) : (byte)0xD8;
            answer[36] = measurementTime.HasValue ? ToBcd(measurementTime.Value.Minute) : (byte)0xD8;
            byte[] checksum = Checksum(answer);
            answer[37] = checksum[0];
            answer[38] = checksum[1];
            answer[39] = 13;
            return answer;
        }

        /// <summary>
        /// Ten values separated by white space, in degrees with a decimal point; "-" is a sensor
        /// with no value. Each goes as hundredths in a big-endian signed 16-bit pair.
        /// </summary>
        private static byte[] ReadSensors()
        {
            string[] values = File.ReadAllText(sensorsFile).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            byte[] data = NoValues();
            for (int i = 0; i < sensorsCount; i++)
            {
                if (values[i] != "-")
                {
                    short hundredths = (short)Math.Round(double.Parse(values[i], CultureInfo.InvariantCulture) * 100);
                    data[2 * i] = (byte)(hundredths >> 8);
                    data[2 * i + 1] = (byte)hundredths;
                }
            }
            return data;
        }

        /// <summary>
        /// Ten "no value" markers, 0xD8 0xF0.
        /// </summary>
        private static byte[] NoValues()
        {
            byte[] data = new byte[2 * sensorsCount];
            for (int i = 0; i < data.Length; i += 2)
            {
                data[i] = 0xD8;
                data[i + 1] = 0xF0;
            }
            return data;
        }

        /// <summary>
        /// The BCD date in bytes 4 to 9: day, month, two year digits, hour, minute, second.
        /// </summary>
        private static DateTime ReadDate(byte[] packet)
        {
            return new DateTime(2000 + FromBcd(packet[6]), FromBcd(packet[5]), FromBcd(packet[4]),
                FromBcd(packet[7]), FromBcd(packet[8]), FromBcd(packet[9]));
        }

        private static byte ToBcd(int value)
        {
            return (byte)((value / 10) << 4 | value % 10);
        }

        private static int FromBcd(byte value)
        {
            return (value >> 4) * 10 + (value & 0x0F);
        }

        /// <summary>
        /// Sum of bytes 1 to 36 with its carry added back once; each nibble of the low byte goes
        /// as 0x40 plus the nibble.
        /// </summary>
        private static byte[] Checksum(byte[] packet)
        {
            int sum = 0;
            for (int i = 1; i < 37; i++)
            {
                sum += packet[i];
            }
            sum = (sum >> 8) + (sum & 0xFF);
            return new byte[] { (byte)(0x40 + ((sum >> 4) & 0x0F)), (byte)(0x40 + (sum & 0x0F)) };
        }
    }
}
