/*
 * Turns command-line arguments into a sequence of device operations on one PortHandler, whose port
 * is the first argument, and prints a line for each result. Commands run left to right and share
 * the loop index i: those that take arguments (setcorr, setid, settime) move i past what they
 * consume, so the next pass starts at the following command. RequestFiledException or
 * BadPacketException ends the run with exit code 1, an unknown command with 2, and success with 0.
 * The using block disposes the handler on each of these exits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telneren.Meteo.SF15.HardLib;

namespace Telneren.Meteo.SF15.Example
{
    /// <summary>
    /// Runs the commands given after the port name, in order, on one PortHandler and prints each
    /// result. Commands: read, profile, corrections, setcorr v1 ... v10, setid yyyy-MM-dd NNNNNNNNNN,
    /// settime yyyy-MM-ddTHH:mm:ss, start, clear.
    /// Usage: Example.exe port command [command ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (PortHandler handler = new PortHandler())
            {
                // The port name is set once, before any command runs; with only a port name and no
                // commands the loop body never runs and the program returns 0.
                handler.PortName = args[0];
                try
                {
                    // Starts at 1 because args[0] is the port name.
                    for (int i = 1; i < args.Length; i++)
                    {
                        switch (args[i])
                        {
                            case "read":
                                ThermometersReading reading = handler.GetThermometersReading();
                                // A MeasurementTime equal to the default DateTime prints as
                                // "none"; the tests show a reading has that value after ClearBuff.
                                Console.WriteLine("Device clock {0}, measured at {1}, number {2}, state {3}",
                                    reading.CurDevTime, reading.MeasurementTime == new DateTime() ? "none" : reading.MeasurementTime.ToString("HH:mm"),
                                    reading.DeviceNumber, reading.DevState);
                                // Format takes nullable values, so a sensor with no value prints
                                // as "no value" instead of a number.
                                Console.WriteLine("Values: " + Format(reading.Data));
                                break;
                            case "profile":
                                DevProfile profile = handler.GetDevProfile();
                                Console.WriteLine("Number {0}, manufactured {1}, clock differs by {2}",
                                    profile.DevNumber, profile.ManufacturingDate, profile.DiffTime);
                                // Corrections are plain doubles, so they are lifted to double?
                                // only so they can share Format; none of them can print as "no
                                // value".
                                Console.WriteLine("Corrections set {0}: {1}", profile.DateOfSetCorrections, Format(profile.Corrections.Select(d => (double?)d)));
                                break;
                            case "corrections":
                                Corrections corrections = handler.GetCorrections();
                                Console.WriteLine("Corrections set {0}: {1}", corrections.DateOfSetCorrections, Format(corrections.Data.Select(d => (double?)d)));
                                break;
                            case "setcorr":
                                // Takes the numbers that follow; SetCorrection refuses other than ten.
                                List<double> values = new List<double>();
                                double value;
                                // Stops at the first argument that is not an invariant-culture
                                // number, so "setcorr 1 2 start" takes two values and then runs
                                // start; NumberStyles.Float accepts "-0.5" and "1e2" but not
                                // "1,5". Per the tests, a count other than ten makes SetCorrection
                                // throw BadPacketException, which ends the run with exit code 1.
                                while (i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                                {
                                    values.Add(value);
                                    // Consuming the value here keeps the outer loop from reading
                                    // it as a command.
                                    i++;
                                }
                                handler.SetCorrection(values.ToArray());
                                Console.WriteLine("Corrections written");
                                break;
                            case "setid":
                                // Needs two more arguments, a date and the device number; a
                                // missing argument or a badly formed date throws an exception that
                                // the catch filter does not match.
                                handler.SetDevId(DateTime.ParseExact(args[i + 1], "yyyy-MM-dd", CultureInfo.InvariantCulture), args[i + 2]);
                                // Skips the date and the number only after the call has used them.
                                i += 2;
                                Console.WriteLine("Identity written");
                                break;
                            case "settime":
                                // The pre-increment makes args[i] the timestamp, so the loop
                                // continues after it.
                                handler.SetDateTime(DateTime.ParseExact(args[++i], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                                Console.WriteLine("Clock set");
                                break;
                            case "start":
                                handler.Start();
                                Console.WriteLine("Measurement started");
                                break;
                            case "clear":
                                handler.ClearBuff();
                                Console.WriteLine("Buffer cleared");
                                break;
                            default:
                                Console.Error.WriteLine("Unknown command: " + args[i]);
                                // Returning from inside using still disposes the handler.
                                return 2;
                        }
                    }
                }
                catch (Exception e) when (e is RequestFiledException || e is BadPacketException)
                {
                    // Only these two exception types become exit code 1, and the exception's own
                    // message is printed.
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Joins the values with "; " using the invariant culture, so decimals always print with a
        /// dot: {21.5, null, -3.25} gives "21.5; no value; -3.25", and an empty sequence gives an
        /// empty string.
        /// </summary>
        private static string Format(IEnumerable<double?> values)
        {
            List<string> text = new List<string>();
            foreach (double? value in values)
            {
                text.Add(value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "no value");
            }
            return string.Join("; ", text);
        }
    }
}
