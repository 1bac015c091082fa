/*
 * Exercises the signal-generator drivers against simulated instruments: vernier and maximum-power
 * rules, cal-array caching, list-sweep and multitone validation, attenuator and state guards, and
 * error-queue handling. Each test gets its own driver and SimulatedSignalGenerator from Driver
 * with a model number. It then asserts on return values, on query answers from the simulator, or
 * on the commands and files the simulator recorded. Expected values are written as the arithmetic
 * that produces them, so a changed rule fails on a recognisable term.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.Etms.DutDrivers.SS;
using Simulation;
using Xunit;
using static Tests.Instruments;

namespace Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// At 1.5 GHz on the E4438C, Low is 2.5 - 3 = -0.5 and Hi 4.5. A suffix such as Minus10
        /// offsets the named level, so LowMinus10 gives -10.5. Bare numbers, with or without a dB
        /// suffix, pass through. An unrecognised name throws NotImplementedException.
        /// </summary>
        [Fact]
        public void EsgVernierWithUnbAnd506()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase esg = Driver("E4438C", out simulator);
            esg.Frequency_MHz = 1500;

            Assert.Equal(2.5 - 3, esg.Vernier_dBm("Low"));
            Assert.Equal(7.5 - 3, esg.Vernier_dBm("Hi"));
            Assert.Equal(2.5 - 3 - 10, esg.Vernier_dBm("LowMinus10"));
            Assert.Equal(-10, esg.Vernier_dBm("XCalRef"));
            Assert.Equal(-7.25, esg.Vernier_dBm("-7.25"));
            Assert.Equal(-4, esg.Vernier_dBm("-4dB"));
            Assert.Throws<NotImplementedException>(() => esg.Vernier_dBm("Bogus"));
            // AmplitudeMaxSpecPower_dBm takes its frequency as an argument, so these values (12,
            // 14, 10) do not depend on the Frequency_MHz set above.
            Assert.Equal(12, esg.AmplitudeMaxSpecPower_dBm(200));
            Assert.Equal(14, esg.AmplitudeMaxSpecPower_dBm(800));
            Assert.Equal(10, esg.AmplitudeMaxSpecPower_dBm(5000));

            // Assertions before this call cover AM off and those after cover AM on. With AM on,
            // Low falls a further 1 dB to -1.5 and MaxSpec reads 13 - 6 = 7.
            esg.AMState("AM1", true);
            Assert.Equal(2.5 - 3 - 1, esg.Vernier_dBm("Low"));
            Assert.Equal(13 - 6, esg.Vernier_dBm("MaxSpec"));
        }

        [Fact]
        public void PsgVernierByOption()
        {
            SimulatedSignalGenerator simulator;
            PsgDutDriver psg = (PsgDutDriver)Driver("E8267D", out simulator);
            psg.Frequency_MHz = 1500;

            // an E8267D (a "67" model) without options 550/567/570: Low at the trip point, Mid 2.5 dB and Hi 5 dB above it
            Assert.Equal(5, psg.Vernier_dBm("Low"));
            Assert.Equal(10, psg.Vernier_dBm("Hi"));
            // The +3 suffix adds to the base level, so the expected 13 is Low's 5, plus 5, plus
            // the 3 from the suffix.
            Assert.Equal(5 + 5 + 3, psg.Vernier_dBm("DHI+3"));
            Assert.Equal(-15, psg.Vernier_dBm("XCalRef"));
            Assert.Equal(21, psg.Vernier_dBm("MaxSpec"));
            // AlcMin_dBm matches the XCalRef level of -15 for this model, so both are pinned to
            // the same number.
            Assert.Equal(-15, psg.AlcMin_dBm);

            psg.AMState("AM1", true);
            psg.AMDepth("AM1", 90);
            // At depth 90 MaxSpec drops by 20·log10(1.9) ≈ 5.575, from 21 to about 15.425, checked
            // to 9 places. Low stays at 5, so AM moves only the top of the range here.
            Assert.Equal(21 - 20 * Math.Log10(1.9), psg.Vernier_dBm("MaxSpec"), 9);
            Assert.Equal(5, psg.Vernier_dBm("Low"));
        }

        [Fact]
        public void MxgVernierFromCalArraysAndTripPointWithDmOn()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase mxg = Driver("N5182B", out simulator);
            mxg.Frequency_MHz = 1500;
            mxg.DMState = true;

            // at 1.5 GHz, a quarter of the way from the 1 GHz to the 3 GHz point of each RF cal array
            double digitalDelta = -3.2 - 0.3 / 4;
            // The sum is -5.625 + 3.625 - 3.275 = -5.275. Mid below is 3.625 - 3.275 = 0.35, which
            // sits 5.625 above this trip point. Hi sits another 5.625 above Mid, at 5.975.
            Assert.Equal(-5.5 - 0.5 / 4 + 4 - 1.5 / 4 + digitalDelta, mxg.AttenTripPoint_dBm, 9);
            Assert.Equal(4 - 1.5 / 4 + digitalDelta, mxg.Vernier_dBm("Mid"), 9);
            Assert.Equal(4 - 1.5 / 4 + 5.5 + 0.5 / 4 + digitalDelta, mxg.Vernier_dBm("Hi"), 9);
            // Offset names are relative to the trip point, so LowMinus5 is -5.275 - 5 = -10.275.
            Assert.Equal(mxg.AttenTripPoint_dBm - 5, mxg.Vernier_dBm("LowMinus5"), 9);
            Assert.Equal(30, mxg.Vernier_dBm("Max"));

            mxg.DMState = false;
            mxg.AMState("AM1", true);
            mxg.AMDepth("AM1", 0);
            // With DM off and AM on at depth 0, the -3.275 term is replaced by -1.2 - 0.075 =
            // -1.275, so Mid becomes 3.625 - 1.275 = 2.35.
            Assert.Equal(4 - 1.5 / 4 - 1.2 - 0.3 / 4, mxg.Vernier_dBm("Mid"), 9);
        }

        [Fact]
        public void TBirdVernierFromCalData()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);
            tbird.Frequency_MHz = 1500;

            // band 0, atten band 0: the electronic Vmin/Vmax at 1 and 2 GHz, interpolated to 1.5 GHz
            double low = (4.89 + 4.83) / 2;
            double hi = (13.09 + 13.08) / 2;
            Assert.Equal(low, tbird.Vernier_dBm("Low"), 9);
            Assert.Equal(hi, tbird.Vernier_dBm("Hi"), 9);
            Assert.Equal((low + hi) / 2, tbird.Vernier_dBm("Mid"), 9);
            // Low is 4.86 and Hi 13.085, so Mid is 8.9725. ELow works out to 4.86 + 0.115 - 5 =
            // -0.025, and BLow to 6.9425.
            Assert.Equal(low + 0.115 - 5, tbird.Vernier_dBm("ELow"), 9);
            Assert.Equal((6.945 + 6.94) / 2, tbird.Vernier_dBm("BLow"), 9);
            Assert.Equal(10, tbird.Vernier_dBm("MaxSpec"));

            // band 2 in mode 0 is hardware config 2, atten band 1, where 8 GHz is a result frequency
            Dictionary<string, string> state = new Dictionary<string, string> { { "FreqMode", "Normal" }, { "FreqBand", "2" } };
            // The overload taking a state dictionary and an explicit frequency ignores the
            // driver's own 1.5 GHz. Because 8000 is a result frequency, Low is read directly with
            // no interpolation, and Mid is (4.73 + 13.03) / 2 = 8.88.
            Assert.Equal(4.73, tbird.Vernier_dBm("Low", state, 8000), 9);
            Assert.Equal((4.73 + 13.03) / 2, tbird.Vernier_dBm("Mid", state, 8000), 9);
            state["FreqMode"] = "Unknown";
            // An unrecognised FreqMode throws. xUnit's Assert.Throws demands the exact type, so a
            // derived exception type would fail here and in the other Throws<Exception> checks.
            Assert.Throws<Exception>(() => tbird.Vernier_dBm("Low", state, 8000));
        }

        /// <summary>
        /// E8267D maximum power: 14, 20, 21 and 18 at 5, 300, 3000 and 15000. Turning on the
        /// low-band filter selects a different branch, giving 16 at 1500.
        /// </summary>
        [Fact]
        public void PsgMaxSpecPowerBranches()
        {
            SimulatedSignalGenerator simulator;
            PsgDutDriver psg = (PsgDutDriver)Driver("E8267D", out simulator);

            Assert.Equal(14, psg.AmplitudeMaxSpecPower_dBm(5));
            Assert.Equal(20, psg.AmplitudeMaxSpecPower_dBm(300));
            Assert.Equal(21, psg.AmplitudeMaxSpecPower_dBm(3000));
            Assert.Equal(18, psg.AmplitudeMaxSpecPower_dBm(15000));
            psg.LowbandFilterState = true;
            Assert.Equal(16, psg.AmplitudeMaxSpecPower_dBm(1500));
        }

        /// <summary>
        /// N5182B maximum power: 17 at 5, 19 at 4000 and 18 at 5500.
        /// </summary>
        [Fact]
        public void MxgMaxSpecPowerBranches()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase mxg = Driver("N5182B", out simulator);

            Assert.Equal(17, mxg.AmplitudeMaxSpecPower_dBm(5));
            Assert.Equal(19, mxg.AmplitudeMaxSpecPower_dBm(4000));
            Assert.Equal(18, mxg.AmplitudeMaxSpecPower_dBm(5500));
        }

        [Fact]
        public void UnequalListsThrow()
        {
            SimulatedSignalGenerator esgSimulator, tbirdSimulator;
            EsgCompatibleDutBase esg = Driver("E4438C", out esgSimulator);
            EsgCompatibleDutBase tbird = Driver("N5193A", out tbirdSimulator);
            List<double> two = new List<double> { 1, 2 };
            List<double> three = new List<double> { 1, 2, 3 };

            // Two frequencies against three powers must throw on both ESG and TBird drivers. A
            // multitone table whose lists differ in length throws as well.
            Assert.Throws<Exception>(() => esg.ListSweepConfigure(two, three, null, false));
            Assert.Throws<Exception>(() => tbird.ListSweepConfigure(two, three, null, false));
            Assert.Throws<Exception>(() => esg.MultitoneCreateTable(1, two, three, new List<bool> { true, true }));
            // The failed calls change nothing: the list frequency query still reads "0" and no
            // RAD:MTON command was recorded, so the length check runs before those commands go
            // out.
            Assert.Equal("0", esg.QueryDevice("LIST:FREQ?"));
            Assert.False(esgSimulator.Commands.Exists(command => command.StartsWith("RAD:MTON")));
        }

        [Fact]
        public void TBirdListSweepOverrides()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase tbird = Driver("N5193A", out simulator);

            // Configuration runs inside InCommaDecimalCulture, yet the "-5.5" expected below has a
            // period. Values must therefore be formatted independently of that wrapper.
            InCommaDecimalCulture(() => tbird.ListSweepConfigure(new List<double> { 1e9, 2e9 }, new List<double> { -10, -5.5 }, null, false));
            tbird.ListSweepState(true);
            tbird.ListConfigureTriggerIn(false, "POIN", "LIST1");
            tbird.ListConfigureTriggerOut("END_SWE", null);

            // 1e9 and 2e9 come back as plain integers, with no exponent or decimal part.
            Assert.Equal("1000000000,2000000000", tbird.QueryDevice("LIST:FREQ?"));
            Assert.Equal("-10,-5.5", tbird.QueryDevice("LIST:POW?"));
            Assert.Equal("1", tbird.QueryDevice(":LIST:STAT?"));
            // The TBird forms are read back from these calls: "POIN" with "LIST1" becomes source
            // TRIGger1, false becomes slope NEGative, and "END_SWE" lands on route TRIG2.
            Assert.Equal("TRIGger1", tbird.QueryDevice(":LIST:LIST:TRIG:ADV:POIN:SOUR?"));
            Assert.Equal("NEGative", tbird.QueryDevice(":ROUT:TRIG:INP:SLOP?"));
            Assert.Equal("END_SWE", tbird.QueryDevice(":ROUT:TRIG2:OUTP?"));

            // A single frequency with null powers replaces the earlier list and leaves power mode
            // at CW.
            tbird.ListSweepConfigure(new List<double> { 3e9 }, null, null, false);
            Assert.Equal("3000000000", tbird.QueryDevice("LIST:FREQ?"));
            Assert.Equal("CW", tbird.QueryDevice("POW:MODE?"));
        }

        [Fact]
        public void CalArrayWriteElementRejectsAMissingArrayOrIndex()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase mxg = Driver("N5182B", out simulator);

            // The array holds four values (see the read below), so index 4, index -1 and an
            // unknown name all throw. The array is left unchanged by these calls, so valid indices
            // are 0 to 3.
            Assert.Throws<Exception>(() => mxg.CalArrayWriteElement("RF: NO SUCH ARRAY", 0, 1));
            Assert.Throws<Exception>(() => mxg.CalArrayWriteElement("RF: ALC VMIN", 4, 1));
            Assert.Throws<Exception>(() => mxg.CalArrayWriteElement("RF: ALC VMIN", -1, 1));
            Assert.Equal(new List<double> { -5, -5.5, -6, -6.5 }, mxg.CalArrayRead("RF: ALC VMIN"));
        }

        [Fact]
        public void CalArrayReadIsCachedUntilWrittenOrRestored()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase mxg = Driver("N5182B", out simulator);
            const string gain = "BB: IQ GAIN";

            // A raw SERV:PROD:CAL write sent through WriteDevice does not clear the cache, and the
            // next read returns the very same list object. CalArrayRestore then yields 1.002, not
            // the raw 2 at index 0.
            List<double> first = mxg.CalArrayRead(gain);
            mxg.WriteDevice("SERV:PROD:CAL 'BB: IQ GAIN',0,2");
            Assert.Same(first, mxg.CalArrayRead(gain));
            mxg.CalArrayRestore();
            Assert.Equal(new List<double> { 1.002, 0.998, 1.001 }, mxg.CalArrayRead(gain));

            // Writing all ones and then calling IQCalFactory returns true, and the gain array
            // reads its factory values again.
            mxg.CalArrayWrite(gain, new List<double> { 1, 1, 1 });
            Assert.True(mxg.IQCalFactory());
            Assert.Equal(new List<double> { 1.002, 0.998, 1.001 }, mxg.CalArrayRead(gain));
        }

        [Theory]
        [InlineData("E4438C")]
        [InlineData("E8267D")]
        public void IqCalFactoryKeepsTheIqCalFiles(string model)
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase dut = Driver(model, out simulator);

            Assert.True(dut.IQCalFactory());

            // On both models the file under /vol/flash/cal must equal the one under "iq cal", and
            // a filesystem backup command must have been received.
            Assert.Equal(simulator.Files["/vol/flash/iq cal/IQ_FULL.CAL"], simulator.Files["/vol/flash/cal/IQ_FULL.CAL"]);
            Assert.True(Received(simulator, "DIAGnostic:FILEsystem:BACK"));
            Assert.Equal("MSUS_FALSE", dut.QueryDevice("DIAGnostic:FILEsystem:UNLock?"));
        }

        [Fact]
        public void DualArbFailures()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase esg = Driver("E4438C", out simulator);

            // A missing local file and these sine-wave arguments both return false rather than
            // throwing. No NVWFM:NONE file is created and the error queue stays empty, so the
            // failures surface only as return values.
            Assert.False(esg.DownloadFile(Path.Combine(Path.GetTempPath(), "no such waveform file"), "NVWFM:NONE"));
            Assert.False(esg.DMGenerateDualArbSineWaves("RAMP", "Q", 8, 0.5));
            Assert.False(simulator.Files.ContainsKey("NVWFM:NONE"));
            Assert.Equal("+0,No error", esg.GetError());
        }

        [Fact]
        public void EsgWcdmaRealTimePersonalityIsAccepted()
        {
            SimulatedSignalGenerator simulator;
            EsgCompatibleDutBase esg = Driver("E4438C", out simulator);

            // After selecting the real-time WCDMA personality, no errors are counted, PCCP is off,
            // and DPCH and the TGPP state are on.
            esg.DMSetModeStandard("AppsRt", "Wcdma", false);

            Assert.Equal("0", esg.QueryDevice("SYST:ERR:COUN?"));
            Assert.Equal("0", esg.QueryDevice(":RAD:WCDM:TGPP:DLIN:PCCP:STAT?"));
            Assert.Equal("1", esg.QueryDevice(":RAD:WCDM:TGPP:DLIN:DPCH:STAT?"));
            Assert.Equal("1", esg.QueryDevice(":RAD:WCDM:TGPP:STAT?"));
        }

        [Fact]
        public void AttenuatorControlRejectsAnInvalidStep()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            // Steps 7 and 120 and the value -5 are rejected with false, and both latches stay 0.
            // The rejection therefore happens before any latch write. A 25e9 synth frequency is
            // refused the same way.
            Assert.False(TBirdUtilities.rfAttenControl(tbird, 7));
            Assert.False(TBirdUtilities.mwAttenControl(tbird, 120));
            Assert.False(TBirdUtilities.attenControl(tbird, -5));
            Assert.Equal(0, tbird.LatchRead(TBirdUtilities.AttenLatch));
            Assert.Equal(0, tbird.LatchRead(TBirdUtilities.MWAttenLatch));
            Assert.False(TBirdUtilities.setSynthFreq(tbird, 25e9, false));
        }

        [Fact]
        public void SingleArrayNameNeedsExactlyOneMatch()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            // Both expressions throw, including FREQ_BAND_TO_HW_MODE, so a caller must pass an
            // expression that resolves to a single array name.
            Assert.Throws<Exception>(() => tbird.GetSingleArrayNameMatchingExpression("NO_SUCH_ARRAY"));
            Assert.Throws<Exception>(() => tbird.GetSingleArrayNameMatchingExpression("FREQ_BAND_TO_HW_MODE"));
        }

        [Fact]
        public void MxgRejectsBadCorrectionAndAttenuatorValues()
        {
            SimulatedSignalGenerator simulator;
            MxgDutDriver mxg = (MxgDutDriver)Driver("N5182B", out simulator);

            // "BAD" is refused through the setter and through ApplyDutState, and CorrOpt stays
            // "RFO". SetAtten refuses 7 but accepts -10, which leaves 0xFE in the latch.
            Assert.Throws<Exception>(() => mxg.CorrOpt = "BAD");
            Assert.Throws<Exception>(() => mxg.SetAtten(7));
            Assert.Throws<Exception>(() => mxg.ApplyDutState(new Dictionary<string, string> { { "CorrOpt", "BAD" } }));
            Assert.Equal("RFO", mxg.CorrOpt);
            mxg.SetAtten(-10);
            Assert.Equal(0xFE, mxg.LatchRead("RF: ATTEN"));
        }

        [Fact]
        public void TBirdApplyDutStateRejectsAnUnknownKey()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);
            Dictionary<string, string> state = new Dictionary<string, string> { { "FreqBand", "1" }, { "Unknown", "1" } };

            // The unknown key throws, yet the band reads 1 afterwards, so the failure does not
            // roll back the FreqBand entry. Unknown names for instrument mode and attenuator hold
            // also throw.
            Assert.Throws<Exception>(() => tbird.ApplyDutState(state));
            Assert.Equal(1, tbird.FreqBandGet());
            Assert.Throws<Exception>(() => tbird.InstrumentModeSet("UNKNOWN"));
            Assert.Throws<Exception>(() => tbird.AttenHoldModeSet("UNKNOWN"));
        }

        [Fact]
        public void IndicatorToString()
        {
            // Codes 0 and 2 both map to "O", 1 maps to "U" and 3 maps to "L".
            Assert.Equal("O", TBirdUtilities.IndicatorToString(0));
            Assert.Equal("O", TBirdUtilities.IndicatorToString(2));
            Assert.Equal("U", TBirdUtilities.IndicatorToString(1));
            Assert.Equal("L", TBirdUtilities.IndicatorToString(3));
        }

        [Fact]
        public void ConvertMidDetAbusValueToPowerBranches()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);
            // the detector polynomials evaluated at 1 GHz
            double first = -6.6351973E-2 - 6.0725E-14 * 1e9 - 1.23195E-22 * 1e18;
            double third = -0.122403935 + 1.60774E-13 * 1e9 - 2.20323E-22 * 1e18;
            double last = -0.545566571 - 1.41403E-13 * 1e9 - 8.59668E-22 * 1e18;

            // A zero reading returns the -120 floor. The other readings pick different polynomials
            // and formulas: -0.05 uses the first with 7 + 10·log10, giving about 5.76; -0.11 uses
            // the third with 20·log10; -1 uses the last.
            Assert.Equal(-120, tbird.ConvertMidDetAbusValueToPower(0, 1e9));
            Assert.Equal(7 + 10 * Math.Log10(0.05 / -first), tbird.ConvertMidDetAbusValueToPower(-0.05, 1e9), 9);
            Assert.Equal(11 + 20 * Math.Log10(0.11 / -third), tbird.ConvertMidDetAbusValueToPower(-0.11, 1e9), 9);
            Assert.Equal(23 + 20 * Math.Log10(1 / -last), tbird.ConvertMidDetAbusValueToPower(-1, 1e9), 9);
        }

        [Fact]
        public void ModuleRevIsGreaterThanOrEqual()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            // 1a passes but 1c fails, so the simulated MID revision is 1a or 1b. 0z passing and 2a
            // failing show that the number is compared before the letter.
            Assert.True(tbird.ModuleRevIsGreaterThanOrEqual("MID", 1, 'a'));
            Assert.False(tbird.ModuleRevIsGreaterThanOrEqual("MID", 1, 'c'));
            Assert.True(tbird.ModuleRevIsGreaterThanOrEqual("MID", 0, 'z'));
            Assert.False(tbird.ModuleRevIsGreaterThanOrEqual("MID", 2, 'a'));
        }

        [Fact]
        public void CheckInstErrorsWithAnErrorQueued()
        {
            SimulatedSignalGenerator simulator;
            TBirdDutDriver tbird = (TBirdDutDriver)Driver("N5193A", out simulator);

            // An invalid header and a copy from a missing file each queue an error.
            tbird.WriteDevice("12:NOT:A:HEADER");
            tbird.WriteDevice("MMEM:COPY 'NO:FILE','NVWFM:COPY'");

            // CheckInstErrors returns true here and leaves the count at 0.
            // TBirdUtilities.checkInstErrors behaves the same way, since GetInstError then finds
            // no error.
            Assert.True(tbird.CheckInstErrors());
            Assert.Equal("0", tbird.QueryDevice("SYST:ERR:COUN?"));
            tbird.WriteDevice("12:NOT:A:HEADER");
            Assert.True(TBirdUtilities.checkInstErrors(tbird));
            Assert.Equal("+0,No error", tbird.GetInstError());
        }
    }
}
