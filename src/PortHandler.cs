/*
 * Drives a measuring device over a serial line with a fixed 40-byte request and reply packet. Each
 * device operation opens the port, sends one or more command packets built by PackData, and reads
 * each reply through ReadData, then closes the port. ReadData finds the start byte, checks the
 * trailer and checksum, and decodes the packet with UnpackData. Dates, times and command codes
 * travel as two-digit binary-coded decimal bytes through IntToDalas and DalasToInt, and sensor
 * values travel as signed hundredths. Failed replies reach callers as RequestFiledException, and
 * Dispose closes and releases the single port this class owns.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Telneren.Meteo.SF15.HardLib
{
    public class PortHandler : IDisposable
    {
        /// <summary>
        /// One port is reused by every operation. The rate and timeouts set in the constructor stay
        /// in effect across each open and close.
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// Номер порта. Свойство для записи и чтения.
        /// </summary>
        public string PortName
        {
            get
            {
                return port.PortName;
            }
            set
            {
                port.PortName = value;
            }
        }

        /// <summary>
        /// The packet layout is built around these two values. Ten two-byte sensor values fill
        /// offsets 15 to 34, which leaves 35 to 39 for measurement time, checksum and terminator,
        /// and PackData, UnpackData and CalcCRC index those bytes directly.
        /// </summary>
        private static int sensorsCount = 10;
        private static int packetSize = 40;

        /// <summary>
        /// The caller must set PortName before any operation. Reads and writes give up after two
        /// seconds, and a read timeout ends in RequestFiledException.
        /// </summary>
        public PortHandler()
        {
            port = new SerialPort();
            port.BaudRate = 57600;
            port.ReadTimeout = 2000;
            port.WriteTimeout = 2000;
        }

        bool disposed = false;

        /// <summary>
        /// Освободить все ресурсы, используемые объектом PortHandler.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Подавление финализации
            GC.SuppressFinalize(this);
        }

        // Защищенный арбитр для выполнения собственно освобождения ресурсов.
        protected virtual void Dispose(bool disposing)
        {
            // Проверка, не был ли этот объект удален ранее.
            if (!disposed)
            {
                if (disposing)
                {
                    // Освобождение управляемых ресурсов.
                    try
                    {
                        // The finally block disposes the SerialPort even when closing it throws.
                        ClosePort();
                    }
                    finally
                    {
                        port.Dispose();
                    }
                }
            }
            // Marking the object outside the check turns every later Dispose call into a no-op.
            // The finalizer path, with disposing false, releases nothing.
            disposed = true;
        }

        // Нижний арбитр.
        ~PortHandler()
        {
            // Очистка ресурсов должна выполняться здесь.
            Dispose(false);
        }
               

        /// <summary>
        /// Codes written into byte 3 of a request. They pass through IntToDalas, which leaves
        /// single digits unchanged, and a reply's byte 3 is stored as received.
        /// </summary>
        private enum Command : byte
        {
            ReadData                        = 0x01,
            ClearBuff                       = 0x02,
            SetDateTime                     = 0x03,
            ReadDevNumberAndDate            = 0x04,
            SetManufDate                    = 0x05,
            SetDevNumber                    = 0x06,
            SetCorrections                  = 0x07,
            Start                           = 0x08,
            ReadCorrections                 = 0x09,      
        }

        /// <summary>
        /// Decoded form of one packet, used for both requests and replies.
        /// </summary>
        private struct DataPackage
        {
            public byte Command;           
            public DateTime Date;
            public string DeviceNumber;
            public double?[] Values;
            public DateTime MeasurementTime;
            public int State;
            /// <summary>
            /// The defaults already make a packable request. The ten zeros parse as serial-number
            /// pairs, and every value starts null so it goes out as the no-value marker.
            /// </summary>
            public DataPackage(int sensCount)
            {
                this.Command = 0;
                this.Date = new DateTime();
                this.DeviceNumber = "0000000000";
                this.Values = new double?[sensCount];
                for (int i = 0; i < sensCount; i++ )
                {
                    this.Values[i] = null;
                }
                this.MeasurementTime = new DateTime();
                this.State = 0;
            }
        }

        /// <summary>
        /// An already open port is closed first, so an operation can still start after an earlier
        /// one threw before reaching ClosePort.
        /// </summary>
        private void OpenPort()
        {
            if (port.IsOpen)
            {
                port.Close();
                Thread.Sleep(50);
            }
            port.Open();
        }

        private void ClosePort()
        {
            port.Close();
            Thread.Sleep(50);
        }

        /// <summary>
        /// Sends the Start command and waits for one reply, whose content is discarded.
        /// </summary>
        public void Start()
        {
            try
            {
                OpenPort();
                DataPackage package = new DataPackage(sensorsCount);
                package.Command = (byte)Command.Start;
                WriteData(PackData(package));
                // ReadData already turns its failures into RequestFiledException, so this wrapper
                // keeps the same type. The same pattern recurs in the other command methods.
                try
                {
                    ReadData();
                }
                catch
                {
                    throw new RequestFiledException();
                }
                ClosePort();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same single exchange as Start, with the ClearBuff code.
        /// </summary>
        public void ClearBuff()
        {
            try
            {
                OpenPort();
                DataPackage package = new DataPackage(sensorsCount);
                package.Command = (byte)Command.ClearBuff;
                WriteData(PackData(package));
                try
                {
                    ReadData();
                }
                catch
                {
                    throw new RequestFiledException();
                }
                ClosePort();
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// PackData sends day, month, two-digit year, hour, minute and second of this date in bytes
        /// 4 to 9. Fractions of a second and the century are lost.
        /// </summary>
        public void SetDateTime(DateTime date)
        {
            try
            {
                OpenPort();
                DataPackage package = new DataPackage(sensorsCount);
                package.Command = (byte)Command.SetDateTime;
                package.Date = date; 
                WriteData(PackData(package));
                try
                {
                    ReadData();
                }
                catch
                {
                    throw new RequestFiledException();
                }
                ClosePort();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Performs two exchanges with one package. The serial number goes first, and then the same
        /// package, still carrying that number, is resent with the manufacturing date and the other
        /// command code.
        /// </summary>
        public void SetDevId(DateTime manufactureDate, string devNumber)
        {
            try 
            {
                OpenPort();
                // The check runs after the port is opened. A wrong length throws before anything
                // is written and leaves the port open until the next OpenPort or Dispose.
                if (devNumber.Length != 10)
                {
                    throw new BadPacketException();
                }
                DataPackage package = new DataPackage(sensorsCount);
                package.Command = (byte)Command.SetDevNumber;
                package.DeviceNumber = devNumber;
                WriteData(PackData(package));
                try
                {
                    ReadData();
                }
                catch
                {
                    throw new RequestFiledException();
                }
                package.Command = (byte)Command.SetManufDate;
                package.Date = manufactureDate;
                WriteData(PackData(package));
                try
                {
                    ReadData();
                }
                catch
                {
                    throw new RequestFiledException();
                }
                ClosePort();
            }
            catch
            {
                throw;
            }                
        }

        /// <summary>
        /// Exactly ten values are required. Each is sent as rounded hundredths in a signed 16-bit
        /// field, so only values from -327.68 to 327.67 arrive intact.
        /// </summary>
        public void SetCorrection(double[] correction)
        {
            try
            {
                OpenPort();
                if (correction.Length != sensorsCount)
                {
                    throw new BadPacketException();
                }
                DataPackage package = new DataPackage(sensorsCount);
                package.Command = (byte)Command.SetCorrections;
                package.Date = DateTime.Now;
                for (int i=0; i<correction.Length; i++)
                {
                    package.Values[i] = correction[i];
                }
                WriteData(PackData(package));
                try
                {
                    ReadData();
                }
                catch
                {
                    throw new RequestFiledException();
                }
                ClosePort();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// GetCorrections lets ReadData's RequestFiledException pass straight through. A reply with
        /// the no-value marker in any sensor slot makes the Corrections constructor throw
        /// BadPacketException, which is not rewrapped.
        /// </summary>
        public Corrections GetCorrections()
        {
            try
            {
                OpenPort();
                DataPackage requestPackage = new DataPackage(sensorsCount);
                requestPackage.Command = (byte)Command.ReadCorrections;
                WriteData(PackData(requestPackage));
                DataPackage package = ReadData();
                ClosePort();
                return new Corrections(package.Date, package.Values);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Performs three exchanges in a fixed order: the serial number and manufacturing date,
        /// then the corrections, then a data read used only for its device-clock date.
        /// </summary>
        public DevProfile GetDevProfile()
        {
            DevProfile profile = new DevProfile();
            try
            {
                OpenPort();
                DataPackage requestPackage = new DataPackage(sensorsCount);
                requestPackage.Command = (byte)Command.ReadDevNumberAndDate;
                WriteData(PackData(requestPackage));
                DataPackage package = ReadData();
                profile.SetDevNumber(package.DeviceNumber);
                profile.SetManufacturingDate(package.Date);
                // The request package is reused and only its command changes, so its zero date and
                // serial number are resent each time.
                requestPackage.Command = (byte)Command.ReadCorrections;
                WriteData(PackData(requestPackage));
                package = ReadData();
                profile.SetDateOfSetCorrections(package.Date);
                profile.SetCorrections(package.Values);
                requestPackage.Command = (byte)Command.ReadData;
                WriteData(PackData(requestPackage));
                package = ReadData();
                // Stores the absolute gap, so a device clock 3 s ahead or 3 s behind both give
                // 00:00:03. DateTime.Now is read separately for the comparison and for the
                // subtraction.
                if (package.Date > DateTime.Now)
                {
                    profile.SetDiffTime(package.Date - DateTime.Now);
                }
                else
                {
                    profile.SetDiffTime(DateTime.Now - package.Date);
                }
                ClosePort();
            }
            catch
            {
                throw;
            }
            return profile;
        }

        /// <summary>
        /// The device time comes from the reply's date bytes, the measurement time from bytes 35
        /// and 36, and the status from byte 2.
        /// </summary>
        public ThermometersReading GetThermometersReading()
        {
            try
            {
                OpenPort();
                DataPackage requestPackage = new DataPackage(sensorsCount);
                requestPackage.Command = (byte)Command.ReadData;
                WriteData(PackData(requestPackage));
                DataPackage package = ReadData();
                ClosePort();
                return new ThermometersReading(package.Date, package.MeasurementTime, package.Values,
                    package.State, package.DeviceNumber);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Метод записывающий 40-байтный пакет в порт.
        /// </summary>
        private void WriteData(byte[] packet)
        {
            try
            {
                // This call always writes packetSize bytes whatever the array length, so the array
                // must hold at least 40. PackData's output always does.
                port.Write(packet, 0, packetSize);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Метод считывающий 40-байтный пакет из порта.
        /// При необходимости синхронизирует момент считывания.
        /// </summary>
        private DataPackage ReadData()
        {
            byte [] buffer = new byte[packetSize];
            try
            {
                buffer[0] = 0;
                bool synchr = false;
                // The space character is the same 0x20 that PackData puts at offset 0. Bytes
                // before it are skipped, and the next 39 are then taken without further checks, so
                // the outer loop runs once.
                while (!synchr)
                {
                    while (buffer[0] != ' ')
                    {
                        buffer[0] = (byte)port.ReadByte();
                    }
                    for (int i = 1; i != packetSize; i++)
                    {
                        buffer[i] = (byte)port.ReadByte();
                    }
                    synchr = true;
                }
                // A reply is accepted only when it ends in carriage return and its checksum
                // matches. The BadPacketException thrown otherwise, like a read timeout, is caught
                // below and replaced, so every failure here reaches the caller as
                // RequestFiledException.
                if (buffer[packetSize-1] == 13 && CheckCRC(buffer))
                {
                    return UnpackData(buffer);
                }
                else
                {
                    throw new BadPacketException();
                }
            }
            catch
            {
                throw new RequestFiledException();
            }
        }

        private static byte[] PackData(DataPackage package)
        {
            byte[] buffer = new byte[packetSize];
            try
            {
                // Offsets: 0 is the start byte, 1 and 2 are the fixed header, 3 is the command,
                // and 4 to 9 are day, month, two-digit year, hour, minute and second. Then come 10
                // to 14 for the serial number, 15 to 34 for the sensor values, 35 and 36 for the
                // measurement hour and minute, 37 and 38 for the checksum, and 39 for the carriage
                // return.
                buffer[0] = 0x20;
                buffer[1] = 0x40;
                buffer[2] = 0x30;
                buffer[3] = IntToDalas(package.Command);
                buffer[4] = IntToDalas(package.Date.Day);
                buffer[5] = IntToDalas(package.Date.Month);
                buffer[6] = IntToDalas(package.Date.Year % 100);
                buffer[7] = IntToDalas(package.Date.Hour);
                buffer[8] = IntToDalas(package.Date.Minute);
                buffer[9] = IntToDalas(package.Date.Second);
                // The serial number goes out in decimal pairs as plain binary bytes, not BCD:
                // "0123456789" becomes 0x01, 0x17, 0x2D, 0x43, 0x59. A non-numeric pair throws
                // FormatException.
                buffer[10] = Byte.Parse(package.DeviceNumber.Substring(0, 2), System.Globalization.CultureInfo.CurrentCulture);
                buffer[11] = Byte.Parse(package.DeviceNumber.Substring(2, 2), System.Globalization.CultureInfo.CurrentCulture);
                buffer[12] = Byte.Parse(package.DeviceNumber.Substring(4, 2), System.Globalization.CultureInfo.CurrentCulture);
                buffer[13] = Byte.Parse(package.DeviceNumber.Substring(6, 2), System.Globalization.CultureInfo.CurrentCulture);
                buffer[14] = Byte.Parse(package.DeviceNumber.Substring(8, 2), System.Globalization.CultureInfo.CurrentCulture);
                int pos = 15;
                for (int i = 0; i < sensorsCount; i++)
                {
                    if (package.Values[i] != null)
                    {
                        // Value rounded to hundredths as big-endian signed 16-bit: 21.5 becomes
                        // 2150, bytes 0x08 0x66.
                        buffer[pos] = (byte)((short)Math.Round((double)package.Values[i]*100) >> 8);
                        buffer[pos+1] = (byte)((short)Math.Round((double)package.Values[i]*100) & 0xff);
                    }
                    else
                    {
                        // A null value is sent as the pair 0xD8 0xF0, which UnpackData maps back
                        // to null.
                        buffer[pos] = 0xd8;
                        buffer[pos+1] = 0xf0;
                    }
                    pos += 2;
                }
                buffer[35] = IntToDalas(package.MeasurementTime.Hour);
                buffer[36] = IntToDalas(package.MeasurementTime.Minute);
                // The checksum covers bytes 1 to 36, so it must be computed after all of them are
                // filled.
                int[] crc = CalcCRC(buffer);
                buffer[37] = (byte)crc[0];
                buffer[38] = (byte)crc[1];
                buffer[39] = 0x0D;
            }
            catch
            {
                throw;
            }           
            return buffer;
        }

        private static DataPackage UnpackData(byte[] buffer)
        {
            try
            {
                DataPackage package = new DataPackage(sensorsCount);
                package.Command = buffer[3];
                package.Date = new DateTime(DalasToInt(buffer[6]) + 2000, DalasToInt(buffer[5]),
                    DalasToInt(buffer[4]), DalasToInt(buffer[7]), DalasToInt(buffer[8]), DalasToInt(buffer[9]));
                package.DeviceNumber = buffer[10].ToString("00", System.Globalization.CultureInfo.CurrentCulture)
                    + buffer[11].ToString("00", System.Globalization.CultureInfo.CurrentCulture)
                    + buffer[12].ToString("00", System.Globalization.CultureInfo.CurrentCulture)
                    + buffer[13].ToString("00", System.Globalization.CultureInfo.CurrentCulture)
                    + buffer[14].ToString("00", System.Globalization.CultureInfo.CurrentCulture);
                int pos = 15;
                for (int i = 0; i < sensorsCount; i++)
                {
                    if (buffer[pos] == 0xD8 && (buffer[pos+1] == 0xF0))
                    {
                        package.Values[i] = null;
                    }
                    else
                    {
                        package.Values[i] = (short)((buffer[pos] << 8) + buffer[pos+1]) / 100.0;
                    }
                    pos += 2;
                }
                // An hour byte of 0xD8 means no measurement time, and MeasurementTime then keeps
                // the default DateTime. Otherwise the hour and minute are placed on the computer's
                // current date.
                if (buffer[35] != 0xD8)
                {
                    DateTime dt = DateTime.Now;
                    package.MeasurementTime = new DateTime(dt.Year, dt.Month, dt.Day, DalasToInt(buffer[35]), DalasToInt(buffer[36]), 0);
                }
                package.State = buffer[2];
                return package;
            }
            catch
            {
                // Any decoding error, such as an invalid date, becomes BadPacketException.
                // ReadData then replaces that with RequestFiledException.
                throw new BadPacketException();
            }
        }

        /// <summary>
        /// Turns a decimal number from 0 to 99 into BCD by reading its decimal text as hexadecimal,
        /// so 45 becomes "45" and then 0x45. Values above 99 overflow the byte, and negative values
        /// fail to parse.
        /// </summary>
        protected static byte IntToDalas(int value)
        {
            return Convert.ToByte(value.ToString(System.Globalization.CultureInfo.CurrentCulture), 16);
        }

        protected static int DalasToInt(byte dalasHex)
        {
            // This reverses IntToDalas: 0x45 gives 4 × 10 + 5 = 45. Nibbles above 9 are not
            // rejected, so 0x1A gives 20.
            return ((dalasHex & 0xf0) >> 4) * 10 + (dalasHex & 0x0f);
        }

        protected static bool CheckCRC(byte[] buff)
        {
            int[] crc = CalcCRC(buff);
            // The checksum is recomputed over the received bytes and compared with offsets 37 and
            // 38.
            if (crc[0] == buff[37] && crc[1] == buff[38])
                return true;
            return false;
        }

        protected static int[] CalcCRC(byte[] buffer)
        {
            int[] crc = new int[2];
            int sum = 0;
            for (int i = 1; i < 37; i++)
            {
                sum += buffer[i];
            }
            // Bytes 1 to 36 are added, and the high byte of the sum is folded into the low byte.
            // Each nibble of the low eight bits is then sent as 0x40 plus that nibble. For
            // example, 0x0312 folds to 0x03 + 0x12 = 0x15, giving 0x41 and 0x45, and a carry out
            // of the fold, as in 0x01FF to 0x100, is dropped by the masks.
            sum = (sum >> 8) + (sum & 0xff);
            crc[0] = ((sum & 0xf0) >> 4) + 0x40;
            crc[1] = (sum & 0x0f) + 0x40;
            return crc;
        }

    }
}
