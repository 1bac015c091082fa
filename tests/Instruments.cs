using System;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Simulation;

namespace Tests
{
    /// <summary>
    /// Makes a driver on the simulated signal generator of its model, with sleeps scaled to nothing.
    /// </summary>
    internal static class Instruments
    {
        public static SimulatedSignalGenerator Simulator(string model)
        {
            // SleepScale is static, so every driver made after any test calls this sleeps for no
            // time, and nothing sets it back to 1.
            MiscUtils.SleepScale = 0;
            return new SimulatedSignalGenerator(model);
        }

        public static EsgCompatibleDutBase Driver(string model, out SimulatedSignalGenerator simulator)
        {
            simulator = Simulator(model);
            switch (model)
            {
                case "E4438C": return new EsgDutDriver(simulator);
                case "E8267D": return new PsgDutDriver(simulator);
                case "N5182B": return new MxgDutDriver(simulator);
                // Any model not listed here, N5193A included, gets the T-Bird driver.
                default: return new TBirdDutDriver(simulator);
            }
        }

        /// <summary>
        /// Runs the action on a host whose culture writes decimals with a comma.
        /// </summary>
        public static void InCommaDecimalCulture(Action action)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a failing assertion inside does not leave later tests
                // running in the comma culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        public static bool Received(SimulatedSignalGenerator simulator, string command)
        {
            // Matches a whole command, ignoring case, sent at any time since the simulator was
            // made.
            return simulator.Commands.Exists(sent => string.Equals(sent, command, StringComparison.OrdinalIgnoreCase));
        }
    }
}
