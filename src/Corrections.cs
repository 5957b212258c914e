/*
 * Holds one set of calibration values together with the time they were set.
 * PortHandler.GetCorrections builds it from the date and values of a read-corrections reply.
 */
using System;
using System.Collections.ObjectModel;

namespace Telneren.Meteo.SF15.HardLib
{
    public class Corrections
    {
        private DateTime dateOfSetCorrections;
        public DateTime DateOfSetCorrections
        {
            get
            {
                return dateOfSetCorrections;
            }
        }

        Collection<double> data = new Collection<double>();
        public Collection<double> Data
        {
            get
            {
                return data;
            }
        }

        public Corrections(DateTime dateOfSetCorrections, double?[] corrections)
        {
            this.dateOfSetCorrections = new DateTime(dateOfSetCorrections.Ticks);
            // Every entry must be present. A null, which the decoder produces for the no-value
            // marker, throws BadPacketException, and the object is never returned.
            foreach (double? d in corrections)
            {
                if (d == null)
                {
                    throw new BadPacketException();
                }
                data.Add((double)d);
            }
        }
    }
}
