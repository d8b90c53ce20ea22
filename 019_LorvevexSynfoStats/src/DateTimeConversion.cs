/*
 * Formats a DateTime as a compact timestamp of the form yyyyMMddTHHmmss by appending each
 * component in turn, padding month, day, hour, minute and second to two digits. If an exception
 * occurs, the error text replaces the result and is written to the console, so a string is
 * returned either way.
 */
using System;

namespace Lorvevex.SynfoStats
{
    public class DateTimeConversion
    {
        public string Conversion(DateTime dateTime)
        {
            string conversion = "";
            string errMsg;
            try
            {
                // Year is appended unpadded, so a year below 1000 gives fewer than four leading
                // digits.
                conversion += dateTime.Year.ToString();
                // Each component below 10 gets a leading zero, e.g. 5 March 2024 09:07:02 becomes
                // "20240305T090702".
                if (dateTime.Month < 10)
                    conversion += "0" + dateTime.Month.ToString();
                else
                    conversion += dateTime.Month.ToString();

                if (dateTime.Day < 10)
                    conversion += "0" + dateTime.Day.ToString();
                else
                    conversion += dateTime.Day.ToString();

                conversion += "T";

                if (dateTime.Hour < 10)
                    conversion += "0" + dateTime.Hour.ToString();
                else
                    conversion += dateTime.Hour.ToString();

                if (dateTime.Minute < 10)
                    conversion += "0" + dateTime.Minute.ToString();
                else
                    conversion += dateTime.Minute.ToString();

                if (dateTime.Second < 10)
                    conversion += "0" + dateTime.Second.ToString();
                else
                    conversion += dateTime.Second.ToString();
            }
            catch(Exception e)
            {
                errMsg = "Unable to process DateTimeConversion. ERROR:" + e.ToString() + ".";
                conversion = errMsg;
                Console.WriteLine(Environment.NewLine + errMsg + Environment.NewLine);
            }

            return conversion;
        }
    }
}
