// Stands in for the Agilent APA manufacturing utilities and math (Agilent.Apa), which can't be had:
// only the members the DUT drivers call, written from their callers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public enum LogVerbosityEnum
    {
        None, ERRORSONLY, ERROR, Error, Errors, FAIL, Warning, Minimal, RESULT, NORMAL, INFO, Info4, EachState, DEBUG
    }

    public static class LoggingUtils
    {
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            Console.WriteLine("[{0}] {1}", verbosity, text);
        }

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text, int value)
        {
            WriteTextBasedOnVerbosity(verbosity, text);
        }

        public static void logErrorMessage(string function, string message)
        {
            WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, function + ": " + message);
        }
    }

    public static class MiscUtils
    {
        /// <summary>
        /// Scales every sleep: 0 against an instrument that settles at once.
        /// </summary>
        public static double SleepScale { get; set; } = 1.0;

        public static void sleep(int milliseconds)
        {
            Thread.Sleep((int)(milliseconds * SleepScale));
        }

        public static int clip(int value, int min, int max)
        {
            return System.Math.Min(max, System.Math.Max(min, value));
        }

        public static double clip(double value, double min, double max)
        {
            return System.Math.Min(max, System.Math.Max(min, value));
        }

        /// <summary>
        /// True when a firmware revision such as "C.06.00" is at or after the reference; an "XX" field matches any.
        /// </summary>
        public static bool FwRevAfter(string revision, string reference)
        {
            string[] fields = revision.Split('.');
            string[] referenceFields = reference.Split('.');
            for (int i = 0; i < referenceFields.Length; i++)
            {
                if (referenceFields[i] == "XX")
                    continue;
                if (i >= fields.Length)
                    return false;
                int number, referenceNumber;
                int order = int.TryParse(fields[i], out number) && int.TryParse(referenceFields[i], out referenceNumber)
                    ? number.CompareTo(referenceNumber) : string.CompareOrdinal(fields[i], referenceFields[i]);
                if (order != 0)
                    return order > 0;
            }
            return true;
        }

        /// <summary>
        /// The value of a cal array at x along its index array: interpolated, or else the element at the last index at or below x.
        /// </summary>
        public static double getCalArrayElementUsingIndex(double x, List<double> values, List<double> index, bool interpolate)
        {
            if (interpolate)
                return ArrayMath.InterpolateArray(x, index, values, index.Count);
            return values[System.Math.Max(0, index.FindLastIndex(point => point <= x))];
        }
    }
}

namespace Agilent.Apa
{
    public static class Math
    {
        /// <summary>
        /// Evaluates the polynomial with ascending coefficients up to the given order at x.
        /// </summary>
        public static double EvaluatePolynomial(List<double> coefficients, double x, int order)
        {
            double sum = 0;
            for (int i = order; i >= 0; i--)
                sum = sum * x + coefficients[i];
            return sum;
        }
    }

    public static class ArrayMath
    {
        /// <summary>
        /// Linear interpolation of ys at x along ascending xs, held at the end values outside them.
        /// </summary>
        public static double InterpolateArray(double x, List<double> xs, List<double> ys, int count)
        {
            if (x <= xs[0])
                return ys[0];
            for (int i = 1; i < count; i++)
            {
                if (x <= xs[i])
                    return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
            }
            return ys[count - 1];
        }

        public static List<double> Zeros(int count)
        {
            return new List<double>(new double[count]);
        }

        public static List<double> ResampleArray(List<double> xs, List<double> ys, List<double> newXs)
        {
            return newXs.ConvertAll(x => InterpolateArray(x, xs, ys, xs.Count));
        }
    }
}
