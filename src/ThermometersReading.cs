/*
 * Holds one decoded data reply: the device clock, the time of the latest measurement, one nullable
 * value per sensor, the device status byte and the serial number. A missing sensor value stays
 * null, and DataExist reports whether at least one sensor returned a value.
 */
using System;
using System.Collections.ObjectModel;

namespace Telneren.Meteo.SF15.HardLib
{
    public class ThermometersReading
    {
        private DateTime measurementTime;
        public DateTime MeasurementTime
        {
            get
            {
                return measurementTime;
            }
        }

        DateTime curDevTime;
        public DateTime CurDevTime
        {
            get
            {
                return curDevTime;
            }
        }
        
        Collection<double?> data;
        public Collection<double?> Data
        {
            get
            {
                return data;
            }
        }
        
        string deviceNumber;
        public string DeviceNumber
        {
            get
            {
                return deviceNumber;
            }
        }
        
        int devState;
        public int DevState
        {
            get
            {
                return devState;
            }
        }
        
        bool dataExist = false;
        public bool DataExist
        {
            get
            {
                return dataExist;
            }
        }

        public ThermometersReading(DateTime curDevTime, DateTime mesTime, double?[] value, int state, string deviceNumber)
        {
            this.measurementTime = new DateTime(mesTime.Ticks);
            this.curDevTime = new DateTime(curDevTime.Ticks);
            // Collection wraps the given array instead of copying it, so later changes to that
            // array show through Data.
            data = new Collection<double?>(value);
            this.deviceNumber = deviceNumber;
            devState = state;
            // The scan stops at the first non-null value. An empty array, or one with every value
            // null, leaves DataExist false.
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != null)
                {
                    dataExist = true;
                    break;
                }
            }
        }
    }
}
