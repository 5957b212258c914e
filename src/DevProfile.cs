/*
 * Collects what PortHandler.GetDevProfile reads from the device over three exchanges: the serial
 * number and manufacturing date, the stored calibration values with their set date, and the gap
 * between the device clock and the computer clock. Public members are read-only, and the port
 * handler fills them in through the internal setters. A profile is complete only once that method
 * returns.
 */
using System;
using System.Collections.ObjectModel;

namespace Telneren.Meteo.SF15.HardLib
{
    public class DevProfile
    {


        private DateTime dateOfSetCorrections;
        private string devNumber;
        private DateTime manufacturingDate;
        
        /// <summary>
        /// Distance between the device and computer clocks. GetDevProfile always stores a
        /// non-negative span.
        /// </summary>
        private TimeSpan diffTime;

        Collection<double> corrections = new Collection<double>();
        public Collection<double> Corrections
        {
            get
            {
                return corrections;
            }
        }

        internal void SetCorrections(Nullable<double>[] data)
        {
            // Clearing first makes a repeated call replace the list rather than append to it. A
            // null entry throws partway through and leaves the values before it in place.
            corrections.Clear();
            foreach (double? d in data)
            {
                if (d == null)
                {
                    throw new BadPacketException();
                }
                corrections.Add((double)d);
            }
        }

        public DateTime DateOfSetCorrections
        {
            get
            {
                return dateOfSetCorrections;
            }
        }

        internal void SetDateOfSetCorrections(DateTime date)
        {
            this.dateOfSetCorrections = new DateTime(date.Ticks);
        }


        public string DevNumber
        {
            get
            {
                return devNumber;
            }
        }

        internal void SetDevNumber(string number)
        {
            devNumber = number;
        }

        public DateTime ManufacturingDate
        {
            get
            {
                return manufacturingDate;
            }
        }

        internal void SetManufacturingDate(DateTime date)
        {
            this.manufacturingDate = new DateTime(date.Ticks);
        }

        public TimeSpan DiffTime
        {
            get
            {
                return diffTime;
            }
        }

        internal void SetDiffTime(TimeSpan timeSpan)
        {
            this.diffTime = timeSpan;
        }
    }
}
