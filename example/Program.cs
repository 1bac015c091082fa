// The library's example: each driver, on the simulated signal generator of its model, sets a CW output and reads it back.
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Simulation;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            MiscUtils.SleepScale = 0; // the simulated instrument settles at once
            EsgCompatibleDutBase[] duts =
            {
                new EsgDutDriver(new SimulatedSignalGenerator("E4438C")),
                new PsgDutDriver(new SimulatedSignalGenerator("E8267D")),
                new MxgDutDriver(new SimulatedSignalGenerator("N5182B")),
                new TBirdDutDriver(new SimulatedSignalGenerator("N5193A")),
            };
            foreach (EsgCompatibleDutBase dut in duts)
            {
                dut.Frequency_MHz = 1500;
                dut.Amplitude_dBm = -10;
                dut.RFState = true;
                Console.WriteLine("{0}: {1} MHz, {2} dBm, RF {3}, Mid vernier {4:F3} dBm",
                    dut.ModelNumber, dut.Frequency_MHz, dut.Amplitude_dBm, dut.RFState ? "on" : "off", dut.Vernier_dBm("Mid"));
            }
        }
    }
}
