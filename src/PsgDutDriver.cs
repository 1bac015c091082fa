/*
 * Extends EsgCompatibleDutBase to control an instrument through text commands and IQM latch
 * writes. It adds option-dependent power limits, vernier-level lookup, IQ and WBIQ calibration
 * sequences and a set of cached hardware switch states. Many results depend on OptionPresent and
 * ModelNumber checks, and several getters query the instrument on every read, so spec-power and
 * named-vernier lookups cause instrument traffic. Private string fields hold the last value
 * written for each switch. ApplyDutState compares incoming values against them to skip repeated
 * writes, the matching setters refresh them, and Preset and PowerOnPreset blank most of them so
 * the next ApplyDutState sends everything again. The calibration routines block for many minutes
 * in fixed sleep loops, then poll OperationComplete and read the error queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using System.Globalization;
using Agilent.Etms.Drivers;

namespace Agilent.Etms.DutDrivers.SS
{
    /// <summary>
    /// Overrides the parts of the shared DUT behaviour that differ here: reference bandwidth,
    /// vernier levels, spec and settable power limits, calibration, DM source routing, ABUS reads
    /// and presets. Overrides that call base first (AMState, Preset, PowerOnPreset, AlcState,
    /// AlcOpenState) keep the base action and add their own steps after it.
    /// </summary>
    public class PsgDutDriver : EsgCompatibleDutBase
    {
        public PsgDutDriver(IDirectIO directIO)
            : base(directIO) { }

        #region DUT class enum type define, used for hiding methods in DUT2 classes in GUI 
        /// <summary>
        /// Derives from the base type of the same name, so constant lookups through this nested
        /// type find the inherited constants plus Meas; DMSource and IQExtInputRms write the same
        /// text "Meas" literally through IQAutoAttenConfiguration.
        /// </summary>
        public abstract class IQAutoAttenConfigType : EsgCompatibleDutBase.IQAutoAttenConfigType
        {
            public const string Meas = "Meas";
        }

        /// <summary>
        /// The DMSource setter accepts Bbg1, Ext600, Off, Cal, Cal_Ext and Ext_WB from this list,
        /// plus Ext and Int; any other text, including Bbg2, Bbg3 and Cal_Clean, reaches its
        /// default case and throws.
        /// </summary>
        public abstract class DMSourceType : EsgCompatibleDutBase.DMSourceType
        {
            public const string Bbg1 = "Bbg1";
            public const string Bbg2 = "Bbg2";
            public const string Bbg3 = "Bbg3";
            public const string Ext600 = "Ext600";
            public const string ExtWB = "Ext_WB";
            public const string Off = "Off";
            public const string Cal = "Cal";
            public const string CalExt = "Cal_Ext";
            public const string CalCleanup = "Cal_Clean";
        }

        // Modules supported in this base class.  
        // Drilling names should be entered in the child class using these names.
        public abstract class ModuleName
        {
            /// <summary>
            /// Values are the module labels used inside diagnostic command strings; AbusZeroNode
            /// joins Cpu with ACOM_ABUS to name a node.
            /// </summary>
            public const string Motherboard = "MOTHERBOARD";
            public const string Cpu = "CPU";
            public const string Sampler = "SER SLOT 0";
            public const string Fracn = "SER SLOT 1";
            public const string Reference = "SER SLOT 2";
            public const string LBOutput = "SER SLOT 3";
            public const string Mid = "PAR SLOT 9";
            public const string YidDriver = "PAR SLOT 0";
            public const string Alc = "PAR SLOT 1";
            public const string ModGen = "PAR SLOT 2";
            public const string IQMux = "PAR SLOT 4";
            public const string BBGen = "PAR SLOT 5";
            /// <summary>
            /// AmplitudeMaxSpecPower_dBm reads the VUF of "PAR SLOT 3" through a literal string, so
            /// changing this constant does not change that lookup.
            /// </summary>
            public const string AmpFilter = "PAR SLOT 3";
        }
        #endregion

        #region StateVars
        /// <summary>
        /// Last written values kept as text, with "" meaning not yet known. ApplyDutState compares
        /// incoming text against these to decide whether to touch the hardware, so a value here
        /// that no longer matches the instrument makes it skip a write. ClearLocalCachedVariables
        /// resets all of them except mIqAutoAttenConfiguration.
        /// </summary>
        private string mIqAutoAttenConfiguration = "";
        private String mDMSource = "";
        private String mLpfState = "";
        private String mHarState = "";
        private String mWbiqState = "";
        private String mWblbState = "";
        private String mAlcState = "";
        private String mSnrState = "";
        #endregion

        #region StateVarProperties

        /// <summary>
        /// The getter reports the cached text, not the instrument: it is true only when the cache
        /// holds "True" in any letter case. The setter needs option HY2 and otherwise throws before
        /// writing anything.
        /// </summary>
        public Boolean SnrState
        {
            get { return mSnrState.ToUpper() == "TRUE"; }
            set
            {
                if (OptionPresent("HY2"))
                {
                    if (value)
                    {
                        // Noise state, low-frequency divider and lowband filter are switched
                        // together; these writes leave mHarState and mLpfState as they were.
                        WriteDevice(":POW:NOIS:STAT ON");
                        WriteDevice(":SOUR:LFDIVIDER ON");
                        WriteDevice(":SOUR:LBFILTER ON");
                    }
                    else
                    {
                        WriteDevice(":POW:NOIS:STAT OFF");
                        WriteDevice(":SOUR:LFDIVIDER OFF");
                        WriteDevice(":SOUR:LBFILTER OFF");
                    }
                    // Stored only after all three writes have been sent, so if a write throws, the
                    // previous cached state remains.
                    mSnrState = value.ToString();
                }
                else
                {
                    throw new Exception("PsgDutDriver: SnrState is not available on instruemetns without optiong HY2");
                }
            }
        }

        #endregion

        /// <summary>
        /// Matching is case-sensitive. "Min" and "Max" become ROSC:BAND:EXT MIN or MAX, "Def"
        /// becomes ROSC:BAND:DEF, and anything else, including "min", is only logged as an error,
        /// with no write and no exception. Preset and PowerOnPreset call this with "Def".
        /// </summary>
        public override void SetExternalReferenceInputBandwidth(string setting)
        {
            switch (setting)
            {
                case "Min":
                case "Max":
                    WriteDevice("ROSC:BAND:EXT " + setting.ToUpper());
                    break;
                case "Def":
                    WriteDevice("ROSC:BAND:" + setting.ToUpper());
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, string.Format("ExtRefInputBwType: " + setting + " not found." + Environment.NewLine +
                        "In class: {0} method: {1}", GetType().Name, "SetExternalReferenceInputBandwidth"));
                    break;
            }
        }

        /// <summary>
        /// Ignores the instrument state and frequency arguments; the result depends only on the
        /// vernier text and on the live queries made by the one-argument overload.
        /// </summary>
        public override double Vernier_dBm(string vernier, Dictionary<string, string> instrumentState, double frequency)
        {
            return Vernier_dBm(vernier);
        }

        /// <summary>
        /// Converts a vernier name or number to dBm. The checks run in a fixed order: text
        /// containing DB, then text containing DHI, then a plain number (invariant culture,
        /// thousands separators allowed, so "1,000" parses), and only if all three fail, a named
        /// level. Only named levels pass through the AM depth clamp at the end; numeric, dB and DHI
        /// inputs are returned as parsed.
        /// </summary>
        public override double Vernier_dBm(string vernier)
        {
            double vernier_dBm;
            if (vernier.ToUpper().Contains("DB")) //The String should be in the format "100dB"
            {
                string modVernier = vernier.Substring(0, vernier.ToUpper().IndexOf("DB"));
                vernier_dBm = Convert.ToDouble(modVernier, CultureInfo.InvariantCulture);
            }
            else if (vernier.ToUpper().Contains("DHI")) //Use this to adjust levels on a per instrument basis. The pattern should be in the format "DHI+100"
            {
                string modVernier = "";
                if (vernier.ToUpper().Contains("DHI+")) //If this is found in the string, then there is a numeric offset passed in
                {
                    // Takes everything after the first plus sign, so "DHI+3" yields "3" and
                    // "DHI+-2" yields "-2"; "DHI" alone or "DHI-3" goes to the else branch and
                    // adds nothing.
                    modVernier = vernier.Substring(vernier.ToUpper().IndexOf("+") + 1, (vernier.Length - (vernier.ToUpper().IndexOf("+") + 1)));
                }
                else
                {
                    modVernier = "0";
                }
                // Anchored five dB above the trip point read from the instrument: with a trip
                // point of 2 dBm, "DHI+3" gives 2 + 5 + 3 = 10 dBm.
                vernier_dBm = (AttenTripPoint_dBm + 5.0) + Convert.ToDouble(modVernier, CultureInfo.InvariantCulture);
            }
            else if (false == double.TryParse(vernier, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out vernier_dBm))
            {
                // check for option, N671x
                bool is67Option = ModelNumber.Contains("67");
                // is67Option is set whenever ModelNumber contains "67" anywhere. optH1A_H29 groups
                // options 550, 567 and 570, which raise the Mid and Hi levels and lift Low to the
                // trip point.
                bool optH1A_H29 = OptionPresent("550") || OptionPresent("567") || OptionPresent("570");
                // check for option 521 for Hi dBm
                bool optH1S = OptionPresent("521");

                // Level names are case-sensitive, and any other text throws
                // NotImplementedException. With a trip point of 2 dBm and none of the grouped
                // options, Low is -3, Mid 2 and Hi 7. With option 550 they are 2, 7 and 12. On a
                // model containing 67 without those options, Low is 2, Mid 4.5 and Hi 7.
                switch (vernier)
                {
                    case "Low":
                        if (!optH1A_H29)
                        {
                            if (is67Option)
                                vernier_dBm = AttenTripPoint_dBm;
                            else
                                vernier_dBm = AttenTripPoint_dBm - 5.0;
                        }
                        else
                        {
                            vernier_dBm = AttenTripPoint_dBm;
                        }
                        break;
                    case "Mid":
                        if (is67Option)
                            vernier_dBm = AttenTripPoint_dBm + 2.5;
                        else if (optH1A_H29)
                            vernier_dBm = AttenTripPoint_dBm + 5.0;
                        else
                            vernier_dBm = AttenTripPoint_dBm;
                        break;
                    case "Hi":
                        if (!optH1A_H29)
                            vernier_dBm = AttenTripPoint_dBm + 5.0;
                        else
                            vernier_dBm = AttenTripPoint_dBm + 10.0;
                        break;
                    case "XCalRef":
                        vernier_dBm = -15;
                        break;

                    // Recurses for Low, which queries the trip point again and applies the AM
                    // clamp inside that call before 5 or 10 dB is taken off; the clamp below then
                    // runs a second time on the reduced value.
                    case "LowMinus5":
                        vernier_dBm = Vernier_dBm("Low") - 5;
                        break;
                    case "LowMinus10":
                        vernier_dBm = Vernier_dBm("Low") - 10;
                        break;

                    // Uses the forced high-power spec table at the instrument's current
                    // Frequency_MHz, not at any frequency handed to the three-argument overload.
                    case "MaxSpec":
                        vernier_dBm = AmplitudeMaxSpecPower_dBm(Frequency_MHz, true);
                        break;

                    default:
                        throw new NotImplementedException("This vernier level not implimented");
                }
                //AM acount for depth% 
                if (AMStateGet())
                {
                    // Converts AM depth in percent into the dB swing of the envelope. At 30%
                    // depth, depthMin = 20·log10(0.7) ≈ -3.1 dB and depthMax = 20·log10(1.3) ≈ 2.3
                    // dB. At 100% the log of zero is negative infinity, and the Max holds depthMin
                    // at -20 dB.
                    double depthMin = Math.Max(-20.0, 20.0 * Math.Log10(1.0 - (AMDepthGet() / 100.0)));
                    double depthMax = 20.0 * Math.Log10(1.0 + (AMDepthGet() / 100.0));
                    // set maxSpecPower to  Max(optionLimit, 24) if opt521 on, else set to maxSpecPower.
                    double maxSpecPowerTmp;
                    // With option 521 the ceiling is the forced high-power spec capped at 24 dBm;
                    // otherwise it is the spec value itself.
                    if (OptionPresent("521"))
                    {
                        maxSpecPowerTmp = Math.Min(AmplitudeMaxSpecPower_dBm(Frequency_MHz, true), 24);
                    }
                    else
                    {
                        maxSpecPowerTmp = AmplitudeMaxSpecPower_dBm(Frequency_MHz, true);
                    }
                    // if AM depth max exceed maxSpecPower level set vernierset to (maxSpecPower - AMdepth)
                    if (vernier_dBm + depthMax > maxSpecPowerTmp)
                    {
                        // Lowers the level so the AM peaks stay at the ceiling: 20 dBm at 30%
                        // depth against a 21 dBm ceiling gives a peak of 22.3, so the level
                        // becomes 21 − 2.3 ≈ 18.7 dBm. The low-side check runs only when this one
                        // did not trigger.
                        vernier_dBm = (maxSpecPowerTmp - depthMax);
                    }
                    else if (vernier_dBm + depthMin < AlcMin_dBm)
                    {
                        // Raises the level so the AM troughs stay at AlcMin_dBm: at 30% depth with
                        // a -20 dBm minimum, a level of -18 dBm has a trough of -21.1, so it
                        // becomes -20 + 3.1 ≈ -16.9 dBm.
                        vernier_dBm = ((AlcMin_dBm - depthMin));
                    }
                }
            }
            return vernier_dBm;
        }

        /// <summary>
        /// Lower ALC bound used by the AM clamp: -15 dBm with option 521 or on a model IsDigitalDut
        /// accepts, otherwise -20 dBm.
        /// </summary>
        public double AlcMin_dBm
        {
            get
            {
                if (OptionPresent("521") || IsDigitalDut)
                    return -15;
                else
                    return -20;
            }
        }

        /// <summary>
        /// Queries the instrument on every read, so each access costs one round trip. The reply is
        /// parsed with invariant culture, and a non-numeric reply throws.
        /// </summary>
        public override double AttenTripPoint_dBm
        {
            get
            {
                WriteDevice("DIAGnostic:BLOCk:ATTenuation:TRIP?");
                return Convert.ToDouble(ReadDevice(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Ordinary callers get the table without forcing the high-power path; the MaxSpec and AM
        /// paths in Vernier_dBm pass true instead.
        /// </summary>
        public override double AmplitudeMaxSpecPower_dBm(double freq_MHz)
        {
            return AmplitudeMaxSpecPower_dBm(freq_MHz, false);
        }

        /// <summary>
        /// Fixed settable ceiling with no frequency dependence or instrument query: 33 dBm with
        /// option 521, otherwise 25 dBm.
        /// </summary>
        public override double AmplitudeMaxSettablePower_dBm()
        {
            if (OptionPresent("521"))
                return 33.0;
            else
                return 25.0;
        }

        /// <summary>
        /// Outputs max AMPL spec assuming level and may not achieve if hardware settings are not consistent with level.
        /// </summary>
        public double AmplitudeMaxSpecPower_dBm(double freq_MHz, bool forceHighPowerOption)
        {
            // Starts at -999, which is what comes back, less any of the final subtractions, when
            // no rule matches. An example is a high-band frequency with none of the high-power,
            // HiFlat, pulse or 550/567/570 options and the HAR divider off. Every option, model
            // and hardware state below is read once per call, apart from LowbandFilterState, which
            // is read again inside the low-band rules.
            double specPower = -999;
            // isG5UArb is true for one exact model string only; isBarbados mirrors IsDigitalDut,
            // and both count toward isG5U.
            bool isG5UArb = ModelNumber == "E8257N";
            bool isBarbados = IsDigitalDut;
            bool isG5U = OptionPresent("1E1") || isBarbados || isG5UArb;
            // forceHighPowerOption makes the high-power branches apply even without option 1EU;
            // models IsDigitalDut accepts always take those branches.
            bool isH1SorH1E = forceHighPowerOption || OptionPresent("1EU") || isBarbados;   // HiPwr analoge or All hi pwr digital
            bool is1EM = OptionPresent("1EM");

            bool isHighStabOption = OptionPresent("HTS");
            bool isValonHighStab = OptionPresent("H18");
            // Options HTS and H18 both count as high stability. valHighStab below stays true only
            // while the wideband lowband path is not selected.
            bool isFixedValHighStab = isValonHighStab || isHighStabOption;

            bool isWbiq = OptionPresent("H1K");
            bool has3GHzFilter = OptionPresent("509") || OptionPresent("503");
            bool isHiFlat = OptionPresent("520") || has3GHzFilter || OptionPresent("HFA");
            bool isHiPower = OptionPresent("521") || OptionPresent("1EW");
            bool isAnaPulsed = OptionPresent("532") || OptionPresent("H26");
            bool isDigPulsed = OptionPresent("540");
            bool isEssential = OptionPresent("544");
            bool isP05G = OptionPresent("550");
            bool isArb = OptionPresent("567") || OptionPresent("570");

            // The split is at 3200 MHz, and 3200 itself counts as low band. Within each band the
            // blocks run in sequence and each may overwrite specPower, so the last block whose
            // conditions hold sets the value; block order is the priority order.
            bool isHighBand = freq_MHz > 3200.0;
            bool isLowBand = !isHighBand;

            // lpfON and wbOpt are read from the instrument once here, and each is false when its
            // option is absent.
            bool lpfON = false;
            if (OptionPresent("1EH"))
                lpfON = LowbandFilterState;

            // wbOpt is applied separately below (some areas have normal lb filter in hw path also)
            bool wbOpt = false;
            if (isFixedValHighStab)
                wbOpt = WidebandLowbandState;

            bool valHighStab = isFixedValHighStab && !wbOpt;
            bool isHar = OptionPresent("HAR");

            // The divider state is queried only with option HAR; on a digital model
            // LowbandDividerState returns false without a query.
            bool lbdiv = false;
            if (isHar)
                lbdiv = LowbandDividerState;

            // Parses three characters starting at index 2 of the slot 3 VUF string as an integer.
            // A reply shorter than five characters, or with non-digits in that range, throws.
            // Values of 150 and above select the slot3Ok rules, and lower values the slot3Pre
            // rules.
            int slot3 = Convert.ToInt16(ModuleVuf("PAR SLOT 3").Substring(2, 3));
            bool slot3Ok = slot3 >= 150;
            bool slot3Pre = !slot3Ok;

            if (isHighBand)
            {
                // Example with forceHighPowerOption true at 8000 MHz on a non-G5U unit with option
                // 520 only: the HiFlat block gives 22 dBm and no later block matches, so the
                // result is 22. Adding option 521 lets the HiPower block overwrite it with 28 dBm.
                if (isH1SorH1E)
                {
                    if (isHiFlat)
                    {
                        if (freq_MHz <= 10000.0 && isH1SorH1E)
                        {
                            if (isBarbados)
                                specPower = 18.0;
                            else
                            {
                                specPower = 22.0;
                                if (isG5U)
                                    specPower -= 1.0;
                            }
                        }
                        else if (freq_MHz <= 20000.0 && isH1SorH1E)
                        {
                            if (isBarbados)
                                specPower = 18.0;
                            else
                            {
                                specPower = 21.0;
                                if (isG5U)
                                    specPower -= 2.0;
                            }
                        }
                        else
                        {
                            if (isG5U)
                                specPower = 13.0;
                            else
                                specPower = 15.0;
                        }
                    }
                    // Above 20000 MHz none of these conditions hold, so the HiFlat value, or -999,
                    // is kept.
                    if (isHiPower)
                    {
                        if (freq_MHz <= 6000.0)
                            specPower = 28.0;
                        else if (freq_MHz <= 14000.0 && isG5U)
                            specPower = 27.0;
                        else if (freq_MHz <= 14000.0)
                            specPower = 28.0;
                        else if (freq_MHz <= 17500.0 && isG5U)
                            specPower = 25.0;
                        else if (freq_MHz <= 17500.0)
                            specPower = 26.0;
                        else if (freq_MHz <= 20000.0 && isG5U)
                            specPower = 23.0;
                        else if (freq_MHz <= 20000.0)
                            specPower = 24.0;
                    }
                    // For digital models with DMState on, 20000 MHz and below gives 11 dBm,
                    // stepping down to 5 dBm at 44000 MHz. With DM off, the value depends only on
                    // frequency: 14 dBm up to 32000 MHz, 12 up to 40000 and 10 above. Other models
                    // above 40000 MHz keep the earlier value.
                    if (isAnaPulsed || isDigPulsed || isEssential)
                    {
                        if (isBarbados)
                        {
                            if (freq_MHz <= 20000.0 && DMState)
                                specPower = 11.0;
                            else if (freq_MHz <= 32000.0 && DMState)
                                specPower = 9.0;
                            else if (freq_MHz <= 40000.0 && DMState)
                                specPower = 7.0;
                            else if (freq_MHz <= 44000.0 && DMState)
                                specPower = 5.0;
                            else if (freq_MHz <= 32000.0)
                                specPower = 14.0;
                            else if (freq_MHz <= 40000.0)
                                specPower = 12.0;
                            else
                                specPower = 10.0;
                        }
                        else
                        {
                            if (freq_MHz <= 17000.0)
                            {
                                specPower = 19.0;
                                if (isG5U)
                                    specPower = 17.0;
                            }
                            else if (freq_MHz <= 37000.0)
                            {
                                specPower = 16.0;
                                if (isG5U)
                                    specPower = 14.0;
                            }
                            else if (freq_MHz <= 40000.0)
                            {
                                specPower = 14.0;
                                if (isG5U)
                                    specPower = 12.0;
                            }
                        }
                    }
                    // For options 550, 567 or 570 the result also depends on the slot 3 revision.
                    // Up to 15000 MHz, slot3Ok gives 17 dBm (18 on G5U). A slot3Pre unit at the
                    // same frequency skips the first two rules and gets 14 dBm (13 on G5U) from
                    // the 20000 MHz rule. Above 67000 MHz the value is 8 dBm (6 on G5U).
                    if ((isP05G || isArb) && (freq_MHz <= 15000.0 && slot3Ok))
                    {
                        specPower = 17.0;
                        if (isG5U)
                            specPower = 18.0;
                    }
                    else if ((isP05G || isArb) && (freq_MHz <= 30000.0 && slot3Ok))
                    {
                        specPower = 14.0;
                        if (isG5U)
                            specPower = 13.0;
                    }
                    else if ((isP05G || isArb) && (freq_MHz <= 20000.0 && slot3Pre))
                    {
                        specPower = 14.0;
                        if (isG5U)
                            specPower = 13.0;
                    }
                    else if ((isP05G || isArb) && (freq_MHz <= 65000.0))
                    {
                        specPower = 11.0;
                        if (isG5U)
                            specPower = 9.0;
                    }
                    else if ((isP05G || isArb) && (freq_MHz <= 67000.0))
                    {
                        specPower = 10.0;
                        if (isG5U)
                            specPower = 8.0;
                    }
                    else if ((isP05G || isArb))
                    {
                        specPower = 8.0;
                        if (isG5U)
                            specPower = 6.0;
                    }
                    // With the HAR divider on, this replaces every earlier high-band result with
                    // 16 dBm, since every high-band frequency is above 1 MHz.
                    if (lbdiv)
                    {
                        if (isHiPower)
                            specPower = 16;
                        else
                        {
                            if (freq_MHz <= 1.0)
                                specPower = 14.0;
                            else
                                specPower = 16;
                        }
                    }
                }
                // service mode, maybe unstable or maybe harm the instrument due to overpower
                // keep it as it was
                else if (!isH1SorH1E)
                {
                    // Without the high-power path the high band uses reduced values. HiFlat gives
                    // 15 dBm (13 on G5U). Pulse options give 11 dBm, less 1 on G5U up to 17000 MHz
                    // or less 2 up to 40000, and 7 for the single isG5UArb model. Options
                    // 550/567/570 drop it to 5 dBm, or to 4 and 3 on G5U.
                    if (isHiFlat)
                    {
                        if (isG5U)  // for arb will no tget to this loop
                            specPower = 13.0;
                        else
                            specPower = 15.0;
                    }
                    if (isAnaPulsed || isDigPulsed || isEssential)
                    {
                        if (((!isH1SorH1E) && (!isBarbados)))
                        {
                            if (isG5UArb)
                                specPower = 7.0;
                            else
                            {
                                specPower = 11.0;
                                if (((freq_MHz > 3200.0) && (freq_MHz <= 17000.0)) && (isG5U))
                                    specPower -= 1.0;
                                else if (((freq_MHz <= 40000.0)) && (isG5U))
                                    specPower -= 2.0;
                            }
                        }
                    }
                    if ((isP05G || isArb) && (!slot3Ok || !isH1SorH1E))
                    {
                        if (!isH1SorH1E)
                        {
                            specPower = 5.0;
                            if (isG5U && freq_MHz > 3200.0)
                            {
                                if (freq_MHz <= 20000.0)
                                    specPower = 4.0;
                                else if (freq_MHz <= 70000.0)
                                    specPower = 3.0;
                            }
                        }
                    }
                    if (lbdiv)
                    {
                        if (isHiPower)
                            specPower = 16;
                        else
                        {
                            if (freq_MHz <= 1.0)
                                specPower = 14.0;
                            else
                                specPower = 16;
                        }
                    }
                }
            }
            else if (isLowBand)
            {
                // The low band is split first by slot 3 revision and then by the high-power path.
                // In three of the four branches the HAR divider block comes last and overrides
                // with 16 dBm, or 14 dBm at 1 MHz and below without option 521 or 1EW. With
                // slot3Ok and high power, each block handles the divider itself.
                if (slot3Pre)
                {
                    //  high-power deals with most cases.    
                    if (isH1SorH1E)
                    {
                        if (isHiFlat)
                        {
                            // With the filter off: 5 MHz gives 12 dBm, 40 MHz gives 14, 200 MHz
                            // gives 19 and 1000 MHz gives 21. LowbandFilterState here is a fresh
                            // query, not the lpfON value read earlier.
                            if (((freq_MHz <= 10) || (((freq_MHz <= 250) && (LowbandFilterState)))))
                                specPower = 12;
                            else if ((((freq_MHz < 60) || (((freq_MHz <= 2000)) && (lpfON)))))
                                specPower = 14;
                            else if ((((freq_MHz <= 250)) && (isH1SorH1E)))
                                specPower = 19;
                            else if ((((freq_MHz <= 3200)) && (isH1SorH1E)))
                                specPower = 21;
                            else if (((freq_MHz <= 3200)) || (!isH1SorH1E))
                                specPower = 15;
                        }
                        if (isHiPower)
                        {
                            // With the filter off, HiPower gives 19 dBm up to 250 MHz, 24 up to
                            // 1000 and 28 for the rest of the low band, because the 6000 MHz bound
                            // covers it. With the filter on: 16 up to 250, 19 up to 2000, then 28.
                            if (((freq_MHz <= 250)) && (LowbandFilterState))
                                specPower = 16;
                            else if (((freq_MHz <= 2000) && (LowbandFilterState)) || ((freq_MHz <= 250)))
                                specPower = 19;
                            else if (freq_MHz <= 1000) specPower = 24;
                            else if (freq_MHz <= 6000) specPower = 28;
                        }
                        if (isAnaPulsed || isDigPulsed || isEssential)
                        {
                            // & binds tighter than ||, so the tests read freq ≤ 10 or (freq ≤ 250
                            // and lpfON), then freq < 60 or (freq ≤ 2000 and lpfON). Both sides of
                            // & are always evaluated.
                            if ((((freq_MHz <= 10)) || ((freq_MHz <= 250)) & (lpfON)))
                                specPower = 11;
                            else if (((freq_MHz < 60) || ((freq_MHz <= 2000)) & (lpfON)))
                                specPower = 13;
                            else if ((freq_MHz <= 250))
                                specPower = 18;
                            else if ((freq_MHz <= 3200))
                                specPower = 20;
                        }
                        // These rules run after the pulse block, so units with 550/567/570 get 10
                        // to 19 dBm here whatever the pulse block set. Every low-band frequency
                        // matches one of the five tests.
                        if ((isP05G || isArb) && (freq_MHz <= 10))
                            specPower = 10;
                        else if ((isP05G || isArb) && ((freq_MHz <= 250) && lpfON))
                            specPower = 10;
                        else if ((isP05G || isArb) && ((freq_MHz < 60) || ((freq_MHz <= 2000)) & (lpfON)))
                            specPower = 12;
                        else if ((isP05G || isArb) && (freq_MHz <= 250))
                            specPower = 17;
                        else if ((isP05G || isArb) && (freq_MHz <= 3200))
                            specPower = 19;
                        // Added Uncommon for ReverSE Option.
                        if (lbdiv)
                        {
                            if (isHiPower)
                                specPower = 16;
                            else
                            {
                                if (freq_MHz <= 1.0)
                                    specPower = 14.0;
                                else
                                    specPower = 16;
                            }
                        }
                    }
                    else if (!isH1SorH1E)
                    {
                        // Because isH1SorH1E is false in this branch, the 19 and 21 dBm cases
                        // never hold, and HiFlat yields 12, 14 or 15 dBm.
                        if ((isHiFlat))
                        {
                            if (freq_MHz <= 10 || freq_MHz <= 250 & LowbandFilterState)
                                specPower = 12;
                            else if (freq_MHz < 60 || freq_MHz <= 2000 & lpfON)
                                specPower = 14;
                            else if (freq_MHz <= 250 & isH1SorH1E)
                                specPower = 19;
                            else if (freq_MHz <= 3200 & isH1SorH1E)
                                specPower = 21;
                            else if (freq_MHz <= 3200 || !isH1SorH1E)
                                specPower = 15;
                        }
                        if (isAnaPulsed || isDigPulsed || isEssential)
                        {
                            if (!isH1SorH1E & !isBarbados)
                            {
                                if (isG5UArb)
                                    specPower = 7;
                                else
                                {
                                    specPower = 11;
                                    if (freq_MHz > 3200 & freq_MHz <= 17000 & isG5U)
                                        specPower--;
                                    else if (freq_MHz <= 40000 & isG5U)
                                        specPower -= 2;
                                }
                            }
                        }
                        if ((isP05G || isArb) && (!isH1SorH1E))
                        {
                            if (!isH1SorH1E)
                            {
                                specPower = 5;
                                if (isG5U && freq_MHz > 3200)
                                {
                                    if (freq_MHz <= 20000)
                                        specPower = 4;
                                    else if (freq_MHz <= 70000)
                                        specPower = 3;
                                }
                            }
                        }
                        if (lbdiv)
                        {
                            if (isHiPower)
                                specPower = 16;
                            else
                            {
                                if (freq_MHz <= 1.0)
                                    specPower = 14.0;
                                else
                                    specPower = 16;
                            }
                        }
                    }
                }
                else if (slot3Ok)
                {  // high power must be on at this point 
                    // With the divider on, each block picks its value from lpfON alone, for
                    // example HiFlat gives 11 dBm with the filter and 16 without. With the divider
                    // and filter off, HiFlat gives 14, 16, 20 and 21 dBm at the 10, under-60, 400
                    // and 3200 MHz bounds.
                    if (isH1SorH1E)
                    {
                        if (isHiFlat)
                        {
                            if (lbdiv)
                            {
                                if (lpfON)
                                    specPower = 11;
                                else
                                    specPower = 16;
                            }
                            else if (lpfON && freq_MHz <= 250) specPower = 15;
                            else if (lpfON && freq_MHz <= 2000) specPower = 16;
                            else if (freq_MHz <= 10) specPower = 14;
                            else if (freq_MHz < 60) specPower = 16;
                            else if (freq_MHz <= 400) specPower = 20;
                            else if (freq_MHz <= 3200) specPower = 21;
                        }
                        if (isHiPower)
                        {
                            if (lbdiv)
                            {
                                if (lpfON)
                                    specPower = 11;
                                else
                                    specPower = 16;
                            }
                            else if (lpfON && freq_MHz <= 250) specPower = 16;
                            else if (lpfON && freq_MHz <= 2000) specPower = 18;
                            else if (freq_MHz <= 250) specPower = 21;
                            else if (freq_MHz <= 1000) specPower = 24;
                            else if (freq_MHz <= 6000) specPower = 28;
                        }
                        if (isAnaPulsed || isDigPulsed || isEssential)
                        {
                            if (lbdiv)
                            {
                                if (lpfON)
                                    specPower = 10;
                                else
                                    specPower = 15;
                            }
                            else if (lpfON & freq_MHz <= 250) specPower = 14;
                            else if (lpfON & freq_MHz <= 2000) specPower = 15;
                            else if (freq_MHz <= 10) specPower = 13;
                            else if (freq_MHz < 60) specPower = 15;
                            else if (freq_MHz <= 400) specPower = 19;
                            else if (freq_MHz <= 3200) specPower = 20;
                        }
                        // Runs last in this branch, so on units with 550/567/570 its 9 to 19 dBm
                        // table replaces the HiFlat, HiPower and pulse results.
                        if (isP05G || isArb)
                        {
                            if (lbdiv)
                            {
                                if (lpfON)
                                    specPower = 9;
                                else
                                    specPower = 14;
                            }
                            else if (lpfON & freq_MHz <= 250) specPower = 13;
                            else if (lpfON & freq_MHz <= 2000) specPower = 14;
                            else if (freq_MHz <= 10) specPower = 12;
                            else if (freq_MHz < 60) specPower = 14;
                            else if (freq_MHz <= 400) specPower = 18;
                            else if (freq_MHz <= 3200) specPower = 19;
                        }
                    }
                    else if (!isH1SorH1E)
                    {
                        // Repeats the non-high-power low-band rules of the slot3Pre branch, so
                        // both slot 3 revisions give the same values without the high-power path.
                        if ((isHiFlat))
                        {
                            if (freq_MHz <= 10 || freq_MHz <= 250 & LowbandFilterState)
                                specPower = 12;
                            else if (freq_MHz < 60 || freq_MHz <= 2000 & lpfON)
                                specPower = 14;
                            else if (freq_MHz <= 250 & isH1SorH1E)
                                specPower = 19;
                            else if (freq_MHz <= 3200 & isH1SorH1E)
                                specPower = 21;
                            else if (freq_MHz <= 3200 || !isH1SorH1E)
                                specPower = 15;
                        }
                        if (isAnaPulsed || isDigPulsed || isEssential)
                        {
                            if (!isH1SorH1E & !isBarbados)
                            {
                                if (isG5UArb)
                                    specPower = 7;
                                else
                                {
                                    specPower = 11;
                                    if (freq_MHz > 3200 & freq_MHz <= 17000 & isG5U)
                                        specPower--;
                                    else if (freq_MHz <= 40000 & isG5U)
                                        specPower -= 2;
                                }
                            }
                        }

                        if ((isP05G || isArb) && (!isH1SorH1E))
                        {
                            if (!isH1SorH1E)
                            {
                                specPower = 5;
                                if (isG5U && freq_MHz > 3200)
                                {
                                    if (freq_MHz <= 20000)
                                        specPower = 4;
                                    else if (freq_MHz <= 70000)
                                        specPower = 3;
                                }
                            }
                        }
                        if (lbdiv)
                        {
                            if (isHiPower)
                                specPower = 16;
                            else
                            {
                                if (freq_MHz <= 1.0)
                                    specPower = 14.0;
                                else
                                    specPower = 16;
                            }
                        }
                    }
                }
            }
            // N5161 and N722x
            if (freq_MHz < 0.25 && !isHiPower && isH1SorH1E)
            {
                // Below 0.25 MHz, on high-power-path units without 521/1EW, the value comes from
                // the 0.25 MHz result. A recursive call, which is low band and does not recurse
                // again, gives that result. The value is that result less 4 dB with a 3 GHz filter
                // option, 7 dBm with H1K, or that result less 3 dB otherwise. It is then capped at
                // 10 dBm, so a 0.25 MHz value of 12 becomes 9.
                if (has3GHzFilter)
                    specPower = AmplitudeMaxSpecPower_dBm(0.25, true) - 4.0;
                else
                {
                    if (isWbiq)
                        specPower = 7.0;
                    else
                        specPower = AmplitudeMaxSpecPower_dBm(0.25, true) - 3.0;
                }
                // max option H1E 10 dBm limit
                specPower = Math.Min(specPower, 10.0);
            }
            // digital mod options
            if (wbOpt && freq_MHz <= 3200)
            {
                // With the wideband lowband path selected (possible only with HTS or H18), every
                // frequency up to 3200 MHz gets a fixed value that replaces all earlier results.
                // With HiFlat options it is 14.5 dBm below 100 MHz and 16 dBm above; without them,
                // 14 and 15.
                if (isHiFlat)
                {
                    if (freq_MHz < 100)
                        specPower = 14.5;
                    else
                        specPower = 16;
                }
                else
                {
                    if (freq_MHz < 100)
                        specPower = 14;
                    else
                        specPower = 15;
                }
            }

            // valHighStab needs HTS or H18 with the normal lowband path. Both branches subtract 3
            // dB, so any frequency up to 3200 MHz loses 3 dB, for example 21 becomes 18.
            if ((valHighStab) && freq_MHz <= 2000)
            {
                specPower -= 3;
            }
            else if ((valHighStab) && freq_MHz <= 3200)
            {
                specPower -= 3;
            }
            // With option 1EM, high-stability units lose a further 0.5, 1, 1.5 or 2 dB up to the
            // 10, 20, 32 and 44 GHz bounds, and nothing above 44000 MHz. This applies on top of
            // the 3 dB low-band reduction.
            if (isFixedValHighStab && is1EM)
            {
                if (freq_MHz <= 10e3)
                    specPower -= 0.5;
                else if (freq_MHz <= 20e3)
                    specPower -= 1.0;
                else if (freq_MHz <= 32e3)
                    specPower -= 1.5;
                else if (freq_MHz <= 44e3)
                    specPower -= 2.0;
            }
            return specPower;
        }

        /// <summary>
        /// Runs the full IQ calibration and then, if option 016 is present and the IQ stage passed,
        /// the full WBIQ calibration. Each stage clears errors, starts the cal, sleeps in 200 s
        /// steps, then waits for OperationComplete. An exception inside a stage's try block is
        /// logged and makes the result false instead of propagating. Returns true only when neither
        /// stage threw there and no error-queue reply contained 517.
        /// </summary>
        public override bool IQCalFull()
        {
            int TotalWaitTime_msec = 1200000;
            double DelayTimeForEachIteration = 200000.0;  // Be careful its a double
            bool retvalue = true;
            string ErrorQueryResult = "";

            try
            {
                //* STEP 1: Clear the errors, and notify the user that the IQ cal has started *
                WriteDevice("*CLS");

                mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Executing Full IQ Calibration ...", TotalWaitTime_msec);

                //* STEP 2: Kick off IQ Cal *
                WriteDevice("CAL:IQ:FULL");

                //* STEP 3: The programming machine is faster than the generator, so wait for a few iterations before
                //* trying to check to see if the generator is done cal'ing
                for (int WaitLoop = 0; WaitLoop < Math.Round(TotalWaitTime_msec / DelayTimeForEachIteration, 0) - 2; WaitLoop++)
                {
                    // The division is floating point because the delay is a double: 1200000 /
                    // 200000 = 6, minus 2 gives 4 sleeps of 200 s, about 13 minutes before polling
                    // starts.
                    mCommonLib.LogInfo(LogVerbosityEnum.Info4, "*Executing Full IQ Calibration ...", DelayTimeForEachIteration);
                    MiscUtils.sleep((int)DelayTimeForEachIteration);
                }

                //* STEP 4: Check for instrument completion IQ Full *
                if (!OperationComplete((int)DelayTimeForEachIteration * 3))
                {
                    // OperationComplete was given (int)200000 * 3 = 600000 ms. A false return
                    // becomes an exception, so the catch below logs it and marks the cal failed.
                    throw new Exception("Full IQ Calibration timed out after 20 minutes!");
                }
            }
            catch (Exception ex)
            {
                retvalue = false;
                mCommonLib.LogInfo(LogVerbosityEnum.Error, ex.Message);
            }
            finally
            {
                // The finally block runs after success, timeout or any other exception, so the
                // error queue is read on every path. A reply containing 517 marks the cal failed;
                // any other reply is logged at Error verbosity without changing the result.
                mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Full IQ Calibration Complete.");

                ErrorQueryResult = GetError();
                if (ErrorQueryResult.Contains("517"))
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Error,
                        string.Format("The Full IQ Calibration failed." + Environment.NewLine +
                                      "In class: {0} method: {1}", GetType().Name, "IqCalFull"));
                    retvalue = false;
                }
                else
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, ErrorQueryResult);
                }
            }
            // The WBIQ stage runs only after a passing IQ stage. Its 600000 ms total gives 600000
            // / 200000 − 2 = 1 sleep of 200 s before the same 600000 ms OperationComplete wait.
            if (OptionPresent("016") && retvalue) // if WBIQ option is installed
            {
                TotalWaitTime_msec = 600000;
                try
                {
                    //* STEP 1: Clear the errors, and notify the user that the IQ cal has started *
                    WriteDevice("*CLS");
                    mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Executing Full WBIQ Calibration ...", TotalWaitTime_msec);

                    //* STEP 2: Kick off WBIQ Cal *
                    WriteDevice("CAL:WBIQ:FULL");

                    //* STEP 3: The programming machine is faster than the generator, so wait for a few iterations before
                    //* trying to check to see if the generator is done cal'ing
                    for (int WaitLoop = 0; WaitLoop < (Math.Round(TotalWaitTime_msec / DelayTimeForEachIteration, 0) - 2); WaitLoop++)
                    {
                        mCommonLib.LogInfo(LogVerbosityEnum.Info4, "*Executing Full WBIQ Calibration ...", DelayTimeForEachIteration);
                        MiscUtils.sleep((int)DelayTimeForEachIteration);
                    }

                    //* STEP 4: Check for instrument completion IQ Full *
                    if (!OperationComplete((int)DelayTimeForEachIteration * 3))
                    {
                        throw new Exception("Full WBIQ Calibration timed out after 20 minutes!");
                    }
                }
                catch (Exception ex)
                {
                    retvalue = false;
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, ex.Message);
                }
                finally
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Full WBIQ Calibration Complete.");

                    ErrorQueryResult = GetError();
                    if (ErrorQueryResult.Contains("517"))
                    {
                        mCommonLib.LogInfo(LogVerbosityEnum.Error,
                            string.Format("The Full WBIQ Calibration failed." + Environment.NewLine +
                                          "In class: {0} method: {1}", GetType().Name, "IqCalFull"));
                        retvalue = false;
                    }
                    else
                    {
                        mCommonLib.LogInfo(LogVerbosityEnum.Error, ErrorQueryResult);
                    }
                }
            }
            return retvalue;
        }

        /// <summary>
        /// Restores the stored IQ cal array and reruns the full IQ cal, plus WBIQ with option 016,
        /// using the same timing and error checks as IQCalFull. If everything passed, it copies the
        /// IQ cal files into the cal directory and backs up the file system. Failures in the cal
        /// stages are logged and return false; exceptions in the copy stage propagate to the
        /// caller.
        /// </summary>
        public override bool IQCalFactory()
        {
            int TotalWaitTime_msec = 1200000;
            double DelayTimeForEachIteration = 200000;  // Be careful its a double
            bool retvalue = true;
            string ErrorQueryResult = "";

            try
            {
                //* STEP 1: Restore Factory IQ Calibration from module NVRAM. *
                CalArrayRestore();

                //* STEP 2: Clear the errors, and notify the user that the IQ cal has started *
                WriteDevice("*CLS");

                //* STEP 4: Kick off IQ Cal *
                WriteDevice("CAL:IQ:FULL");

                //* STEP 5: The programming machine is faster than the generator, so wait for a few iterations before
                //* trying to check to see if the generator is done cal'ing
                for (int WaitLoop = 0; WaitLoop < (Math.Round(TotalWaitTime_msec / DelayTimeForEachIteration, 0) - 2); WaitLoop++)
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Info4, "*Executing Factory IQ Calibration ...", DelayTimeForEachIteration);
                    MiscUtils.sleep((int)DelayTimeForEachIteration);
                }

                //* STEP 6: Check for instrument completion IQ Factory *
                if (!OperationComplete((int)DelayTimeForEachIteration * 3))
                {
                    throw new Exception("Factory IQ Calibration timed out after 20 minutes!");
                }
            }
            catch (Exception ex)
            {
                retvalue = false;
                mCommonLib.LogInfo(LogVerbosityEnum.Error, ex.Message);
            }
            finally
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Factory IQ Calibration Complete.");

                ErrorQueryResult = GetError();
                if (ErrorQueryResult.Contains("517"))
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Error,
                        string.Format("The Factory IQ Calibration failed." + Environment.NewLine +
                                        "In class: {0} method: {1}", GetType().Name, "IqCalFactory"));
                    retvalue = false;
                }
                else
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, ErrorQueryResult);
                }
            }
            // As in IQCalFull, WBIQ runs only with option 016 and a passing IQ stage.
            // TotalWaitTime_msec becomes 600000 here and keeps that value for the backup wait
            // below.
            if (OptionPresent("016") && retvalue) // if WBIQ option is installed
            {
                TotalWaitTime_msec = 600000;
                try
                {
                    //* STEP 2: Clear the errors, and notify the user that the IQ cal has started *
                    WriteDevice("*CLS");

                    //* STEP 4: Kick off IQ Cal *
                    WriteDevice("CAL:WBIQ:FULL");

                    //* STEP 5: The programming machine is faster than the generator, so wait for a few iterations before
                    //* trying to check to see if the generator is done cal'ing
                    for (int WaitLoop = 0; WaitLoop < (Math.Round(TotalWaitTime_msec / DelayTimeForEachIteration, 0) - 2); WaitLoop++)
                    {
                        mCommonLib.LogInfo(LogVerbosityEnum.Info4, "*Executing Full WBIQ Calibration ...", DelayTimeForEachIteration);
                        MiscUtils.sleep((int)DelayTimeForEachIteration);
                    }

                    //* STEP 6: Check for instrument completion IQ Factory *
                    if (!OperationComplete((int)DelayTimeForEachIteration * 3))
                    {
                        throw new Exception("Factory WBIQ Calibration timed out after 10 minutes!");
                    }
                }
                catch (Exception ex)
                {
                    retvalue = false;
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, ex.Message);
                }
                finally
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Factory WBIQ Calibration Complete.");

                    ErrorQueryResult = GetError();
                    if (ErrorQueryResult.Contains("517"))
                    {
                        mCommonLib.LogInfo(LogVerbosityEnum.Error,
                            string.Format("The Factory WBIQ Calibration failed." + Environment.NewLine +
                                            "In class: {0} method: {1}", GetType().Name, "IqCalFactory"));
                        retvalue = false;
                    }
                    else
                    {
                        mCommonLib.LogInfo(LogVerbosityEnum.Error, ErrorQueryResult);
                    }
                }
            }

            //* STEP 11: Backup calfactors from volatile cal directory to compact flash *
            if (retvalue)   // if IQ cal & WBIQ cal succeed.
            {
                // Reached only when every cal stage passed. FileSystemUnlock is called before the
                // try, and FileSystemLock in the finally then runs on every later path, including
                // exceptions from the catalog query, the copies or the backup wait.
                string calDatStr = "";
                List<string> fileNames;
                List<string> calDatNames = new List<string>();
                int parsedNumber;
                FileSystemUnlock();

                try
                {
                    // The catalog reply is split on commas and its first two fields are dropped.
                    // Index 1 is removed before index 0 so the second removal still hits the first
                    // field. A reply with fewer than two fields makes RemoveAt throw.
                    calDatStr = QueryDevice("mmem:cat? '/vol/flash/iq cal'");
                    fileNames = new List<string>(calDatStr.Split(','));
                    fileNames.RemoveAt(1);
                    fileNames.RemoveAt(0);

                    mCommonLib.LogInfo(LogVerbosityEnum.Info4, "Storing the Factory IQ Calibration to module NVRAM.");
                    foreach (string file in fileNames)
                    {
                        //*Find which inidividual Calibration files to iterate through by parsing
                        //*the returned string from the mmem:cat? query for non-fs path directories
                        if (file != "UNKN" && !int.TryParse(file, out parsedNumber))
                        {
                            // Fields equal to UNKN or parsing as an int are skipped. A numeric
                            // field such as "1024" is therefore passed over, while a non-numeric
                            // name is logged and copied to the same name under /vol/flash/cal/.
                            mCommonLib.LogInfo(LogVerbosityEnum.Info4, file);
                            FileCopy("/vol/flash/iq cal/" + file, "/vol/flash/cal/" + file);
                        }
                    }
                    // FileSystemBackup is followed by an OperationComplete wait of
                    // TotalWaitTime_msec: 600000 ms when the WBIQ stage ran and 1200000 ms
                    // otherwise.
                    FileSystemBackup();

                    //* STEP 13: Check for instrument completion *
                    if (!OperationComplete(TotalWaitTime_msec))
                    {
                        throw new Exception("Factory IQ Calibration backup timed out after 20 minutes!");
                    }
                }
                finally
                {
                    FileSystemLock();
                }
            }
            return retvalue;
        }

        /// <summary>
        /// True when ModelNumber contains either of the two digit strings anywhere. This flag sets
        /// the -15 dBm ALC minimum, forces the high-power spec path and makes LowbandDividerState
        /// skip the instrument.
        /// </summary>
        public override bool IsDigitalDut
        {
            get
            {
                string testModel = ModelNumber;
                return (testModel.Contains("8267") || testModel.Contains("8212"));
            }
        }

        /// <summary>
        /// Sends the value without checking it, as dm:mod:att:ext followed by the text, and then
        /// caches it. IQExtInputRms compares against this cache to avoid rewriting Meas, and
        /// ClearLocalCachedVariables leaves it alone.
        /// </summary>
        public override string IQAutoAttenConfiguration
        {
            get { return mIqAutoAttenConfiguration; }
            set
            {
                WriteDevice("dm:mod:att:ext " + value);
                mIqAutoAttenConfiguration = value;
            }
        }

        /// <summary>
        /// The getter returns the cached name, which is "" after a preset. The setter fixes DM
        /// state first: selecting Ext_WB turns DM off, leaving Ext_WB turns the wdm state off and
        /// DM on, and any other choice forces DM on. This runs before the switch, so an unsupported
        /// name throws after DM state has changed, and mDMSource keeps its old value.
        /// </summary>
        public override string DMSource
        {
            get { return mDMSource; }
            set
            {
                if (value == "Ext_WB")
                {
                    if (DMState)
                    {
                        DMState = false;
                    }
                }
                else if (mDMSource == "Ext_WB")
                {
                    WriteDevice("source:wdm:state off");
                    DMState = true;
                }
                else
                {
                    DMState = true;
                }

                switch (value)
                {
                    // These five names are forwarded verbatim after source:dm:external:source.
                    case "Ext":
                    case "Int":
                    case "Bbg1":
                    case "Ext600":
                    case "Off":
                        WriteDevice("source:dm:external:source " + value);
                        break;
                    // Cal and Cal_Ext write opposite values to the same three IQM latches: 1, 0, 0
                    // for Cal and 0, 1, 1 for Cal_Ext.
                    case "Cal":
                        WriteDevice(":SOUR:DM:SOUR CAL");
                        LatchWrite("IQM: IQ_POL_SEL", 1);
                        LatchWrite("IQM: OFFSET_CAL_ON_L", 0);
                        LatchWrite("IQM: CAL_ON", 0);
                        break;
                    case "Cal_Ext":
                        WriteDevice(":SOUR:DM:SOUR Ext");
                        LatchWrite("IQM: IQ_POL_SEL", 0);
                        LatchWrite("IQM: OFFSET_CAL_ON_L", 1);
                        LatchWrite("IQM: CAL_ON", 1);
                        // Cal_Ext then loads circle point 0 (full I, zero Q) and switches to Meas
                        // to take an IQExtInputRms reading, which itself sends two measure
                        // commands and a level query. It passes through Manual and ends with the
                        // attenuator configuration in Auto.
                        IQCirclePoint(0, "IQ MUX");
                        IQAutoAttenConfiguration = "Meas";
                        double TestExtRms1 = IQExtInputRms;
                        IQAutoAttenConfiguration = "Manual";
                        IQAutoAttenConfiguration = "Auto";
                        break;
                    case "Ext_WB":
                        WriteDevice("source:wdm:stat on");
                        break;
                    default:
                        throw new Exception(string.Format("No support for {0} in DigitalModulationSource",
                                                  value.ToString()));
                }

                // Stored only after the switch finished without throwing, so ApplyDutState tries a
                // name that threw again on its next call.
                mDMSource = value;
            }
        }

        /// <summary>
        /// Loads circle point 0 on the IQ MUX path: I DAC 2047 with polarity code 2, Q DAC 0 with
        /// code 0, then the 40 ms delay.
        /// </summary>
        public override void IQModulatorBiasOn()
        {
            IQCirclePoint(0, "IQ MUX");
        }

        /// <summary>
        /// The base state is set first. With option H42 or H43, the AM mode for that path is then
        /// set to Normal whether the state is on or off.
        /// </summary>
        public override void AMState(string amPath, bool state)
        {
            // added for N5182B+H42 for AM
            base.AMState(amPath, state);
            if (OptionPresent("H42") || OptionPresent("H43"))
            {
                AMMode(amPath, "Normal");
            }
        }

        /// <summary>
        /// Produces diag:bloc:abus "CPU: ACOM_ABUS"; with the semicolon included in the command
        /// text.
        /// </summary>
        public override void AbusZeroNode()
        {
            WriteDevice(string.Format("diag:bloc:abus \"{0}\";", ModuleName.Cpu + ": ACOM_ABUS"));
        }

        /// <summary>
        /// Selects the node, sleeps delay_ms (cast to int, so 2.7 becomes 2), asks for an averaged
        /// reading and parses the next reply with invariant culture. period_Usec is raised to at
        /// least 2, so 0.5 becomes 2. Firmware later than either named revision gets a third
        /// argument, the averaging count fixed at 1; older firmware gets only samples and period.
        /// </summary>
        public override double AbusRead(string abusName, int numSamples, double period_Usec, double delay_ms)
        {
            int avrTimes = 1;

            period_Usec = Math.Max(2, period_Usec);

            if (MiscUtils.FwRevAfter(FWRev, "C.XX.XX.S150") ||
                                        MiscUtils.FwRevAfter(FWRev, "C.06.00"))
            {
                WriteDevice(string.Format(CultureInfo.InvariantCulture,
                        "diag:bloc:abus \"{0}\"", abusName));

                MiscUtils.sleep((int)delay_ms);
                WriteDevice(string.Format(CultureInfo.InvariantCulture,
                        "diag:bloc:abus:aver? {0},{1},{2}", numSamples, period_Usec, avrTimes));
            }
            else
            {
                WriteDevice(string.Format(CultureInfo.InvariantCulture,
                        "diag:bloc:abus \"{0}\"", abusName));
                MiscUtils.sleep((int)delay_ms);
                WriteDevice(string.Format(CultureInfo.InvariantCulture,
                        "diag:bloc:abus:aver? {0},{1}", numSamples, period_Usec));
            }
            return Convert.ToDouble(ReadDevice(), CultureInfo.InvariantCulture); ;
        }

        /// <summary>
        /// Order matters: the base preset runs first, then the reference bandwidth goes back to
        /// Def. The caches are blanked last, so the next ApplyDutState writes every supplied value
        /// again.
        /// </summary>
        public override void PowerOnPreset()
        {
            base.PowerOnPreset();
            SetExternalReferenceInputBandwidth("Def");
            ClearLocalCachedVariables();
        }

        // Sync.
        public override void Preset()
        {
            // Same three steps as PowerOnPreset, after the ordinary base preset.
            base.Preset();
            SetExternalReferenceInputBandwidth("Def");
            ClearLocalCachedVariables();
        }
        /// <summary>
        /// Opening the ALC loop caches "False" and closing it caches "True", so mAlcState stays in
        /// AlcState terms for ApplyDutState's comparison.
        /// </summary>
        public override bool AlcOpenState
        {
            get { return base.AlcOpenState; }
            set
            {
                base.AlcOpenState = value;
                if (value)
                {
                    mAlcState = "False";
                }
                else
                {
                    mAlcState = "True";
                }
            }
        }
        /// <summary>
        /// Caches "True" or "False" after the base write so ApplyDutState can skip a repeated
        /// value.
        /// </summary>
        public override bool AlcState
        {
            get { return base.AlcState; }
            set
            {
                base.AlcState = value;
                if (value)
                {
                    mAlcState = "True";
                }
                else
                {
                    mAlcState = "False";
                }
            }
        }
        /// <summary>
        /// Blanks every cache except mIqAutoAttenConfiguration, so the next ApplyDutState treats
        /// each non-empty supplied value as a change and writes it.
        /// </summary>
        private void ClearLocalCachedVariables()
        {
            mLpfState = "";
            mHarState = "";
            mWbiqState = "";
            mWblbState = "";
            mAlcState = "";
            mDMSource = "";
            mSnrState = "";
        }

        /// <summary>
        /// Consumes the keys it knows from the caller's dictionary, so whatever remains afterwards
        /// was not handled here. Keys are processed in a fixed order. A value is applied only when
        /// it differs from the cached text, compared case-sensitively, so "true" after a cached
        /// "True" is written again. Any exception is rethrown wrapped, with the original as inner
        /// exception, and keys handled before it stay applied.
        /// </summary>
        public override void ApplyDutState(Dictionary<string,string> state)
        {
            try
            {
                string lpfState;
                if (state.TryGetValue("LpfState", out lpfState))
                {
                    // The LowbandFilterState setter refreshes mLpfState only when option 1EH or
                    // HEH is present. Without those options the setter runs again on each
                    // differing value but writes nothing.
                    state.Remove("LpfState");
                    if (mLpfState != lpfState)
                    {
                        if (lpfState.ToUpper() == "TRUE")
                        {
                            LowbandFilterState = true;
                        }
                        else
                        {
                            LowbandFilterState = false;
                        }
                    }
                }

                string dividerModeState;
                if (state.TryGetValue("DividerModeState", out dividerModeState))
                {
                    state.Remove("DividerModeState");
                    if (mHarState != dividerModeState)
                    {
                        if (dividerModeState.ToUpper() == "TRUE")
                        {
                            LowbandDividerState = true;
                        }
                        else
                        {
                            LowbandDividerState = false;
                        }
                        // The setter caches "True" or "False"; this line replaces that with the
                        // caller's exact text so the next comparison matches that spelling.
                        mHarState = dividerModeState;
                    }
                }
                string wbiqModState;
                if (state.TryGetValue("WBIQModState", out wbiqModState))
                {
                    state.Remove("WBIQModState");
                    if (mWbiqState != wbiqModState)
                    {
                        if (wbiqModState.ToUpper() == "TRUE")
                        {
                            WidebandLowbandState = true;
                        }
                        else
                        {
                            WidebandLowbandState = false;
                        }
                        // mWbiqState is updated only here; the WidebandLowbandState setter
                        // refreshes mWblbState instead.
                        mWbiqState = wbiqModState;
                    }
                }
                string wblbState;
                // WBIQModState and WblbState both drive WidebandLowbandState, and when both arrive
                // the later one wins. For example, WBIQModState "True" sets wide and caches
                // mWblbState "True"; WblbState "False" then differs and sets normal.
                if (state.TryGetValue("WblbState", out wblbState))
                {
                    state.Remove("WblbState");
                    if (mWblbState != wblbState)
                    {
                        if (wblbState.ToUpper() == "TRUE")
                        {
                            WidebandLowbandState = true;
                        }
                        else
                        {
                            WidebandLowbandState = false;
                        }
                    }
                }
                string alcState;
                if (state.TryGetValue("AlcState", out alcState))
                {
                    state.Remove("AlcState");
                    // Goes through the AlcState override, which caches "True" or "False";
                    // AlcOpenState changes update the same cache.
                    if (mAlcState != alcState)
                    {
                        if (alcState.ToUpper() == "TRUE")
                        {
                            AlcState = true;
                        }
                        else
                        {
                            AlcState = false;
                        }
                    }
                }
                string dmSourceState;
                if (state.TryGetValue("DmSourceState", out dmSourceState))
                {
                    state.Remove("DmSourceState");
                    // Compared against mDMSource, which the DMSource setter updates only when the
                    // switch completes.
                    if (mDMSource != dmSourceState)
                    {
                        DMSource = dmSourceState;
                    }
                }
                string snrState;
                if (state.TryGetValue("SnrState", out snrState))
                {
                    state.Remove("SnrState");
                    if (mSnrState != snrState)
                    {
                        // The cache takes the raw text first; when the setter completes, it
                        // overwrites the cache with "True" or "False".
                        mSnrState = snrState;
                        if (snrState.ToUpper() == "TRUE")
                        {
                            SnrState = true;
                        }
                        else
                        {
                            SnrState = false;
                        }
                    }
                }
            }
            catch (Exception except)
            {
                throw new Exception("Could not parse the DUT state.", except);
            }
        }
        #region HW available instrument state control

        /// <summary>
        /// LowbandFilterState is useful while we are trying to sync within CrossVendorStateGet
        /// </summary>
        public bool LowbandFilterState
        {
            // Queries the instrument on every read and is true only for the exact reply "1";
            // without 1EH or HEH it returns false with no query.
            get
            {
                if (OptionPresent("1EH") || OptionPresent("HEH"))
                    return QueryDevice("source:lbfilter?") == "1";
                else
                    return false;
            }
            // Without either option the setter writes nothing and leaves mLpfState unchanged.
            set
            {
                if (OptionPresent("1EH") || OptionPresent("HEH"))
                {
                    WriteDevice(string.Format("SOURCE:LBFILTER {0}", value ? "ON" : "OFF"));
                    if (value)
                    {
                        mLpfState = "True";
                    }
                    else
                    {
                        mLpfState = "False";
                    }
                }
            }
        }

        public bool WidebandLowbandState
        {
            // Queries freq:lbp? and compares case-insensitively with WIDE; without H18 it returns
            // false with no query.
            get
            {
                if (OptionPresent("H18"))
                    return QueryDevice("Freq:LBP?").ToUpper() == "WIDE";
                else
                    return false;
            }
            // The cache is updated even when H18 is absent and nothing was written.
            set
            {
                if (OptionPresent("H18"))
                    WriteDevice(string.Format("freq:lbp {0}", value ? "wide" : "norm"));
                if (value)
                {
                    mWblbState = "True";
                }
                else
                {
                    mWblbState = "False";
                }
            }
        }

        public bool LowbandDividerState
        {
            // Digital models report false with no query; other models report true only for the
            // exact reply "1".
            get
            {
                if (IsDigitalDut)
                    return false;
                else
                    return QueryDevice("source:lfdivider?") == "1";
            }
            // On digital models nothing is written, but mHarState still records the requested
            // value.
            set
            {
                if (!IsDigitalDut)
                    WriteDevice(string.Format("SOURCE:LFDivider {0}", value ? "ON" : "OFF"));
                if (value)
                {
                    mHarState = "True";
                }
                else
                {
                    mHarState = "False";
                }

            }
        }
        #endregion

        //HWID does not exist with PSG headerdescription
        [System.Obsolete("Use 'ModuleVuf' method for PSG.  HWID does not exist with PSG header description.", false)]
        public string ModuleHWID(string moduleName)
        {
            // Returns the VUF string for the module unchanged; ModuleOFRev below does the same.
            return ModuleVuf(moduleName);
        }
        //HWID does not exist with PSG headerdescription
        [System.Obsolete("Use 'ModuleVuf' method for PSG.  OF Rev does not exist with PSG header description.", false)]
        public string ModuleOFRev(string moduleName)
        {
            return ModuleVuf(moduleName);
        }

        /// <summary>
        /// Switches to Meas only when the cached configuration differs, so repeated reads skip that
        /// write. After the level query it parses one numeric reply with invariant culture.
        /// </summary>
        public double IQExtInputRms
        {
            get
            {
                if (mIqAutoAttenConfiguration != "Meas")
                {
                    IQAutoAttenConfiguration = "Meas";
                }
                WriteDevice("dm:mod:att:ext:lev:meas");  // first measurement is junk, because G5U automode rely on previous measurement result
                MiscUtils.sleep(500);
                WriteDevice("dm:mod:att:ext:lev:meas");
                WriteDevice("dm:mod:att:ext:lev?");
                return Convert.ToDouble(ReadDevice(), CultureInfo.InvariantCulture);
            }
        }


        /// <summary>
        /// Change IQ Cal constants settings.
        /// </summary>
        /// <remarks>
        /// There are 10 cal points (0-9) that can be selected to be loaded into the I & Q calibration DAC's representing points around a circle
        /// Those received by the IQ demodulator.
        /// </remarks>
        /// <param name="iqPosition">DAC select</param>
        /// <param name="calSource">Cal path whose DACs are loaded ("IQ MUX" or "IQ MUX I").</param>
        /// <param name="delayTimeMsec">Time to delay in milliseconds after changing cal constants - used to be a string value "CalDelay", but it's fixed.  </param>
        /// <param name="scale">Percentage between -2 and 2 (2Dac or -2Dac value)</param>
        public void IQCirclePoint(int iqPosition, string calSource, int delayTimeMsec, double scale)
        {
            string calSection = "PsgUtils.IqCirclePoint";
            string iDacLatch, qPolarityLatch, qDacLatch, iPolarityLatch;
            double pQIVector = 0;
            double pQQVector = 0;
            double i_polarity = 0;
            double q_polarity = 0;
            double psgCalAmp = 0;
            double pOffset = 0;
            double sqrt2ov2 = Math.Sqrt(2.0)/2.0;
            double MIN_SCALE = -2;
            double MAX_SCALE = 2;

            // Out-of-range scales are logged and clipped to -2..2 rather than rejected. A negative
            // scale mirrors every point through the origin.
            if (scale < MIN_SCALE || scale > MAX_SCALE)
            {
                // Requested quality is outside our valid range.  This caller might
                // have bad data, or out instrument may have changed.
                LoggingUtils.logErrorMessage(calSection, "IQ circle scale factor out of range.");
                scale = MiscUtils.clip(scale, MIN_SCALE, MAX_SCALE);
            }

            // Any calSource other than these two leaves psgCalAmp at 0, so both vectors are 0. The
            // latch block below is then skipped and only the delay runs.
            switch (calSource)
            {
                case "IQ MUX":
                    psgCalAmp = 2047;
                    pOffset = 0;
                    break;
                case "IQ MUX I":
                    psgCalAmp = 4095;
                    pOffset = 0;
                    break;
            }
            psgCalAmp = psgCalAmp * scale;

            switch (iqPosition)
            {
                case 0:
                    // Load IQ DACS to max DAC amplitude on the I channel  
                    pQIVector = psgCalAmp + pOffset;
                    pQQVector = pOffset;
                    break;
                case 1:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = pQIVector;
                    break;
                case 2:
                    // Load IQ DACS to max DAC amplitude on the Q channel
                    pQIVector = pOffset;
                    pQQVector = psgCalAmp + pOffset;
                    break;
                case 3:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = -psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = psgCalAmp * sqrt2ov2 + pOffset;
                    break;
                case 4:
                    // Load IQ DACS to negative max DAC amplitude on the I channel
                    pQIVector = -psgCalAmp + pOffset;
                    pQQVector = pOffset;
                    break;
                case 5:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = -psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = pQIVector;
                    break;
                case 6:
                    // Load IQ DACS to negative max DAC amplitude on the Q channel
                    pQIVector = pOffset;
                    pQQVector = -psgCalAmp + pOffset;
                    break;
                case 7:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = -psgCalAmp * sqrt2ov2 + pOffset;

                    break;
                case 8:
                    // Load IQ DACS back to zero
                    pQIVector = pOffset;
                    pQQVector = pOffset;
                    break;
                case 9:
                    // Load IQ DACS to 10 dB below max DAC amplitude on the I channel
                    pQIVector = psgCalAmp * 0.3162 + pOffset;
                    pQQVector = pOffset;
                    break;
                default:
                    throw new Exception("Invalid point passed into SlugUtilities.IqCirclePoint Algorithm");
            }
            // Round off to integers.
            pQIVector = Math.Round(pQIVector, 0);
            pQQVector = Math.Round(pQQVector, 0);

            if (calSource == "IQ MUX"  || calSource == "IQ MUX I")
            {
                if (pQIVector == 0)
                {
                    i_polarity = 0;
                }
                else if (pQIVector < 0)
                {
                    i_polarity = 1;
                    pQIVector = -pQIVector; // Final DAC value shouldn't be negative.
                }
                else if (pQIVector > 0)
                {
                    i_polarity = 2;
                }

                if (pQQVector == 0)
                {
                    q_polarity = 0;
                }
                else if (pQQVector < 0)
                {
                    q_polarity = 1;
                    pQQVector = -pQQVector;
                }
                else if (pQQVector > 0)
                {
                    q_polarity = 2;
                }
                iDacLatch = "IQM: CAL_I_DAC";
                iPolarityLatch = "IQM: CAL_I_POL_SELECT";
                qDacLatch = "IQM: CAL_Q_DAC";
                qPolarityLatch = "IQM: CAL_Q_POL_SELECT";

                LatchWrite(iDacLatch, pQIVector);
                LatchWrite(iPolarityLatch, i_polarity);
                LatchWrite(qDacLatch, pQQVector);
                LatchWrite(qPolarityLatch, q_polarity);
            }

            // A delay of zero or less skips the sleep.
            if (delayTimeMsec > 0)
            {
                MiscUtils.sleep(delayTimeMsec);
            }
        }

        /// <summary>
        /// Change IQ Cal constants settings.
        /// </summary>
        /// <remarks>
        /// There are 10 cal points (0-9) that can be selected to be loaded into the I & Q calibration DAC's representing points around a circle
        /// Those received by the I-Q Demodulator.
        /// </remarks>
        /// <param name="iqPosition">Numeric representation of what to adjust</param>
        /// <param name="calSource">Cal path whose DACs are loaded ("IQ MUX" or "IQ MUX I").</param>
        public void IQCirclePoint(int iqPosition, string calSource)
        {
            // Same computation as the four-argument overload, with scale fixed at 1 and a 40 ms
            // delay; its polarity latches are named CAL_I_POL_SEL and CAL_Q_POL_SEL. DMSource and
            // IQModulatorBiasOn use this form with point 0.
            string calSection = "PsgUtils.IqCirclePoint";
            string iDacLatch, qPolarityLatch, qDacLatch, iPolarityLatch;
            double pQIVector = 0;
            double pQQVector = 0;
            double i_polarity = 0;
            double q_polarity = 0;
            double psgCalAmp = 0;
            double pOffset = 0;
            double sqrt2ov2 = Math.Sqrt(2.0) / 2.0;
            double MIN_SCALE = -2;
            double MAX_SCALE = 2;
            double scale = 1;
            int delayTimeMsec = 40;
            if (scale < MIN_SCALE || scale > MAX_SCALE)
            {
                // Requested quality is outside our valid range.  This caller might
                // have bad data, or out instrument may have changed.
                LoggingUtils.logErrorMessage(calSection, "IQ circle scale factor out of range.");
                scale = MiscUtils.clip(scale, MIN_SCALE, MAX_SCALE);
            }

            switch (calSource)
            {
                case "IQ MUX":
                    psgCalAmp = 2047;
                    pOffset = 0;
                    break;
                case "IQ MUX I":
                    psgCalAmp = 4095;
                    pOffset = 0;
                    break;
            }
            psgCalAmp = psgCalAmp * scale;

            switch (iqPosition)
            {
                case 0:
                    // Load IQ DACS to max DAC amplitude on the I channel  
                    pQIVector = psgCalAmp + pOffset;
                    pQQVector = pOffset;
                    break;
                case 1:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = pQIVector;
                    break;
                case 2:
                    // Load IQ DACS to max DAC amplitude on the Q channel
                    pQIVector = pOffset;
                    pQQVector = psgCalAmp + pOffset;
                    break;
                case 3:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = -psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = psgCalAmp * sqrt2ov2 + pOffset;
                    break;
                case 4:
                    // Load IQ DACS to negative max DAC amplitude on the I channel
                    pQIVector = -psgCalAmp + pOffset;
                    pQQVector = pOffset;
                    break;
                case 5:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = -psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = pQIVector;
                    break;
                case 6:
                    // Load IQ DACS to negative max DAC amplitude on the Q channel
                    pQIVector = pOffset;
                    pQQVector = -psgCalAmp + pOffset;
                    break;
                case 7:
                    // Load IQ DACS to .707*DAC amplitude (prexisting and the prexisting value will be there since
                    // the DAC writes by point are ajunctive to one another.)
                    pQIVector = psgCalAmp * sqrt2ov2 + pOffset;
                    pQQVector = -psgCalAmp * sqrt2ov2 + pOffset;

                    break;
                case 8:
                    // Load IQ DACS back to zero
                    pQIVector = pOffset;
                    pQQVector = pOffset;
                    break;
                case 9:
                    // Load IQ DACS to 10 dB below max DAC amplitude on the I channel
                    pQIVector = psgCalAmp * 0.3162 + pOffset;
                    pQQVector = pOffset;
                    break;
                default:
                    throw new Exception("Invalid point passed into SlugUtilities.IqCirclePoint Algorithm");
            }
            // Round off to integers.
            pQIVector = Math.Round(pQIVector, 0);
            pQQVector = Math.Round(pQQVector, 0);

            if (calSource == "IQ MUX" || calSource == "IQ MUX I")
            {
                if (pQIVector == 0)
                {
                    i_polarity = 0;
                }
                else if (pQIVector < 0)
                {
                    i_polarity = 1;
                    pQIVector = -pQIVector; // Final DAC value shouldn't be negative.
                }
                else if (pQIVector > 0)
                {
                    i_polarity = 2;
                }

                if (pQQVector == 0)
                {
                    q_polarity = 0;
                }
                else if (pQQVector < 0)
                {
                    q_polarity = 1;
                    pQQVector = -pQQVector;
                }
                else if (pQQVector > 0)
                {
                    q_polarity = 2;
                }
                iDacLatch = "IQM: CAL_I_DAC";
                iPolarityLatch = "IQM: CAL_I_POL_SEL";
                qDacLatch = "IQM: CAL_Q_DAC";
                qPolarityLatch = "IQM: CAL_Q_POL_SEL";

                LatchWrite(iDacLatch, pQIVector);
                LatchWrite(iPolarityLatch, i_polarity);
                LatchWrite(qDacLatch, pQQVector);
                LatchWrite(qPolarityLatch, q_polarity);
            }

            if (delayTimeMsec > 0)
            {
                MiscUtils.sleep(delayTimeMsec);
            }
        }
    }
}
