// Stands in for the Agilent ETMS driver framework (Agilent.Etms.Drivers and its interfaces), which can't be had:
// only the members the DUT drivers call, written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>
    /// A connection to an instrument: a command written as a line, raw bytes written, raw bytes read.
    /// </summary>
    public interface IDirectIO
    {
        void WriteDevice(string command);
        void WriteBytes(byte[] data, int offset, int count);
        byte[] ReadBytes(int count);
    }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>
    /// Marks a driver that T-Bird adjustments can run on.
    /// </summary>
    public interface ITBirdAdjustment
    {
    }
}

namespace Agilent.Etms.Drivers
{
    /// <summary>
    /// A measurement the caller hands in.
    /// </summary>
    public abstract class Meas
    {
        public abstract double MakeMeas();
    }

    /// <summary>
    /// An adjustable setting the caller hands in.
    /// </summary>
    public abstract class Setting
    {
        public abstract double ReadSetting();
        public abstract void ApplySetting(double value);
    }

    /// <summary>
    /// Logging shared by the drivers.
    /// </summary>
    public class CommonLib
    {
        /// <summary>
        /// Logs a message, formatted with its arguments when they are given.
        /// </summary>
        public void LogInfo(LogVerbosityEnum verbosity, string message, params object[] args)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(verbosity, args.Length == 0 ? message : string.Format(message, args));
        }
    }

    /// <summary>
    /// A device under test driven over SCPI through an IDirectIO connection.
    /// </summary>
    public abstract class DutBase
    {
        protected CommonLib mCommonLib = new CommonLib();

        protected DutBase(IDirectIO directIO)
        {
            DirectIO = directIO;
            TimeOut_ms = 20000;
        }

        public IDirectIO DirectIO { get; private set; }

        public int TimeOut_ms { get; set; }

        public string ModelNumber
        {
            get { return QueryDevice("*IDN?").Split(',')[1].Trim(); }
        }

        public string FWRev
        {
            get { return QueryDevice("*IDN?").Split(',')[3].Trim(); }
        }

        public void WriteDevice(string command)
        {
            DirectIO.WriteDevice(command);
        }

        public void WriteDeviceBytes(byte[] data)
        {
            DirectIO.WriteBytes(data, 0, data.Length);
        }

        /// <summary>
        /// Reads one response line.
        /// </summary>
        public string ReadDevice()
        {
            List<byte> line = new List<byte>();
            for (byte[] next = DirectIO.ReadBytes(1); next[0] != '\n'; next = DirectIO.ReadBytes(1))
            {
                line.AddRange(next);
            }
            return Encoding.ASCII.GetString(line.ToArray()).Trim();
        }

        public string QueryDevice(string query)
        {
            WriteDevice(query);
            return ReadDevice();
        }

        public void QueryDevice(string query, out double value)
        {
            value = Convert.ToDouble(QueryDevice(query), CultureInfo.InvariantCulture);
        }

        public void QueryDevice(string query, out int value)
        {
            value = Convert.ToInt32(QueryDevice(query), CultureInfo.InvariantCulture);
        }

        public bool OperationComplete()
        {
            return OperationComplete(TimeOut_ms);
        }

        public bool OperationComplete(int timeout_ms)
        {
            return QueryDevice("*OPC?") == "1";
        }

        public void ClearErrorQueue()
        {
            WriteDevice("*CLS");
        }

        public string GetError()
        {
            return QueryDevice("SYST:ERR?");
        }

        public int GetErrorNumber()
        {
            return Convert.ToInt32(GetError().Split(',')[0], CultureInfo.InvariantCulture);
        }

        public bool OptionPresent(string option)
        {
            return Array.Exists(QueryDevice("*OPT?").Split(','), installed => installed.Trim() == option);
        }

        public virtual void Reset()
        {
            WriteDevice("*RST");
        }
    }
}
