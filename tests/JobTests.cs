/*
 * Exercises the signal generator drivers against SimulatedSignalGenerator, one test per job,
 * through the Driver and Simulator helpers in Instruments, which also zero the sleep scale. Each
 * test drives state through the driver's API and then checks it in up to three ways: through the
 * driver's own getters, through raw SCPI queries sent with QueryDevice, and through the
 * simulator's command log (Received) or its Files store. Theories run one job on every model, and
 * facts pin it to one driver class. Calls that format or parse numbers run under a comma-decimal
 * culture, to prove the driver ignores the host's culture. Private classes at the end stand in for
 * a stalled connection and for a measurement and a setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Simulation;
using Xunit;
using static Tests.Instruments;

namespace Tests
{
    /// <summary>
    /// One test for each job in JOBS.md, numbered as there.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The InlineData rows give each model's frequency limits in MHz; the theory checks that CW
        /// settings read back and that the driver reports that model's own limits.
        /// </summary>
        [Theory]
        [InlineData("E4438C", 6000, 0.25)]
        [InlineData("E8267D", 20000, 0.25)]
        [InlineData("N5182B", 6000, 0.009)]
        [InlineData("N5193A", 20000, 10)]
        public void Job01_CwOutput(string model, double maxFrequency_MHz, double minFrequency_MHz)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);

            dut.Frequency_MHz = 1500;
            dut.Amplitude_dBm = -12.5;
            dut.RFState = true;
            dut.ModulationState = false;
            dut.RFBlankingState = true;
            dut.FrequencyInternalReferenceState = false;
            // The bandwidth name is not one of the driver's values; the closing error-queue check
            // shows that neither it nor any earlier setter left an instrument error.
            dut.SetExternalReferenceInputBandwidth("Unknown");

            Assert.Equal(1500, dut.Frequency_MHz);
            Assert.Equal(-12.5, dut.Amplitude_dBm);
            Assert.True(dut.RFState);
            Assert.False(dut.ModulationState);
            // Blanking has no getter on the driver, so its state is read with a raw query; the
            // simulator answers 1 for on.
            Assert.Equal("1", dut.QueryDevice(":OUTP:BLAN?"));
            Assert.False(dut.FrequencyInternalReferenceState);
            Assert.Equal(maxFrequency_MHz, dut.FrequencyMax_MHz);
            Assert.Equal(minFrequency_MHz, dut.FrequencyMin_MHz);
            Assert.Equal("+0,No error", dut.GetError());
        }

        /// <summary>
        /// Rows give each model's minimum ALC bandwidth in Hz and its maximum settable power in
        /// dBm.
        /// </summary>
        [Theory]
        [InlineData("E4438C", 100, 25)]
        [InlineData("E8267D", 100, 25)]
        [InlineData("N5182B", 200, 30)]
        [InlineData("N5193A", 100, 25)]
        public void Job02_AlcAndAttenuator(string model, int minimumBandwidth_Hz, double maxSettablePower_dBm)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);

            // Setting the attenuator level is expected to turn attenuator hold on as a side
            // effect, which the AttenHoldState check below relies on.
            dut.AttenLevel_dB = 20;
            dut.AlcLevel_dBm = -3;
            // With the ALC off, AlcOpenState is expected to report open, so the two getters below
            // must agree.
            dut.AlcState = false;
            dut.AlcBandwidthAutoState = false;
            dut.AlcBandwidthSetMinimum();
            dut.AlcPowerSearchMode(true);
            dut.AlcDoPowerSearch();

            Assert.Equal(20, dut.AttenLevel_dB);
            Assert.True(dut.AttenHoldState);
            Assert.Equal(-3, dut.AlcLevel_dBm);
            Assert.False(dut.AlcState);
            Assert.True(dut.AlcOpenState);
            Assert.False(dut.AlcBandwidthAutoState);
            Assert.Equal(minimumBandwidth_Hz, dut.AlcBandwidth_Hz);
            Assert.Equal("1", dut.QueryDevice(":DIAG:POW:ALC:SEAR?"));
            // Received compares without regard to case, so the lowercase command still matches.
            Assert.True(Received(simulator, "pow:alc:sear once"));
            Assert.False(dut.IsUnleveled);
            Assert.False(dut.IsUnlocked);
            // This writes the questionable power condition straight to the simulator, with no
            // driver call, so it shows that IsUnleveled follows what the instrument reports;
            // before this write, both status getters read false.
            dut.WriteDevice(":STAT:QUES:POW:COND 3");
            Assert.True(dut.IsUnleveled);
            Assert.Equal(maxSettablePower_dBm, dut.AmplitudeMaxSettablePower_dBm());
        }

        /// <summary>
        /// Rows hold each model's Mid vernier level, attenuator trip point and maximum specified
        /// power, all in dBm at 1500 MHz.
        /// </summary>
        [Theory]
        [InlineData("E4438C", 2.0, -2.7, 13)]
        [InlineData("E8267D", 7.5, 5, 21)]
        [InlineData("N5182B", 3.625, -2.0, 24)]
        [InlineData("N5193A", 8.9725, 7, 10)]
        public void Job03_VernierLevelsAndMaxSpecPower(string model, double mid_dBm, double attenTrip_dBm, double maxSpec_dBm)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);
            // The frequency is set first because the levels checked below are given for 1500 MHz.
            dut.Frequency_MHz = 1500;

            dut.VernierSet("Mid");

            // The levels are compared to nine decimal places, so a tiny floating-point difference
            // from the driver's arithmetic still passes.
            Assert.Equal(mid_dBm, dut.Amplitude_dBm, 9);
            // Vernier_dBm, given an empty state dictionary and an explicit frequency, must give
            // the same level the instrument reports after VernierSet.
            Assert.Equal(mid_dBm, dut.Vernier_dBm("Mid", new Dictionary<string, string>(), 1500), 9);
            Assert.Equal(attenTrip_dBm, dut.AttenTripPoint_dBm, 9);
            Assert.Equal(maxSpec_dBm, dut.AmplitudeMaxSpecPower_dBm(1500));
            // A numeric string is taken as a level in dBm. Under de-DE, a current-culture parse
            // reads the period as a group separator and gives 25, so getting 2.5 proves the driver
            // parses with the invariant culture.
            InCommaDecimalCulture(() => Assert.Equal(2.5, dut.Vernier_dBm("2.5")));
        }

        /// <summary>
        /// List sweep and trigger routing on the ESG driver, checked mostly through raw queries
        /// because the driver offers setters only.
        /// </summary>
        [Fact]
        public void Job04_ListSweepAndTriggers()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("E4438C", out simulator);

            // Under de-DE, -10.5 formatted with the current culture becomes -10,5 and adds an
            // extra comma-separated item, so the readback -10.5,0 shows invariant formatting.
            // Frequencies given in MHz reach the instrument in Hz.
            InCommaDecimalCulture(() => dut.SwitchParams(1000, 2000, -10.5, 0));
            Assert.Equal("1000000000,2000000000", dut.QueryDevice("LIST:FREQ?"));
            Assert.Equal("-10.5,0", dut.QueryDevice("LIST:POW?"));
            Assert.False(dut.ModulationState);
            // The three points are given in Hz, dBm and seconds; the readbacks below expect them
            // unscaled and in this order.
            InCommaDecimalCulture(() => dut.ListSweepConfigure(new List<double> { 1e9, 2e9, 3e9 }, new List<double> { -10, -5.5, 0 }, new List<double> { 0.01, 0.02, 0.03 }, true));
            dut.ListSweepState(true);
            // After this call, the list trigger source is expected to read back EXT, not BUS.
            dut.ListConfigureTriggerIn(true, EsgCompatibleDutBase.ListTriggerInType.Bus, EsgCompatibleDutBase.ListTriggerInType.External);
            dut.ListConfigureTriggerOut(EsgCompatibleDutBase.ListTriggerOutType.SweepTrigger, EsgCompatibleDutBase.ListTriggerOutType.SourceSettled);
            dut.ListSweepRestart();
            // For this call, only the trigger source and slope are checked, as EXT and NEG.
            dut.TriggerSetup(false, EsgCompatibleDutBase.ListTriggerInType.External);
            dut.ArbTriggerSetup(EsgCompatibleDutBase.ArbTriggerSource.Bus, EsgCompatibleDutBase.ArbTriggerType.Single, "BUFF");
            // INIT and *TRG are checked in the command log, since neither leaves state that a
            // query could read.
            dut.TriggerBus();

            Assert.Equal("1000000000,2000000000,3000000000", dut.QueryDevice("LIST:FREQ?"));
            Assert.Equal("-10,-5.5,0", dut.QueryDevice("LIST:POW?"));
            Assert.Equal("0.01,0.02,0.03", dut.QueryDevice("LIST:DWEL?"));
            Assert.Equal("LIST", dut.QueryDevice("FREQ:MODE?"));
            Assert.Equal("LIST", dut.QueryDevice("POW:MODE?"));
            Assert.Equal("1", dut.QueryDevice("LIST:RETR?"));
            Assert.Equal("1", dut.QueryDevice("INIT:CONT:ALL?"));
            Assert.Equal("EXT", dut.QueryDevice("LIST:TRIG:SOUR?"));
            Assert.Equal("EXT", dut.QueryDevice("TRIG:SOUR?"));
            Assert.Equal("NEG", dut.QueryDevice("TRIG:SLOP?"));
            Assert.Equal("SWE", dut.QueryDevice("ROUT:TOUT?"));
            Assert.Equal("SETT", dut.QueryDevice("ROUT:SOUT?"));
            Assert.Equal("BUS", dut.QueryDevice("RAD:ARB:TRIG?"));
            Assert.Equal("BUFF", dut.QueryDevice("RAD:ARB:TRIG:TYPE:SING?"));
            Assert.True(Received(simulator, "INIT"));
            Assert.True(Received(simulator, "*TRG"));
        }

        /// <summary>
        /// Multitone table on the MXG driver. The table query is expected to answer
        /// 1500000,2,FIXED,1, which starts with the 1.5 MHz spacing in Hz and the count of two
        /// tones.
        /// </summary>
        [Fact]
        public void Job05_Multitone()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("N5182B", out simulator);

            dut.MultitoneState = true;
            // Each row is sent as index, power, phase and 1 or 0 for the enabled flag, with rows
            // numbered from 1. Under de-DE, -3.5 would otherwise become -3,5 and split the row.
            InCommaDecimalCulture(() => dut.MultitoneCreateTable(1.5, new List<double> { 0, -3.5 }, new List<double> { 0, 90 }, new List<bool> { true, false }));
            // The offset is given in MHz and reads back in Hz, so 5 becomes 5000000.
            dut.MultitoneFrequencyOffset(5);

            Assert.True(dut.MultitoneState);
            Assert.Equal("1500000,2,FIXED,1", dut.QueryDevice("RAD:MTON:ARB:SET:TABL?"));
            Assert.True(Received(simulator, "RAD:MTON:ARB:SET:TABL:ROW 1,0,0,1"));
            Assert.True(Received(simulator, "RAD:MTON:ARB:SET:TABL:ROW 2,-3.5,90,0"));
            Assert.Equal("5000000", dut.QueryDevice("RAD:MTON:ARB:BAS:FREQ:OFFS?"));
        }

        /// <summary>
        /// Digital modulation setup on the ESG driver, including calls with inputs the driver does
        /// not accept.
        /// </summary>
        [Fact]
        public void Job06_DigitalModulationSetup()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("E4438C", out simulator);

            dut.DMSetModeStandard("CustomRt", "Gsm");
            dut.DMSetModeStandard("CustomArb", "Edge", true);
            // The unknown mode here and the alpha of 1.5 below must be dropped without a SCPI
            // error: the final error count of 0 covers them, and the alpha still reads 0.35.
            dut.DMSetModeStandard("Unknown", "Gsm");
            dut.DMSetModeState("CustomRt", true);
            dut.DMSetAlphaBT("CustomRt", 0.35);
            dut.DMSetAlphaBT("CustomRt", 1.5);
            // Filter names are mapped rather than copied, so Is95Eq is expected on the instrument
            // as IS95_EQ.
            dut.DMSetFilter("CustomArb", "Is95Eq");
            dut.DMSetFilter("AppsRt", "Gaussian", "Gsm");
            dut.DMSetFormat("CustomArb", "Qam16");
            // Symbol rate and FSK deviation are scaled by 1e6 on the way out, so 0.5 becomes
            // 500000 and 0.01 becomes 10000.
            dut.DMSetSymbolRate("CustomRt", 0.5);
            dut.DMSetFskDeviation("CustomRt", 0.01);
            dut.DMState = true;
            dut.DMSource = "Int";
            dut.ExtDMSource = "BBG1";
            dut.IQAutoAttenConfiguration = "Auto";
            dut.RealTimeCustomState = true;
            dut.ArbCustomState = true;

            Assert.Equal("Gsm", dut.QueryDevice(":RAD:CUST:STAN:SEL?"));
            Assert.Equal("Edge", dut.QueryDevice(":RAD:DMOD:ARB:SET?"));
            Assert.Equal("0.35", dut.QueryDevice(":RAD:CUST:ALPH?"));
            Assert.Equal("IS95_EQ", dut.QueryDevice(":RAD:DMOD:ARB:FILT?"));
            Assert.Equal("Gaussian", dut.QueryDevice(":RAD:GSM:FILT?"));
            Assert.Equal("Qam16", dut.QueryDevice(":RAD:DMOD:ARB:MOD:TYPE?"));
            Assert.Equal("500000", dut.QueryDevice(":RAD:CUST:SRAT?"));
            Assert.Equal("10000", dut.QueryDevice(":RAD:CUST:MOD:FSK?"));
            Assert.True(dut.DMState);
            Assert.Equal("Int", dut.DMSource);
            Assert.Equal("BBG1", dut.ExtDMSource);
            Assert.Equal("Auto", dut.IQAutoAttenConfiguration);
            Assert.True(dut.RealTimeCustomState);
            Assert.True(dut.ArbCustomState);
            // SYST:ERR:COUN? counts queued errors, so 0 means the simulator rejected none of the
            // calls above.
            Assert.Equal("0", dut.QueryDevice("SYST:ERR:COUN?"));
        }

        /// <summary>
        /// Dual ARB file handling on the ESG driver, using a temp file as the waveform to download.
        /// </summary>
        [Fact]
        public void Job07_DualArbWaveforms()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("E4438C", out simulator);
            string waveformFile = Path.GetTempFileName();
            byte[] waveform = { 0x7F, 0xFF, 0x0A, 0x00, 0x80, 0x01, 0x23, 0x20 };
            File.WriteAllBytes(waveformFile, waveform);

            // The download is stored under its full NVWFM name. Selecting it by a mixed-case short
            // name is expected to resolve to WFM1:MYWAVE, and selecting a name that was never
            // stored returns false.
            Assert.True(dut.DownloadFile(waveformFile, "NVWFM:MYWAVE"));
            Assert.True(dut.DMSelectDualArbFile("MyWave"));
            Assert.Equal("WFM1:MYWAVE", dut.QueryDevice("RAD:ARB:WAV?"));
            Assert.False(dut.DMSelectDualArbFile("NOWAVE"));
            Assert.True(dut.DMGenerateDualArbSineWaves("SINE_TEST", "I", 8, 0.5));
            Assert.True(dut.DMSelectDualArbFile("I_SINE_TEST"));
            // The sample clock rate is given in MHz, so 50 reads back as 50000000 Hz.
            dut.DMSetDualArbSampleClockRate(50);
            dut.ArbState = true;
            dut.ArbRunTimeScalingPercent = 70;
            dut.ArbClockRate_MHz = 125;
            dut.ArbBasebandFreqOffset_Hz = 1000;

            // Byte-for-byte equality shows that the download passed the file through unchanged.
            Assert.Equal(waveform, simulator.Files["NVWFM:MYWAVE"]);
            Assert.Equal(16, simulator.Files["WFM1:I_SINE_TEST"].Length);
            Assert.Equal("50000000", dut.QueryDevice("RAD:ARB:SCL:RATE?"));
            Assert.True(dut.ArbState);
            Assert.Equal(70, dut.ArbRunTimeScalingPercent);
            Assert.Equal(125, dut.ArbClockRate_MHz);
            Assert.Equal(1000, dut.ArbBasebandFreqOffset_Hz);
            File.Delete(waveformFile);
        }

        /// <summary>
        /// Analog modulation paths on the PSG driver. Path 1 is expected on the unnumbered SCPI
        /// nodes (AM, FM) and path 2 on the numbered ones (AM2, PM2), and the queries below follow
        /// that.
        /// </summary>
        [Fact]
        public void Job08_AnalogModulation()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("E8267D", out simulator);

            dut.AMState("AM1", true);
            dut.AMSource("AM1", "Ext1");
            // The rate is set for the internal source, so it is read back from the INT:FREQ node.
            dut.AMRate("AM1", "Int", 1000);
            dut.AMDepth("AM1", 30);
            // An exponential depth on AM2 is expected to switch that path's type to EXP, while AM1
            // keeps LIN.
            dut.AMExponentialDepth("AM2", 10);
            // Coupling is addressed per external input: Ext1 lands on the unnumbered EXT node and
            // Ext2 on EXT2.
            dut.AMCoupling("AM1", "Ext1", "DC");
            dut.AMMode("AM1", "Deep");
            dut.FMState("FM1", true);
            dut.FMSource("FM1", "Int");
            dut.FMDeviation("FM1", 100000);
            dut.FMCoupling("FM1", "Ext2", "AC");
            dut.FMRate("FM1", "Int", 400);
            dut.PMState("PM2", true);
            dut.PMSource("PM2", "Ext2");
            dut.PMDeviation("PM2", 0.5);
            dut.PMCoupling("PM2", "Ext2", "DC");
            dut.PMBandwidth("PM2", "High");
            dut.PMRate("PM2", "Int", 2000);

            Assert.Equal("1", dut.QueryDevice("AM:STAT?"));
            Assert.Equal("Ext1", dut.QueryDevice("AM:SOUR?"));
            Assert.Equal("1000", dut.QueryDevice("AM:INT:FREQ?"));
            Assert.Equal("LIN", dut.QueryDevice("AM:TYPE?"));
            Assert.Equal("30", dut.QueryDevice("AM:DEPT?"));
            Assert.Equal("EXP", dut.QueryDevice("AM2:TYPE?"));
            Assert.Equal("10", dut.QueryDevice("AM2:EXP?"));
            Assert.Equal("DC", dut.QueryDevice("AM:EXT:COUP?"));
            Assert.Equal("Deep", dut.QueryDevice("AM:MODE?"));
            Assert.Equal("1", dut.QueryDevice("FM:STAT?"));
            Assert.Equal("Int", dut.QueryDevice("FM:SOUR?"));
            Assert.Equal("100000", dut.QueryDevice("FM:DEV?"));
            Assert.Equal("AC", dut.QueryDevice("FM:EXT2:COUP?"));
            Assert.Equal("400", dut.QueryDevice("FM:INT:FREQ?"));
            Assert.Equal("1", dut.QueryDevice("PM2:STAT?"));
            Assert.Equal("Ext2", dut.QueryDevice("PM2:SOUR?"));
            Assert.Equal("0.5", dut.QueryDevice("PM2:DEV?"));
            Assert.Equal("DC", dut.QueryDevice("PM2:EXT2:COUP?"));
            Assert.Equal("High", dut.QueryDevice("PM2:BAND?"));
            Assert.Equal("2000", dut.QueryDevice("PM2:INT:FREQ?"));
        }

        /// <summary>
        /// IQ calibrations on every model, plus a stalled file-system backup for the ESG and PSG
        /// drivers.
        /// </summary>
        [Theory]
        [InlineData("E4438C")]
        [InlineData("E8267D")]
        [InlineData("N5182B")]
        [InlineData("N5193A")]
        public void Job09_IqCalibration(string model)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);

            Assert.True(dut.IQCalFull());
            Assert.True(dut.IQCalDc());
            Assert.True(dut.IQCalFactory());
            // The user calibration range is given in Hz and reads back unscaled from CAL:IQ:STAR?
            // and CAL:IQ:STOP?.
            Assert.True(dut.IQCalUser(1e9, 2e9));
            dut.IQModulatorBiasOn();

            Assert.True(Received(simulator, "CAL:IQ:FULL"));
            Assert.True(Received(simulator, "CAL:IQ:DC"));
            Assert.True(Received(simulator, "CAL:IQ:USER"));
            Assert.Equal("1000000000", dut.QueryDevice("CAL:IQ:STAR?"));
            Assert.Equal("2000000000", dut.QueryDevice("CAL:IQ:STOP?"));
            if (dut is PsgDutDriver)
            {
                Assert.Equal(2047, dut.LatchRead("IQM: CAL_I_DAC"));
            }
            if (dut is EsgDutDriver || dut is PsgDutDriver)
            {
                // A fresh simulator behind BackupNeverCompletes makes every *OPC? sent after the
                // backup answer 0.
                IDirectIO stalled = new BackupNeverCompletes(Simulator(model));
                EsgCompatibleDutBase stalledDut = dut is EsgDutDriver ? new EsgDutDriver(stalled) : new PsgDutDriver(stalled);
                // In xUnit, Assert.Throws wants the exact type, so the driver must throw
                // System.Exception itself, not a subclass, when the backup never completes.
                Assert.Throws<Exception>(() => stalledDut.IQCalFactory());
                // Even after the failure, the file system must be locked again, which the
                // simulator reports as MSUS_FALSE.
                Assert.Equal("MSUS_FALSE", stalledDut.QueryDevice("DIAGnostic:FILEsystem:UNLock?"));
            }
        }

        /// <summary>
        /// Rows give the frequency each model returns to; Preset, PowerOnPreset and Reset must each
        /// land on it.
        /// </summary>
        [Theory]
        [InlineData("E4438C", 6000)]
        [InlineData("E8267D", 20000)]
        [InlineData("N5182B", 6000)]
        [InlineData("N5193A", 1000)]
        public void Job10_Presets(string model, double presetFrequency_MHz)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);

            // 1500 MHz is set before each call so that a call which changed nothing would fail the
            // check that follows.
            dut.Frequency_MHz = 1500;
            dut.Preset();
            Assert.Equal(presetFrequency_MHz, dut.Frequency_MHz);
            dut.Frequency_MHz = 1500;
            dut.PowerOnPreset();
            Assert.Equal(presetFrequency_MHz, dut.Frequency_MHz);
            dut.Frequency_MHz = 1500;
            dut.Reset();
            Assert.Equal(presetFrequency_MHz, dut.Frequency_MHz);
        }

        /// <summary>
        /// Identity, option and module data from the PSG driver's simulator, with the module
        /// queries addressed to PAR SLOT 3.
        /// </summary>
        [Fact]
        public void Job11_InstrumentAndModuleInformation()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("E8267D", out simulator);

            dut.DisplayInstrumentInfo();

            // DisplayInstrumentInfo is checked only for sending the identity query, which Received
            // matches regardless of case.
            Assert.True(Received(simulator, "*idn?"));
            Assert.Equal("E8267D", dut.ModelNumber);
            Assert.Equal("C.06.10", dut.FWRev);
            Assert.True(dut.OptionPresent("520"));
            Assert.False(dut.OptionPresent("HY2"));
            Assert.Equal("E8251-60305", dut.ModulePartNumber("PAR SLOT 3"));
            Assert.Equal("US47140300", dut.ModuleSerialNumber("PAR SLOT 3"));
            Assert.Equal("VR155", dut.ModuleVuf("PAR SLOT 3"));
            Assert.Equal("1", dut.ModuleHWID("PAR SLOT 3"));
            Assert.Equal("A", dut.ModuleOFRev("PAR SLOT 3"));
        }

        /// <summary>
        /// Each row gives a model, a node used for zeroing, and the level the simulator reports on
        /// that node.
        /// </summary>
        [Theory]
        [InlineData("E4438C", "RF: REF_GND", 0.0004)]
        [InlineData("E8267D", "CPU: ACOM_ABUS", 0.0002)]
        [InlineData("N5182B", "RF: REF_GND", 0.0001)]
        [InlineData("N5193A", "PSI: ACOM", 0.0001)]
        public void Job12_LatchesAndAbus(string model, string zeroNode, double zeroLevel)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);

            // Latches take either an int or its decimal string, and both read back as ints.
            dut.LatchWrite("RF: ALC_REF_DAC", 1234);
            dut.LatchWrite("RF: ALC_MOD_GAIN_DAC", "56");
            // The calibration call is expected to send its two numbers as given, in a lowercase
            // command.
            dut.AbusCalNode(zeroNode, 10, 2);
            dut.AbusZeroNode();

            Assert.Equal(1234, dut.LatchRead("RF: ALC_REF_DAC"));
            Assert.Equal(56, dut.LatchRead("RF: ALC_MOD_GAIN_DAC"));
            Assert.True(Received(simulator, "diag:bloc:abus:cal 10,2"));
            // After zeroing, the ABUS is left selected on the node named in the row.
            Assert.Equal(zeroNode, dut.QueryDevice("DIAG:BLOC:ABUS?"));
            Assert.Equal(zeroLevel, dut.AbusRead(zeroNode, 10, 2, 0));
        }

        /// <summary>
        /// Service cal array access, backup and restore, and file-system commands on the MXG
        /// driver; the array named vmin starts with four values.
        /// </summary>
        [Fact]
        public void Job13_ServiceCalArraysAndFiles()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver("N5182B", out simulator);
            const string vmin = "RF: ALC VMIN";

            Assert.Contains(vmin, dut.CalArrayNames());
            Assert.True(dut.CalArrayExist(vmin));
            Assert.Equal(4, dut.CalArrayGetSize(vmin));
            Assert.Equal(-5.5, dut.CalArrayReadElement(vmin, 1));
            Assert.Equal(new List<double> { -5, -5.5, -6, -6.5 }, dut.CalArrayRead(vmin));

            // Backup with no name saves every array. Element 0 is then overwritten and whole-array
            // writes follow, and restoring vmin alone brings back -5 from this first backup.
            dut.CalArrayBackup();
            InCommaDecimalCulture(() => dut.CalArrayWriteElement(vmin, 0, -4.5));
            Assert.Equal(-4.5, dut.CalArrayReadElement(vmin, 0));
            Assert.Equal(-4.5, dut.CalArrayRead(vmin)[0]);
            dut.CalArrayWrite(vmin, new List<double> { -1, -2, -3, -4 });
            Assert.Equal(new List<double> { -1, -2, -3, -4 }, dut.CalArrayRead(vmin));
            dut.CalArrayRestore(vmin);
            Assert.Equal(-5, dut.CalArrayReadElement(vmin, 0));
            Assert.Equal(-5, dut.CalArrayRead(vmin)[0]);
            dut.CalArrayWrite(vmin, new List<double> { -1, -2, -3, -4 });
            // Backing up vmin alone replaces its saved copy with -1..-4. The resize to 6 is then
            // undone by the full restore below, which brings back those four elements rather than
            // the -5 values.
            dut.CalArrayBackup(vmin);
            Assert.Equal(4, dut.CalArrayRead(vmin).Count);
            dut.CalArrayResize(vmin, 6);
            Assert.Equal(6, dut.CalArrayGetSize(vmin));
            Assert.Equal(6, dut.CalArrayRead(vmin).Count);
            dut.CalArrayRestore();
            Assert.Equal(new List<double> { -1, -2, -3, -4 }, dut.CalArrayRead(vmin));

            // CalStore quotes the array name inside the command it sends, as the
            // SERV:PRODUCTION:CAL:STORE check shows.
            dut.CalStore(vmin);
            dut.CalStoreToEeprom();
            dut.CalRefresh();
            // Unlock and lock bracket the copy and the backup; afterwards the lock state reads
            // MSUS_FALSE.
            dut.FileSystemUnlock();
            dut.FileCopy("NVWFM:SINE_TEST_WFM", "NVWFM:SINE_COPY");
            dut.FileSystemBackup();
            dut.FileSystemLock();

            Assert.True(Received(simulator, "SERV:PRODUCTION:CAL:STORE \"RF: ALC VMIN\""));
            Assert.True(Received(simulator, "SERVice:CALibrate:FLUS"));
            Assert.True(Received(simulator, "SERVice:CALibrate:REFResh"));
            Assert.Equal("MSUS_FALSE", dut.QueryDevice("DIAGnostic:FILEsystem:UNLock?"));
            Assert.True(Received(simulator, "DIAGnostic:FILEsystem:BACK"));
            Assert.Equal(simulator.Files["NVWFM:SINE_TEST_WFM"], simulator.Files["NVWFM:SINE_COPY"]);
        }

        /// <summary>
        /// ApplyDutState on each driver type. Each dictionary must be emptied by the call, which
        /// shows that every key was recognised and consumed; the getters and queries then show what
        /// each key did.
        /// </summary>
        [Fact]
        public void Job14_ApplyDutState()
        {
            SimulatedSignalGenerator esgSimulator, psgSimulator, mxgSimulator, tbirdSimulator;
            EsgCompatibleDutBase esg = Driver("E4438C", out esgSimulator);
            EsgCompatibleDutBase psg = Driver("E8267D", out psgSimulator);
            MxgDutDriver mxg = (MxgDutDriver)Driver("N5182B", out mxgSimulator);
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out tbirdSimulator);
            // Values come in several spellings, On/Off, True/False, lowercase true and names such
            // as Synthesis2, which each driver must map; Synthesis2 is expected as 2 on
            // :FREQ:SYNT?.
            Dictionary<string, string> esgState = new Dictionary<string, string> { { "AlcState", "Off" }, { "DmSourceState", "Ext" }, { "SynthesisMode", "Synthesis2" } };
            Dictionary<string, string> psgState = new Dictionary<string, string> { { "LpfState", "True" }, { "AlcState", "False" }, { "WblbState", "False" } };
            Dictionary<string, string> mxgState = new Dictionary<string, string> { { "ChannelCorr", "On" }, { "Alc", "Off" }, { "CorrOpt", "EXT" }, { "DMSouceState", "Int" } };
            // CleanUp as the frequency mode reads back as 2 from FreqModeGet, and the MIN
            // reference bandwidth lands on ROSC:BAND:EXT.
            Dictionary<string, string> tbirdState = new Dictionary<string, string> { { "FreqMode", "CleanUp" }, { "FreqBand", "2" }, { "HardwareConfig", "3" }, { "TemperatureCompState", "true" }, { "ReferenceBandWidth", "MIN" }, { "CleanUpLoopBandWidth", "True" } };

            esg.ApplyDutState(esgState);
            psg.ApplyDutState(psgState);
            mxg.ApplyDutState(mxgState);
            tbird.ApplyDutState(tbirdState);

            Assert.Empty(esgState);
            Assert.False(esg.AlcState);
            Assert.Equal("Ext", esg.DMSource);
            Assert.Equal("2", esg.QueryDevice(":FREQ:SYNT?"));
            Assert.Empty(psgState);
            Assert.True(((PsgDutDriver)psg).LowbandFilterState);
            Assert.False(psg.AlcState);
            Assert.Empty(mxgState);
            Assert.True(mxg.ChannelCorrState);
            Assert.False(mxg.AlcState);
            Assert.Equal("EXT", mxg.CorrOpt);
            Assert.Equal("Int", mxg.QueryDevice("DM:SOUR?"));
            Assert.Empty(tbirdState);
            Assert.Equal(2, tbird.FreqModeGet());
            Assert.Equal(2, tbird.FreqBandGet());
            Assert.Equal(3, tbird.HwConfigNumber);
            Assert.Equal("1", tbird.QueryDevice(":POW:TEMP:COMP?"));
            Assert.Equal("MIN", tbird.QueryDevice("ROSC:BAND:EXT?"));
        }

        /// <summary>
        /// PSG hardware options. SnrState needs option HY2, which the simulator lacks at first, so
        /// setting it must throw System.Exception until the option is written.
        /// </summary>
        [Fact]
        public void Job15_PsgHardwareOptions()
        {
            SimulatedSignalGenerator simulator;
            PsgDutDriver psg = (PsgDutDriver)Driver("E8267D", out simulator);

            Assert.Throws<Exception>(() => psg.SnrState = true);
            psg.LowbandFilterState = true;
            // The wideband lowband and lowband divider setters are expected to leave their states
            // false here, while the lowband filter turns on.
            psg.WidebandLowbandState = true;
            psg.LowbandDividerState = true;
            Assert.True(psg.LowbandFilterState);
            Assert.False(psg.WidebandLowbandState);
            Assert.False(psg.LowbandDividerState);
            // 0.35 is compared exactly, so the driver must return that value with no arithmetic on
            // it.
            Assert.Equal(0.35, psg.IQExtInputRms);

            psg.IQCirclePoint(7, "IQ MUX", 0, 1.0);
            Assert.Equal(1447, psg.LatchRead("IQM: CAL_I_DAC"));
            Assert.Equal(2, psg.LatchRead("IQM: CAL_I_POL_SELECT"));
            Assert.Equal(1447, psg.LatchRead("IQM: CAL_Q_DAC"));
            Assert.Equal(1, psg.LatchRead("IQM: CAL_Q_POL_SELECT"));
            psg.IQCirclePoint(5, "IQ MUX I");
            Assert.Equal(2896, psg.LatchRead("IQM: CAL_I_DAC"));
            Assert.Equal(1, psg.LatchRead("IQM: CAL_I_POL_SEL"));
            Assert.Equal(2896, psg.LatchRead("IQM: CAL_Q_DAC"));
            Assert.Equal(1, psg.LatchRead("IQM: CAL_Q_POL_SEL"));

            // DMSource values are mapped, not copied: Cal becomes CAL on the instrument and also
            // sets IQ_POL_SEL, while Cal_Ext becomes Ext and sets CAL_ON.
            psg.DMSource = "Cal";
            Assert.Equal("CAL", psg.QueryDevice(":DM:SOUR?"));
            Assert.Equal(1, psg.LatchRead("IQM: IQ_POL_SEL"));
            psg.DMSource = "Cal_Ext";
            Assert.Equal("Ext", psg.QueryDevice(":DM:SOUR?"));
            Assert.Equal(1, psg.LatchRead("IQM: CAL_ON"));
            Assert.Equal("Auto", psg.IQAutoAttenConfiguration);

            // On this driver, AbusRead is expected to send the averaging query with a trailing 1
            // and to return the -1.25 the simulator gives.
            Assert.Equal(-1.25, psg.AbusRead("ALC: DET_ABUS", 10, 2, 0));
            Assert.True(Received(simulator, "diag:bloc:abus:aver? 10,2,1"));
            // Writing *OPT HY2 adds the option to the simulator, after which the same setter that
            // threw now succeeds.
            psg.WriteDevice("*OPT HY2");
            psg.SnrState = true;
            Assert.True(psg.SnrState);
        }

        /// <summary>
        /// MXG hardware options: attenuator handling, ALC speed-up, and coupling and standard
        /// selection as the MXG driver maps them.
        /// </summary>
        [Fact]
        public void Job16_MxgHardwareOptions()
        {
            SimulatedSignalGenerator simulator;
            MxgDutDriver mxg = (MxgDutDriver)Driver("N5182B", out simulator);

            mxg.ChannelCorrState = true;
            // Lowercase ext reads back as EXT.
            mxg.CorrOpt = "ext";
            // SetAtten(10) is expected to put 0x7D, that is 125, in the RF attenuator latch, the
            // same value TBirdUtilities.attenControl writes for 10 in Job21.
            mxg.SetAtten(10);
            Assert.Equal(0x7D, mxg.LatchRead("RF: ATTEN"));
            mxg.AttenBypassState = true;
            Assert.Equal("1", mxg.QueryDevice("POW:ATT:BYP?"));
            Assert.True(mxg.AttenBypassState);
            // Setting an attenuator level clears the bypass set just above, so the bypass later
            // reads false and the level reads 15.
            mxg.AttenLevel_dB = 15;
            // AlcSpeedUpState drives two ALC latches: turning it on gives 1 and 65, and turning it
            // off sets the bandwidth control latch back to 0.
            mxg.AlcSpeedUpState = true;
            mxg.FMCoupling("FM1", "Ext1", "DC");
            mxg.PMCoupling("PM1", "Ext2", "AC");
            // AppsRt with Edge is expected to preset the EDGE personality and switch it on.
            mxg.DMSetModeStandard("AppsRt", "Edge");

            Assert.True(mxg.ChannelCorrState);
            Assert.Equal("EXT", mxg.CorrOpt);
            Assert.False(mxg.AttenBypassState);
            Assert.Equal(15, mxg.AttenLevel_dB);
            Assert.False(mxg.IsMicrowaveDut);
            Assert.True(mxg.Armada);
            Assert.Equal(1, mxg.LatchRead("RF: ALC_INT_BW_CTL"));
            Assert.Equal(65, mxg.LatchRead("RF: ALC_MOD_DRV_CTL"));
            mxg.AlcSpeedUpState = false;
            Assert.Equal(0, mxg.LatchRead("RF: ALC_INT_BW_CTL"));
            Assert.Equal("DC", mxg.QueryDevice("FM:EXT:COUP?"));
            Assert.Equal("AC", mxg.QueryDevice("PM:EXT2:COUP?"));
            Assert.Equal("EDGE", mxg.QueryDevice(":RAD:EDGE:PRES:DEF?"));
            Assert.Equal("1", mxg.QueryDevice(":RAD:EDGE:STAT?"));
        }

        /// <summary>
        /// ESG personality handling: WCDMA setup through ApplyDutState after selecting the ARB
        /// standard, then GSM on the real-time path.
        /// </summary>
        [Fact]
        public void Job17_EsgPersonalities()
        {
            SimulatedSignalGenerator simulator;
            EsgDutDriver esg = (EsgDutDriver)Driver("E4438C", out simulator);

            esg.FrequencyInternalReferenceState = false;
            esg.DMSetModeStandard("AppsArb", "Wcdma");
            // Path2100kHz reads back as 2100000 on :DM:BBF?, and InternalRefState On undoes the
            // earlier FrequencyInternalReferenceState of false.
            esg.ApplyDutState(new Dictionary<string, string> { { "ChannelSetup", "DPCH3" }, { "DmChannelOpt", "ACP" },
                { "BasebandFilterMode", "Path2100kHz" }, { "SynthesisMode", "Synthesis2" }, { "InternalRefState", "On" } });
            esg.DMSetModeState("AppsArb", true);
            // With true, this call is expected to turn on bursting and a PN23 slot 0 payload along
            // with the GSM state.
            esg.DMSetModeStandard("AppsRt", "Gsm", true);

            Assert.Equal("DPCH3", esg.QueryDevice(":RAD:WCDMA:TGPP:ARB:LINK:DOWN:SETUP?"));
            Assert.Equal("1", esg.QueryDevice(":RAD:WCDMA:TGPP:ARB:STAT?"));
            Assert.Equal("ACP", esg.QueryDevice(":RAD:WCDM:TGPP:ARB:FILT:CHAN?"));
            Assert.Equal("2100000", esg.QueryDevice(":DM:BBF?"));
            Assert.Equal("2", esg.QueryDevice(":FREQ:SYNT?"));
            Assert.True(esg.FrequencyInternalReferenceState);
            Assert.Equal("1", esg.QueryDevice(":RAD:GSM:BURS?"));
            Assert.Equal("PN23", esg.QueryDevice(":RAD:GSM:SLOT0:NORM:ENCR?"));
            Assert.Equal("1", esg.QueryDevice(":RAD:GSM:STAT?"));
        }

        /// <summary>
        /// T-Bird cal array search and frequency planning, all read from arrays already present in
        /// the simulator.
        /// </summary>
        [Fact]
        public void Job18_TBirdCalArraysAndFrequencyPlan()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            // Writing 13000 into the trip array makes AttenTripPoint_dBm report 8, so that
            // property is taken from this array.
            tbird.CalArrayWrite("MID: ATTEN_TRIP", new List<double> { 13000 });
            Assert.Equal(new List<double> { 13000 }, tbird.CalArrayRead("MID: ATTEN_TRIP"));
            Assert.Equal(8, tbird.AttenTripPoint_dBm);

            List<string> modeArrays;
            // Names are matched by substring and returned in the order shown.
            tbird.GetCalArrayNamesMatchingExpression("HW_MODE", out modeArrays);
            Assert.Equal(new List<string> { "MID: FREQ_BAND_TO_HW_MODE_0", "MID: FREQ_BAND_TO_HW_MODE_5" }, modeArrays);
            Dictionary<string, List<double>> stepArrays;
            tbird.GetCalArraysMatchingExpression("FREQ_STEP", out stepArrays);
            Assert.Equal(new List<double> { 1e9, 2e9, 4e9 }, stepArrays["MID: OUTPUT_ATTEN_FREQ_STEP"]);
            Assert.Equal("MID: ELEC_ATTEN_LOOKUP", tbird.GetSingleArrayNameMatchingExpression("ELEC_ATTEN_LOOKUP"));

            Dictionary<int, List<int>> modesByHwc, bandsByHwc, hwcByAttenBand;
            Dictionary<int, Dictionary<int, int>> hwcByModeAndBand;
            Dictionary<int, List<double>> calFreqs, resultFreqs, attenCalFreqs, attenResultFreqs;
            int totalFreqs, totalAttenFreqs;
            // The outputs are keyed by hardware configuration number: modes and bands per
            // configuration, the configuration for each mode and band, and cal and result
            // frequencies, with a total of 17 over all configurations.
            tbird.GetCalFrequenciesByHwc(out modesByHwc, out bandsByHwc, out hwcByModeAndBand, out calFreqs, out resultFreqs, out totalFreqs);
            Assert.Equal(new List<int> { 0, 5 }, modesByHwc[1]);
            Assert.Equal(3, hwcByModeAndBand[0][3]);
            Assert.Equal(new List<double> { 12e9, 16e9, 20e9, 24e9 }, resultFreqs[3]);
            Assert.Equal(new List<double> { 1e7, 1e9, 2e9, 2e9 }, calFreqs[0]);
            Assert.Equal(17, totalFreqs);
            // This takes the bands per configuration from the previous call as input, so the two
            // calls must run in this order.
            tbird.GetCalFrequenciesByOutputAttenuatorBand(bandsByHwc, out hwcByAttenBand, out attenCalFreqs, out attenResultFreqs, out totalAttenFreqs);
            Assert.Equal(new List<int> { 1, 2 }, hwcByAttenBand[1]);
            Assert.Equal(new List<double> { 2e9, 4e9, 6e9, 8e9, 10e9, 12e9, 14e9 }, attenResultFreqs[1]);
            Assert.Equal(15, totalAttenFreqs);

            Dictionary<int, List<double>> amplitude, phase;
            // Amplitude and phase come back as keyed lists, and the test checks entry 0 for
            // arguments (1, 1) and entry 2 for (0, 2).
            tbird.GetOutputAttenCorrection(1, 1, out amplitude, out phase);
            Assert.Equal(new List<double> { 150, 165, 180, 195 }, amplitude[0]);
            Assert.Equal(new List<double> { 3, 3, 5, 5 }, phase[0]);
            tbird.GetOutputAttenCorrection(0, 2, out amplitude, out phase);
            Assert.Equal(new List<double> { 410, 420, 430, 440 }, amplitude[2]);

            // The nominal scale is the dB-to-amplitude ratio 10^(-8/20), about 0.398, for
            // configuration 3.
            Assert.Equal(Math.Pow(10, -8.0 / 20), tbird.ModScaleNominal(3));
            // Changing the configuration also moves the current attenuator band: configuration 2
            // gives band 1, and configuration 0 gives band 0.
            tbird.HardWareConfigSet(2);
            Assert.Equal(2, tbird.HwConfigNumber);
            Assert.Equal(1, tbird.CurrentAttenBand);
            tbird.HardWareConfigSet(0);
            Assert.Equal(0, tbird.HwConfigNumber);
            Assert.Equal(0, tbird.CurrentAttenBand);
        }

        /// <summary>
        /// T-Bird hardware state setters, each checked through a raw query or a latch.
        /// </summary>
        [Fact]
        public void Job19_TBirdHardwareState()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            // Holding all attenuators is expected to put the amplitude at the Mid vernier level
            // with the attenuator at 0 dB.
            tbird.AttenHoldModeSet("AttenHoldAll");
            Assert.Equal(tbird.Vernier_dBm("Mid"), tbird.Amplitude_dBm);
            Assert.Equal(0, tbird.AttenLevel_dB);
            tbird.InstrumentModeSet("LIST");
            tbird.FreqBandSet(3);
            // A High band hold reads back as BPH, and after FixedLpf2 the frequency mode reads 5.
            tbird.FrequencyBandHoldTypeSet("High");
            tbird.FreqModeSet("FixedLpf2");
            tbird.AttenHoldModeSet("AttenHoldMechanical");
            tbird.MechanicalAttenValueSet(20);
            tbird.ElectronicAttenValueSet(5);
            tbird.PathAttenValueSet(3);
            tbird.AttenBypassStateSet(true);
            // After these setters, the dither scale latch holds 2 and the interface config latch
            // holds 5.
            tbird.DitherModeSet("2");
            tbird.TemperatureCompStateSet("false");
            tbird.AlcStateSet("false");
            tbird.ReferenceModeSet("MAX");

            Assert.Equal("LIST", tbird.QueryDevice(":INST?"));
            Assert.Equal("BPH", tbird.QueryDevice(":DIAG:PROD:HWC:FBAM?"));
            Assert.Equal(1, tbird.LatchRead("DAC: V604_FW_TRIGGER"));
            Assert.Equal(5, tbird.FreqModeGet());
            Assert.Equal(3, tbird.FreqBandGet());
            Assert.Equal("MECH", tbird.QueryDevice(":POW:ATT:HOLD:MODE?"));
            Assert.Equal("20", tbird.QueryDevice(":DIAG:POW:ATT:OVER? MECH"));
            Assert.Equal("5", tbird.QueryDevice(":DIAG:POW:ATT:OVER? ELEC"));
            Assert.Equal("3", tbird.QueryDevice(":DIAG:POW:ATT:OVER? PATH"));
            Assert.Equal("1", tbird.QueryDevice(":POW:ATT:ELEC:BYP?"));
            Assert.Equal(5, tbird.LatchRead("DAC2:GRIFFIN_INTCFG"));
            Assert.Equal(2, tbird.LatchRead("DAC2:GRIFFIN_DTHRSCL"));
            Assert.Equal("0", tbird.QueryDevice(":POW:TEMP:COMP?"));
            Assert.False(tbird.AlcState);
            Assert.Equal("MAX", tbird.QueryDevice("ROSC:BAND:EXT?"));
            // CheckInstErrors returns false when the queue is empty, as the +0,No error from
            // GetInstError confirms.
            Assert.False(tbird.CheckInstErrors());
            Assert.Equal("+0,No error", tbird.GetInstError());
            // The MID module in the simulator is expected to be at or after hardware 1, revision
            // b.
            Assert.True(tbird.ModuleRevIsGreaterThanOrEqual("MID", 1, 'b'));
            // The conversion is checked at a single point: 0.01 at 1 GHz gives -120.
            Assert.Equal(-120, tbird.ConvertMidDetAbusValueToPower(0.01, 1e9));
        }

        /// <summary>
        /// Programmable part uploads, block data and the firmware trigger on the T-Bird driver.
        /// </summary>
        [Fact]
        public void Job20_TBirdFpgaProgrammingAndFirmwareTrigger()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);
            byte[] image = { 0x3B, 0x0A, 0x22, 0x27, 0x3B, 0x2C, 0x20 };
            byte[] configuration = { 0x01, 0x02, 0x0A };

            // The simulator files each part under its board and part names, with the underscore
            // shown as a space, and the byte checks below require each image to arrive unchanged.
            tbird.UploadProgrammablePart(TBirdBoardPrefix.MID, TBirdMidProg.K7_FPGA, image);
            tbird.ConfigureProgrammablePart(TBirdBoardPrefix.DAC, TBirdDacProg.S6_FPGA, configuration);
            tbird.WriteBlockData("MEM:DATA 'NVWFM:BLOCK',", image);
            // With true and TRIG1, this call is expected to turn auto off and route the trigger to
            // external input TRIG1 with a positive slope; OpenFirmwareTrigger later turns auto
            // back on.
            tbird.ExternalFirmwareTrigger(true, "TRIG1");

            Assert.Equal(image, simulator.Files["MID:K7 FPGA"]);
            Assert.Equal(configuration, simulator.Files["DAC:S6 FPGA"]);
            Assert.Equal(image, simulator.Files["NVWFM:BLOCK"]);
            // Both production power-up commands are expected in the log after programming.
            Assert.True(Received(simulator, "SERV:PRODUCTION:HPUP"));
            Assert.True(Received(simulator, "SERV:PRODUCTION:PUP"));
            // firmwareTrigHeader is the driver's own SCPI prefix, reused here so that these
            // queries track it.
            Assert.Equal("0", tbird.QueryDevice(tbird.firmwareTrigHeader + "AUTO?"));
            Assert.Equal("EXT", tbird.QueryDevice(tbird.firmwareTrigHeader + "SOUR?"));
            Assert.Equal("TRIG1", tbird.QueryDevice(tbird.firmwareTrigHeader + "EXT:SOUR?"));
            Assert.Equal("POS", tbird.QueryDevice(tbird.firmwareTrigHeader + "SLOP?"));
            tbird.OpenFirmwareTrigger();
            Assert.Equal("1", tbird.QueryDevice(tbird.firmwareTrigHeader + "AUTO?"));
        }

        /// <summary>
        /// TBirdUtilities attenuator, synthesizer and lock-status helpers, each checked through a
        /// latch, a query or a return value.
        /// </summary>
        [Fact]
        public void Job21_TBirdUtilitiesAttenuatorSynthesizerAndStatus()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            Assert.True(TBirdUtilities.attenControl(tbird, 10));
            Assert.Equal(125, tbird.LatchRead(TBirdUtilities.AttenLatch));
            // An attenuator index of -1 is expected to put 254 in the same latch, and it selects
            // the BYPASS array name below.
            Assert.True(TBirdUtilities.rfAttenControl(tbird, -1));
            Assert.Equal(254, tbird.LatchRead(TBirdUtilities.AttenLatch));
            Assert.True(TBirdUtilities.mwAttenControl(tbird, 40));
            Assert.Equal(16, tbird.LatchRead(TBirdUtilities.MWAttenLatch));
            TBirdUtilities.SetAttenHold(tbird, 20);
            Assert.Equal(20, tbird.AttenLevel_dB);
            Assert.True(tbird.AttenHoldState);
            // SetTCDac(1, 10) is expected to leave 110 in the TC DAC latch.
            TBirdUtilities.SetTCDac(tbird, 1, 10);
            Assert.Equal(110, tbird.LatchRead(TBirdUtilities.DacTC));

            Assert.Equal("RF: ATTEN 10DB", TBirdUtilities.getAttenArrayName(tbird, 2));
            Assert.Equal("RF: ATTEN BYPASS", TBirdUtilities.getAttenArrayName(tbird, -1));
            // Both overloads must agree: 15 dB given directly and index 3 through the driver give
            // the same array name.
            Assert.Equal("RF: OPAMP ATTEN 15DB", TBirdUtilities.getOpAmpAttenArrayName(15));
            Assert.Equal("RF: OPAMP ATTEN 15DB", TBirdUtilities.getOpAmpAttenArrayName(tbird, 3));
            Assert.Equal("RF: ATTEN 0DB ANALOG TC", TBirdUtilities.getTCAttenArrayName(0));
            Assert.Equal("RF: ATTEN BYPASS TC", TBirdUtilities.getTCAttenArrayName(-1));
            Assert.True(TBirdUtilities.isRf(tbird));
            Assert.False(TBirdUtilities.isMw(tbird));
            Assert.Equal(1, TBirdUtilities.getHwId(tbird, "MID"));
            Assert.Equal("MY55100123", TBirdUtilities.getBoardSerialNumber(tbird, "MID"));
            Assert.Equal(2e10, TBirdUtilities.getMaxFreq(tbird));
            // The synthesizer frequency reads back at twice the 1e9 requested.
            Assert.True(TBirdUtilities.setSynthFreq(tbird, 1e9, true));
            Assert.Equal("2000000000", tbird.QueryDevice("DIAG:SYNT:FREQ?"));

            // This slews the latch from 0 to 10 in steps of 4. The log must hold the value 8 along
            // the way, and the last value written is the target 10 even though it is not a whole
            // step.
            TBirdUtilities.SlewLatch(tbird, TBirdUtilities.DacAlcLevel, 0, 10, 4, 0);
            Assert.Equal(10, tbird.LatchRead(TBirdUtilities.DacAlcLevel));
            Assert.True(Received(simulator, ":diag:latch:val 8"));
            TBirdUtilities.ReportSynthLockState(tbird);
            // The indicator values come from the simulator's lock state, and IndicatorToString
            // maps 3 to L.
            Assert.Equal(3, TBirdUtilities.GetSumIndicatorValue(tbird));
            Assert.Equal(3, TBirdUtilities.GetOffsetIndicatorValue(tbird));
            Assert.Equal(1, TBirdUtilities.GetFracnIndicatorValue(tbird));
            Assert.Equal("L", TBirdUtilities.IndicatorToString(3));
            Assert.False(TBirdUtilities.checkInstErrors(tbird));
            Assert.Equal(TBirdUtilities.BBGenOptionEnum.BBGEN_NONE, TBirdUtilities.getBBGenOption(tbird));
        }

        [Fact]
        public void Job22_TBirdUtilitiesIqAdjustmentMeasurements()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);
            Readings readings = new Readings(tbird);

            // Setup with true and 80 is expected to enable DM, disable the external IQ input and
            // turn on the ALC search bias. The cleanup below reverses the first and last of these
            // and disables ARB modulation.
            TBirdUtilities.iqDcBiasSetup(tbird, true, 80);
            Assert.Equal("1", tbird.QueryDevice("DM:STAT?"));
            Assert.Equal(1, tbird.LatchRead("BB: IQ_EXT_IN_MOD_DISABLE"));
            Assert.Equal("1", tbird.QueryDevice("DIAG:POW:ALC:SEAR:BIAS?"));

            // Each expected value of 65536 minus n is the 16-bit two's-complement form of -n.
            TBirdUtilities.IqCirclePoint(tbird, 3, 0, 0.5);
            Assert.Equal(65536 - 11585, tbird.LatchRead("BB: ARB_I_DATA"));
            Assert.Equal(11585, tbird.LatchRead("BB: ARB_Q_DATA"));
            // each reading is the I data latch: +I is 32767, -I is 65536 - 32767, the 45 degree points have no -I or +I
            Assert.Equal(0 + 0 - (32767 + 32769), TBirdUtilities.IqGainImbDeltaMeas(tbird, readings, -1e6, 1e6, 1.0));
            Assert.Equal(23170 + 42366 - (42366 + 23170), TBirdUtilities.IqQuadImbDeltaMeas(tbird, readings, -1e6, 1e6, 1.0));
            Assert.Equal(32767 - 32769, TBirdUtilities.iqIOffsetDeltaMeas(tbird, readings, -1e6, 1e6, 1.0, false));
            Assert.Equal(0 + 0, TBirdUtilities.iqQOffsetDeltaMeas(tbird, readings, -1e6, 1e6, 1.0, true));
            // After the Q offset measurement with true, the Q data latch is left at -32767 in
            // 16-bit form and the ALC gate hold latch at 1.
            Assert.Equal(65536 - 32767, tbird.LatchRead("BB: ARB_Q_DATA"));
            Assert.Equal(1, tbird.LatchRead("RF: ALC_INT_GATE_HOLD_L"));

            DacSetting setting = new DacSetting { Value = 10 };
            // SettingDeltaMeas steps the setting by 2 and returns the measured change;
            // SettingReading reports three times the setting, so the result is 3 × 2 = 6. It must
            // also put Value back at 10 afterwards.
            Assert.Equal(6, TBirdUtilities.SettingDeltaMeas(new SettingReading(setting), setting, 2));
            Assert.Equal(10, setting.Value);

            TBirdUtilities.iqDcBiasCleanup(tbird, true);
            Assert.Equal("0", tbird.QueryDevice("DM:STAT?"));
            Assert.Equal(1, tbird.LatchRead("BB: IQ_ARB_MOD_DISABLE"));
            Assert.Equal("0", tbird.QueryDevice("DIAG:POW:ALC:SEAR:BIAS?"));
        }

        /// <summary>
        /// Array file, list and limit helpers in TBirdUtilities.
        /// </summary>
        [Fact]
        public void Job23_TBirdUtilitiesArrayFilesAndReports()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);
            string csv = Path.GetTempFileName();
            // Each line holds an index and a value, and only the second column is kept, in order;
            // 3e3 must parse as 3000 even under de-DE.
            File.WriteAllText(csv, "0,1.5\n1,-2.25\n2,3e3\n");
            List<double> values = null;

            InCommaDecimalCulture(() => TBirdUtilities.DownloadDefaultArray(tbird, csv, out values));
            Assert.Equal(new List<double> { 1.5, -2.25, 3000 }, values);
            // Opening the file with no sharing fails if the download still holds a handle on it,
            // so this line checks that the file was released.
            File.Open(csv, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            TBirdUtilities.WriteCalArrayToFile(tbird, csv, values);
            // The values are written one per line, with 3000 rather than 3e3.
            Assert.Equal(new[] { "1.5", "-2.25", "3000" }, File.ReadAllLines(csv));
            File.Delete(csv);

            // These are the overloads for one, two and five arrays, and each must return true.
            Assert.True(TBirdUtilities.writeArrayToFile("MID: ATTEN_TRIP", values));
            Assert.True(TBirdUtilities.writeArrayToFile("A", "B", values, values, true));
            Assert.True(TBirdUtilities.writeArrayToFile("A", "B", "C", "D", "E", values, values, values, values, values, 3, "Title"));
            // initList replaces the list with 4 copies of 7. initArray on a list then appends 2
            // ones, while on an array it fills the first 2 slots and leaves the rest.
            TBirdUtilities.initList(values, 4, 7);
            Assert.Equal(new List<double> { 7, 7, 7, 7 }, values);
            TBirdUtilities.initArray(values, 2, 1);
            Assert.Equal(new List<double> { 7, 7, 7, 7, 1, 1 }, values);
            double[] array = new double[3];
            TBirdUtilities.initArray(array, 2, 5);
            Assert.Equal(new double[] { 5, 5, 0 }, array);
            // Both bounds are inclusive, so 10 passes and 10.5 fails.
            Assert.True(TBirdUtilities.checkLimits(10, 0, 10));
            Assert.False(TBirdUtilities.checkLimits(10.5, 0, 10));
        }

        /// <summary>
        /// A signal generator whose file system backup never completes: *OPC? answers 0 once the backup is sent.
        /// </summary>
        private class BackupNeverCompletes : IDirectIO
        {
            /// <summary>
            /// The simulator that every command and byte goes through, except the intercepted *OPC?
            /// queries.
            /// </summary>
            private readonly SimulatedSignalGenerator mSimulator;
            /// <summary>
            /// Reply bytes for intercepted queries, which are served before anything from the
            /// simulator.
            /// </summary>
            private readonly Queue<byte> mReply = new Queue<byte>();
            /// <summary>
            /// Set once the backup command is seen and never cleared, so every later *OPC? is
            /// intercepted.
            /// </summary>
            private bool mBackingUp;

            public BackupNeverCompletes(SimulatedSignalGenerator simulator)
            {
                mSimulator = simulator;
            }

            public void WriteDevice(string command)
            {
                // After the backup, *OPC? gets 0 and a newline queued and is not forwarded, so the
                // simulator never answers it.
                if (mBackingUp && command == "*OPC?")
                {
                    mReply.Enqueue((byte)'0');
                    mReply.Enqueue((byte)'\n');
                    return;
                }
                // The match on the backup command is exact and case-sensitive, and it is checked
                // before forwarding, so the backup command itself still reaches the simulator.
                mBackingUp |= command == "DIAGnostic:FILEsystem:BACK";
                mSimulator.WriteDevice(command);
            }

            public void WriteBytes(byte[] data, int offset, int count)
            {
                mSimulator.WriteBytes(data, offset, count);
            }

            public byte[] ReadBytes(int count)
            {
                // Hands out one queued byte per call whatever count asks for; DutBase.ReadDevice
                // asks for one byte per call until the newline, so it reads the whole 0 reply.
                return mReply.Count > 0 ? new[] { mReply.Dequeue() } : mSimulator.ReadBytes(count);
            }
        }

        /// <summary>
        /// A measurement that reads the I data latch.
        /// </summary>
        private class Readings : Meas
        {
            private readonly TBirdDutDriver mDut;

            public Readings(TBirdDutDriver dut)
            {
                mDut = dut;
            }

            public override double MakeMeas()
            {
                return mDut.LatchRead("BB: ARB_I_DATA");
            }
        }

        /// <summary>
        /// A setting that only holds its value in a public field, so SettingDeltaMeas can change it
        /// and the test can check that it was put back.
        /// </summary>
        private class DacSetting : Setting
        {
            public double Value;

            public override double ReadSetting()
            {
                return Value;
            }

            public override void ApplySetting(double value)
            {
                Value = value;
            }
        }

        /// <summary>
        /// A measurement three times the setting.
        /// </summary>
        private class SettingReading : Meas
        {
            private readonly DacSetting mSetting;

            public SettingReading(DacSetting setting)
            {
                mSetting = setting;
            }

            public override double MakeMeas()
            {
                // Linear in the setting with slope 3, so a change of d in the setting shows as a
                // change of 3d in the measurement.
                return 3 * mSetting.Value;
            }
        }
    }
}
