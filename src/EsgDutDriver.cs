/*
 * Drives a signal generator over an IDirectIO link by writing and querying instrument command
 * strings, building on a shared base driver. Amplitude helpers turn named or numeric vernier
 * levels into dBm from installed option codes, frequency bands and modulation states read back
 * from the instrument. Digital-modulation setup relies on cached fields: DMSetModeStandard and the
 * personality setup methods record the current mode and standard, and DMFilterOptModeSet and
 * DMAppsArbChannelConfig read them to pick a command path, or park a setting until a matching
 * standard is active. ApplyDutState sends only the settings whose values differ from the cached
 * strings, and Preset or PowerOnPreset clear the caches so the next state is sent in full. The IQ
 * calibration methods run a long calibration and check the error queue; the factory variant then
 * copies the results to another flash folder and backs them up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.DutDrivers.SS
{
    // ReSharper disable UseObjectOrCollectionInitializer
    public class EsgDutDriver : EsgCompatibleDutBase
    {
        /// <summary>
        /// Hands the I/O channel to the base driver. All cached state fields start as empty
        /// strings, so the first ApplyDutState call sends every non-empty setting it receives.
        /// </summary>
        public EsgDutDriver(IDirectIO directIO)
            : base(directIO)
        { }

        #region Member Variables

        /// <summary>
        /// Cached copies of the last value applied for each ApplyDutState key. Comparing against
        /// them lets ApplyDutState skip settings already sent. An empty string means nothing is
        /// known, so any non-empty incoming value differs and is sent.
        /// </summary>
        private string mAlcState = "";
        private string mDMSourceState = "";
        /// <summary>
        /// Last channel optimisation value (ACP or EVM). DMSetFilter sends it again after every
        /// filter change.
        /// </summary>
        private string mDMChannelOpt = "";
        /// <summary>
        /// mDMStandardType and mDMModeType hold the standard and mode last chosen through
        /// DMSetModeStandard or the personality setup methods. DMSetModeState, DMFilterOptModeSet
        /// and DMAppsArbChannelConfig branch on them and fall to their default branches while they
        /// are empty.
        /// </summary>
        private string mDMStandardType = "";
        /// <summary>
        /// Channel setup parked by DMAppsArbChannelConfig when the current standard does not match
        /// it. SetupAppsArbPersonality replays it once a CDMA or WCDMA ARB standard is selected.
        /// </summary>
        private string mDMChannelSetup = "";
        private string mDMModeType = "";
        private string mBasebandFilterMode = "";
        private string mFreqSynthesisMode = "";
        private string mInternalRefState = "";
        #endregion Member Variables

        #region Driver Methods
        #region Methods: IFrequency interface

        /// <summary>
        /// The setting is ignored, so callers can invoke this unconditionally and no command
        /// reaches the instrument.
        /// </summary>
        public override void SetExternalReferenceInputBandwidth(string setting)
        {
            //ESG does not have this.
        }

        /// <summary>
        /// Read back from the instrument unless option UNJ is installed. ApplyDutState is the only
        /// caller shown, and it writes only 1 or 2.
        /// </summary>
        private int FrequencySynthesisMode
        {
            get
            {
                if (!OptionPresent("UNJ"))
                {
                    // The reply is parsed as an integer with the invariant culture, so a
                    // non-integer reply makes Convert throw FormatException.
                    return Convert.ToInt32(QueryDevice(":FREQuency:SYNThesis?"), CultureInfo.InvariantCulture);
                }
                else
                {
                    //If this ESG has the hardware frequency synthesis feature, it always uses mode 1.
                    return 1;
                }
            }
            set
            {
                //Only set this mode for ESGs without hardware frequency synthesis (UNJ).
                //ESG modules with UNJ only use one mode, and setting it will cause an instrument error.
                if (!OptionPresent("UNJ"))
                {
                    // The value is formatted as a plain integer; for example, 2 gives
                    // ':FREQuency:SYNThesis 2'.
                    WriteDevice(string.Format(":FREQuency:SYNThesis {0}", value));
                }
            }
        }

        #endregion Methods: IFrequency interface

        #region Methods: IAmplitude interface

        /// <summary>
        /// Sets the power-search reference to RMS before triggering a single search. It then blocks
        /// on OperationComplete, so the search has finished before the caller's next command.
        /// </summary>
        public override void AlcDoPowerSearch()
        {
            WriteDevice("pow:alc:sear:reference rms");
            WriteDevice("pow:alc:sear once");
            OperationComplete();
        }


        public override double AttenTripPoint_dBm
        {
            get
            {
                // The query is sent and its reply read in two separate calls. The reply is parsed
                // with the invariant culture, so '.' is read as the decimal separator.
                WriteDevice("DIAGnostic:BLOCk:ATTenuation:TRIP?");
                return Convert.ToDouble(ReadDevice(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Instrument state and frequency are ignored. The result depends only on the vernier
        /// string, the installed options and the live instrument state read by the other overload.
        /// </summary>
        public override double Vernier_dBm(string vernier, Dictionary<string, string> instrumentState, double frequency)
        {
            return Vernier_dBm(vernier);
        }

        /// <summary>
        /// Resolves a vernier to dBm in this order of precedence. Text containing 'dB' (any case)
        /// gives the number before it. Text containing 'DHI' gives a level chosen by which
        /// modulation is running. A plain number is returned as given. Anything else must be one of
        /// the named levels, matched case-sensitively, and unknown names throw
        /// NotImplementedException. Option flags are read once here and reused by every branch.
        /// </summary>
        public override double Vernier_dBm(string vernier)
        {
            bool isGnt = OptionPresent("GNT");
            bool is506 = OptionPresent("506");
            bool isUnb = OptionPresent("UNB");
            double amptDbm = 0;
            bool isNum = true;

            // Only tests whether the whole string parses. The numeric branch is tried after the
            // 'dB' and 'DHI' branches.
            try
            {
                Convert.ToDouble(vernier, CultureInfo.InvariantCulture);
            }
            catch
            {
                isNum = false;
            }

            if (vernier.ToUpper().Contains("DB"))
            {
                // Everything before the first 'DB' is parsed; for example, '-5dBm' becomes '-5',
                // which gives -5 dBm.
                string dbString = vernier.Substring(0, vernier.ToUpper().IndexOf("DB"));
                amptDbm = Convert.ToDouble(dbString, CultureInfo.InvariantCulture);
            }
            else if (vernier.ToUpper().Contains("DHI"))
            {
                // States are checked in this order: real-time custom, then TDMA real-time, then
                // any CDMA or WCDMA ARB state. If none is on, the DHI level stays 0 dBm.
                // TdmaRealTimeState and the ARB states query the instrument each time they are
                // read.
                if (RealTimeCustomState)
                {
                    // For example, custom real-time with UNB and 506 gives 8 - 3 = 5 dBm. Without
                    // UNB the level is 4 whether or not 506 is present.
                    amptDbm = 4;
                    if (isUnb)
                    {
                        amptDbm = 8;
                        if (is506) amptDbm -= 3;
                    }
                }
                else if (TdmaRealTimeState)
                {
                    amptDbm = 7;
                    if (isUnb && !is506)
                    {
                        amptDbm = 10;
                    }

                    // A 'DHI-n' suffix lowers the TDMA level by n dB. For example, 'DHI-3' with
                    // UNB and no 506 starts at 10 and gives 7. With neither UNB nor 506, the
                    // result is forced to -1 instead.
                    if (vernier.ToUpper().Contains("DHI-"))
                    {
                        string vernierStr = "";
                        // Takes everything after the first '-'; for example, 'DHI-2.5' gives
                        // '2.5'.
                        vernierStr = vernier.Substring(vernier.ToUpper().IndexOf("-") + 1, vernier.Length - (vernier.ToUpper().IndexOf("-") + 1));
                        if (isUnb || is506)
                        {
                            amptDbm -= Convert.ToDouble(vernierStr, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            amptDbm = -1;
                        }
                    }
                }
                else if (Is95ArbState || Cdma2000ArbState || WcdmaArbState)
                {
                    // The ARB level is 4 dBm, raised to 7 only when UNB is present without 506.
                    amptDbm = 4;
                    if (isUnb && !is506)
                    {
                        amptDbm = 7;
                    }
                }
            }
            else if (isNum)
            {
                amptDbm = Convert.ToDouble(vernier, CultureInfo.InvariantCulture);
            }
            else
            {
                // Named levels are matched exactly, so 'low' or 'HI' throw. Option 506 takes 3 dB
                // off each UNB value; for example, 'Mid' with UNB and 506 gives 5 - 3 = 2.
                switch (vernier)
                {
                    case "Low":
                        amptDbm = -2.5;
                        if (isUnb)
                        {
                            amptDbm = 2.5;
                            if (is506) amptDbm -= 3;
                        }
                        break;
                    case "Mid":
                        amptDbm = 0;
                        if (isUnb)
                        {
                            amptDbm = 5;
                            if (is506) amptDbm -= 3;
                        }
                        break;
                    case "Hi":
                        amptDbm = 2.5;
                        if (isUnb)
                        {
                            amptDbm = 7.5;
                            if (is506) amptDbm -= 3;
                        }
                        break;
                    case "XCalRef":
                        // XCalRef ignores UNB and 506; only GNT changes it.
                        amptDbm = -10;
                        if (isGnt) amptDbm = -15;
                        break;
                    case "LowMinus5":
                        // Recurses to get the Low value, so the AM adjustment for 'Low' below is
                        // already included. For example, with AM on and no UNB: -2.5 - 1 - 5 =
                        // -8.5.
                        amptDbm = Vernier_dBm("Low") - 5;
                        break;
                    case "LowMinus10":
                        amptDbm = Vernier_dBm("Low") - 10;
                        break;
                    case "MaxSpec":
                        // Uses the instrument's current frequency read through Frequency_MHz, not
                        // a value supplied by the caller.
                        amptDbm = AmplitudeMaxSpecPower_dBm(this.Frequency_MHz);
                        break;
                    case "MaxSpecMinus3":
                        // Same recursion pattern: the inner 'MaxSpec' call applies its own AM
                        // reduction. The outer check below matches only the exact names, so
                        // nothing is taken off twice.
                        amptDbm = Vernier_dBm("MaxSpec") - 3;
                        break;
                    default:
                        throw new NotImplementedException("This vernier level not implimented");
                }
            }

            //Factor in AM for clipping
            if (AMStateGet())
            {
                // Only the exact names 'MaxSpec' and 'Low' get AM headroom; dB and numeric
                // verniers are returned unchanged. For example, MaxSpec at 200 MHz with UNB and no
                // 506 gives 15 - 6 - 3 = 6 dBm.
                if (vernier == "MaxSpec")
                {
                    amptDbm -= 6;
                    if (this.Frequency_MHz <= 250) amptDbm -= 3;
                }
                if (vernier == "Low") amptDbm--;
            }

            return amptDbm;
        }

        /// <summary>
        /// Looks up the maximum specified power in frequency bands whose upper edges are inclusive;
        /// for example, exactly 250 MHz falls in the lowest band. There are three tables: UNB
        /// without 506, 506 with or without UNB, and neither option. Every branch assigns a value,
        /// so the -999 starting value is never returned.
        /// </summary>
        public override double AmplitudeMaxSpecPower_dBm(double freq_MHz)
        {
            double dBm = -999;

            bool is506 = OptionPresent("506");

            if (OptionPresent("UNB") && (!is506))
            // ESG with UNB and without 506 - max power is a function of frequency
            {
                // For example, 3500 MHz gives 13 dBm here, and anything above 6800 MHz gives 7.
                if (freq_MHz <= 250)
                {
                    dBm = 15;
                }
                else if (freq_MHz <= 1000)
                {
                    dBm = 17;
                }
                else if (freq_MHz <= 3000)
                {
                    dBm = 16;
                }
                else if (freq_MHz <= 4000)
                {
                    dBm = 13;
                }
                else if (freq_MHz <= 6000)
                {
                    dBm = 13;
                }
                else if (freq_MHz <= 6400)
                {
                    dBm = 13;
                }
                else if (freq_MHz <= 6800)
                {
                    dBm = 11;
                }
                else
                {
                    dBm = 7;
                }
            }
            else
            {
                if (is506)
                {
                    // For example, 2000 MHz gives 13 dBm, and anything above 3000 MHz gives 10.
                    if (freq_MHz <= 250)
                    {
                        dBm = 12;
                    }
                    else if (freq_MHz <= 1000)
                    {
                        dBm = 14;
                    }
                    else if (freq_MHz <= 3000)
                    {
                        dBm = 13;
                    }
                    else if (freq_MHz <= 4000)
                    {
                        dBm = 10;
                    }
                    else
                    {
                        dBm = 10;
                    }
                }
                else
                {
                    // For example, 2000 MHz gives 10 dBm, and anything above 3000 MHz gives 7.
                    if (freq_MHz <= 250)
                    {
                        dBm = 11;
                    }
                    else if (freq_MHz <= 1000)
                    {
                        dBm = 13;
                    }
                    else if (freq_MHz <= 3000)
                    {
                        dBm = 10;
                    }
                    else
                    {
                        dBm = 7;
                    }
                }
            }

            return dBm;
        }
        #endregion Methods: IAmplitude interface

        #region Methods: IInfo interface

        /// <summary>
        /// True only for one exact model string. When it is false, the real-time and ARB state
        /// properties below return false without querying the instrument.
        /// </summary>
        public override bool IsDigitalDut
        {
            get
            {
                return ModelNumber == "E4438C";
            }
        }
        #endregion Methods: IInfo interface

        public override void IQModulatorBiasOn()
        {
            // Only sends the command; no completion wait follows.
            WriteDevice("DIAG:POW:ALC:SEARCH:BIAS ON");
        }

        public override void AbusZeroNode()
        {
            // Wraps the node name in double quotes and ends the command with a semicolon.
            WriteDevice(string.Format("diag:bloc:abus \"{0}\";", "RF: REF_GND"));
        }

        private double AlcMin_dBm
        {
            get
            {
                // Fixed at -20 dBm; nothing is read from the instrument.
                return -20;
            }
        }

        #region Methods: grouping unknown

        /// <summary>
        /// Only 'AppsArb' is handled here; other modes go to the base class. Turning AppsArb on
        /// enables the ARB format that matches the cached standard; for example, 'Cdma2000Mobile'
        /// sets Cdma2000ArbState. With no cached standard, or one not listed, nothing is sent.
        /// </summary>
        public override void DMSetModeState(string modeType, bool state)
        {
            switch (modeType)
            {
                case "AppsArb":
                    if (state == true)
                    {
                        if (mDMStandardType != "")
                        {
                            switch (mDMStandardType)
                            {
                                case "CdmaBase":
                                case "CdmaMobile":
                                    Is95ArbState = true;
                                    break;

                                case "Cdma2000Base":
                                case "Cdma2000Mobile":
                                    Cdma2000ArbState = true;
                                    break;

                                case "Wcdma":
                                    WcdmaArbState = true;
                                    break;

                                case "Gsm":
                                case "Nadc":
                                case "Pdc":
                                case "Phs":
                                case "Tetra":
                                case "Dect":
                                case "Edge":
                                    ArbCustomState = true;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Each check reads the state before clearing it, so only formats reported
                        // as on are written off. The Is95, Cdma2000 and Wcdma getters return false
                        // without a query when their option is missing, so nothing is sent for
                        // those.
                        if (ArbCustomState) ArbCustomState = false;
                        if (Is95ArbState) Is95ArbState = false;
                        if (Cdma2000ArbState) Cdma2000ArbState = false;
                        if (WcdmaArbState) WcdmaArbState = false;
                    }
                    break;
                default:
                    base.DMSetModeState(modeType, state);
                    break;
            }
        }


        public override void DMSetModeStandard(string modeType, string standardType)
        {
            // Caches the mode and standard before delegating, so later DMSetFilter and
            // ApplyDutState calls route channel commands by the new standard.
            mDMModeType = modeType;
            mDMStandardType = standardType;
            base.DMSetModeStandard(modeType, standardType);
        }

        public override void DMSetModeStandard(string modeType, string standardType, bool burstState)
        {
            // Same caching as the two-argument overload, with the burst flag passed through.
            mDMModeType = modeType;
            mDMStandardType = standardType;
            base.DMSetModeStandard(modeType, standardType, burstState);
        }

        public override void DMSetFilter(string modeType, string filterType)
        {
            // After the base filter command, a cached ACP or EVM channel optimisation is sent
            // again through DMFilterOptModeSet, so the channel setting follows the filter change.
            base.DMSetFilter(modeType, filterType);
            if (mDMChannelOpt.ToUpper() == "ACP" || mDMChannelOpt.ToUpper() == "EVM")
            {
                DMFilterOptModeSet(mDMChannelOpt);
            }
        }

        public override void DMSetFilter(string modeType, string filterType, string standardType)
        {
            // Sends the cached channel optimisation again, as the two-argument overload does.
            base.DMSetFilter(modeType, filterType, standardType);
            if (mDMChannelOpt.ToUpper() == "ACP" || mDMChannelOpt.ToUpper() == "EVM")
            {
                DMFilterOptModeSet(mDMChannelOpt);
            }
        }


        protected override void SetupAppsArbPersonality(string standardType)
        {
            // The cache is updated before the switch so that DMAppsArbChannelConfig compares
            // against the new standard. TDMA-style standards select the ARB setup directly by
            // name. CDMA and WCDMA standards replay the parked mDMChannelSetup; an empty cache
            // matches no setup and sends nothing. Unknown standards are logged, and
            // OperationComplete still runs.
            mDMStandardType = standardType;
            switch (standardType.Trim())
            {
                case "Dect":
                case "Edge":
                case "Gsm":
                case "Nadc":
                case "Pdc":
                case "Phs":
                case "Tetra":
                    WriteDevice(":RADio:DMODulation:ARB:SETup " + standardType);
                    break;

                case "Wcdma":
                case "CdmaBase":
                case "CdmaMobile":
                case "Cdma2000Base":
                case "Cdma2000Mobile":
                    DMAppsArbChannelConfig(mDMChannelSetup);
                    break;

                default:
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, "standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "SetupAppsArbPersonality");
                    break;
            }
            OperationComplete();
        }

        protected override void SetupAppsRtPersonality(string standardType, bool burstState)
        {
            // Each real-time standard follows the same order: format off, burst off, an optional
            // burst with a PN23 traffic slot, the filter, then format on. This way the format is
            // enabled only after its settings are in place. Setting mDMStandardType first lets the
            // channel-optimisation step inside DMSetFilter address the new standard.
            mDMStandardType = standardType;
            switch (standardType.Trim())
            {
                case "Tetra":
                    WriteDevice(":RADio:TETRA:STATe OFF");
                    WriteDevice(":RADio:TETRA:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:TETRA:BURSt:STATe ON");
                        WriteDevice(":RADio:TETRA:FRAME:SLOT1 UNORMAL");
                        WriteDevice(":RADio:TETRA:FRAME:SLOT1:UNORMAL PN23");
                        WriteDevice(":RADio:TETRA:FRAME:SLOT1:STATe ON");
                    }
                    // When the cached mode is 'AppsRt', DMSetFilter also sends a cached ACP or EVM
                    // setting as ':RADio:Tetra:CHANnel ...'.
                    DMSetFilter("AppsRt", "Rnyquist", standardType);
                    WriteDevice(":RADio:TETRA:STATe ON");
                    break;

                case "Wcdma":
                    WriteDevice(":RADio:WCDMa:TGPP:STATe OFF");
                    // WCDMA has no burst option here. The downlink is chosen, every listed control
                    // channel is turned off, and only DPCH1 is left on.
                    WriteDevice(":RADio:WCDMa:TGPP:LINk DOWN");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:PCCPCh:STATe OFF");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:CPICh:STATe OFF");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:PICh:STATe OFF");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:PSCh:STATe OFF");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:SSCh:STATe OFF");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:DPCH2:STATe OFF");
                    WriteDevice(":RADio:WCDMa:TGPP:DLINk:DPCH1:STATe ON");
                    DMSetFilter("AppsRt", "Rnyquist", standardType);
                    WriteDevice(":RADio:WCDMa:TGPP:STATe ON");
                    break;

                case "Pdc":
                    WriteDevice(":RADio:PDC:STATe OFF");
                    WriteDevice(":RADio:PDC:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:PDC:BURSt:STATe ON");
                        WriteDevice(":RADio:PDC:SLOT0 UTCH");
                        WriteDevice(":RADio:PDC:SLOT0:UTCH PN23");
                        WriteDevice(":RADio:PDC:SLOT0:STATe ON");
                    }
                    DMSetFilter("AppsRt", "Rnyquist", standardType);
                    WriteDevice(":RADio:PDC:STATe ON");
                    break;

                case "Nadc":
                    WriteDevice(":RADio:NADC:STATe OFF");
                    WriteDevice(":RADio:NADC:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:NADC:BURSt:STATe ON");
                        WriteDevice(":RADio:NADC:SLOT1 UTCH");
                        WriteDevice(":RADio:NADC:SLOT1:UTCH PN23");
                        WriteDevice(":RADio:NADC:SLOT1:STATe ON");
                    }
                    DMSetFilter("AppsRt", "Rnyquist", standardType);
                    WriteDevice(":RADio:NADC:STATe ON");
                    break;

                case "Phs":
                    WriteDevice(":RADio:PHS:STATe OFF");
                    WriteDevice(":RADio:PHS:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:PHS:BURSt:STATe ON");
                        WriteDevice(":RADio:PHS:ULINK:SLOT1 TCH");
                        WriteDevice(":RADio:PHS:ULINK:SLOT1:TCH PN23");
                        WriteDevice(":RADio:PHS:ULINK:SLOT1:STATe ON");
                    }
                    DMSetFilter("AppsRt", "Rnyquist", standardType);
                    WriteDevice(":RADio:PHS:STATe ON");
                    break;

                case "Dect":
                    WriteDevice(":RADio:DECT:STATe OFF");
                    WriteDevice(":RADio:DECT:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:DECT:BURSt:STATe ON");
                        WriteDevice(":RADio:DECT:RFPart:SLOT0:STATe OFF");
                        WriteDevice(":RADio:DECT:PPart:SLOT0:TRAFFIC PN23");
                        WriteDevice(":RADio:DECT:PPart:SLOT0:STATe ON");
                    }
                    // DECT and GSM use a Gaussian filter and EDGE uses its own; the other
                    // real-time standards use root Nyquist.
                    DMSetFilter("AppsRt", "Gaussian", standardType);
                    WriteDevice(":RADio:DECT:STATe ON");
                    break;

                case "Edge":
                    WriteDevice(":RADio:EDGE:STATe OFF");
                    WriteDevice(":RADio:EDGE:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:EDGE:BURSt:STATe ON");
                        WriteDevice(":RADio:EDGE:SLOT0 NORMAL");
                        WriteDevice(":RADio:EDGE:SLOT0:NORMAL:ENCR PN23");
                        WriteDevice(":RADio:EDGE:SLOT0:STATe ON");
                    }
                    DMSetFilter("AppsRt", "Edge", standardType);
                    WriteDevice(":RADio:EDGE:STATe ON");
                    break;

                case "Gsm":
                    WriteDevice(":RADio:GSM:STATe OFF");
                    WriteDevice(":RADio:GSM:BURSt:STATe OFF");
                    if (burstState)
                    {
                        WriteDevice(":RADio:GSM:BURSt:STATe ON");
                        WriteDevice(":RADio:GSM:SLOT0 NORMAL");
                        WriteDevice(":RADio:GSM:SLOT0:NORMAL:ENCR PN23");
                        WriteDevice(":RADio:GSM:SLOT0:STATe ON");
                    }
                    DMSetFilter("AppsRt", "Gaussian", standardType);
                    WriteDevice(":RADio:GSM:STATe ON");
                    break;

                default:
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, "standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "SetupAppsRtPersonality");
                    break;
            }
            // Runs even after an unknown standard was logged, so the call always waits for
            // completion before returning.
            OperationComplete();
        }


        private bool TdmaRealTimeState
        {
            get
            {
                // True when any of seven TDMA real-time formats reports state '1'. The OR chain
                // stops at the first match, so up to seven queries are sent. Without the digital
                // model and option 402, no query is made.
                if (IsDigitalDut && OptionPresent("402"))
                {
                    return QueryDevice("RADio:TETRA:STATe?") == "1"
                        || QueryDevice("RADio:DECT:STATe?") == "1"
                        || QueryDevice("RADio:NADC:STATe?") == "1"
                        || QueryDevice("RADio:EDGE:STATe?") == "1"
                        || QueryDevice("RADio:GSM:STATe?") == "1"
                        || QueryDevice("RADio:PDC:STATe?") == "1"
                        || QueryDevice("RADio:PHS:STATe?") == "1";
                }
                else
                {
                    return false;
                }
            }

        }

        private bool WcdmaArbState
        {
            get
            {

                // The getter reports the WCDMA ARB state only when the digital model has option
                // 400; otherwise it returns false without a query. The setter writes 1 or 0
                // unconditionally.
                if (IsDigitalDut && OptionPresent("400"))
                {
                    return QueryDevice(":RADio:WCDMA:TGPP:ARB:STATe?") == "1";
                }
                else
                {
                    return false;
                }

            }
            set
            {
                WriteDevice(string.Format(":RADio:WCDMA:TGPP:ARB:STATe {0}", value ? 1 : 0));
            }
        }

        private bool Is95ArbState
        {
            get
            {
                // Same pattern as WcdmaArbState, gated on option 401, which Cdma2000ArbState also
                // uses.
                if (IsDigitalDut && OptionPresent("401"))
                {
                    return QueryDevice(":RADio:CDMA:ARB:STATe?") == "1";
                }
                else
                {
                    return false;
                }
            }
            set
            {
                WriteDevice(string.Format(":RADio:CDMA:ARB:STATe {0}", value ? 1 : 0));
            }
        }

        private bool Cdma2000ArbState
        {
            get
            {
                if (IsDigitalDut && OptionPresent("401"))
                {
                    return QueryDevice(":RADio:CDMA2000:ARB:STATe?") == "1";
                }
                else
                {
                    return false;
                }
            }
            set
            {
                WriteDevice(string.Format(":RADio:CDMA2000:ARB:STATe {0}", value ? 1 : 0));
            }
        }

        /// <summary>
        /// String values that DMFilterOptModeSet acts on; the class is abstract and holds only
        /// constants.
        /// </summary>
        public abstract class DMChannelOptimization
        {
            public const string Acp = "ACP";
            public const string Evm = "EVM";
        }

        /// <summary>
        /// Channel setups for the CdmaBase and CdmaMobile ARB path. DMAppsArbChannelConfig has a
        /// case for every value except MCARRIER, which falls to its default branch and is only
        /// cached.
        /// </summary>
        public abstract class CdmaOneArbChannelSetup
        {
            public const string Fwd9 = "FWD9";
            public const string Fwd32 = "FWD32";
            public const string Fwd64 = "FWD64";
            public const string Pilot = "PILOT";
            public const string Reverse = "REVERSE";
            public const string MCarrier = "MCARRIER";
        }

        /// <summary>
        /// Of these, only S3DPILOT, S3MPILOT and S3PILOT have cases in DMAppsArbChannelConfig; the
        /// others are only cached there.
        /// </summary>
        public abstract class Cdma2000ArbChannelSetup
        {
            public const string S1Pilot = "S1PILOT";
            public const string S3Pilot = "S3PILOT";
            public const string S15Chan = "S15CHAN";
            public const string S18Chan = "S18CHAN";
            public const string S35Chan = "S35CHAN";
            public const string S3DPilot = "S3DPILOT";
            public const string S3MPilot = "S3MPILOT";
            public const string S19Chan = "S19CHAN";
            public const string S3D9Chan = "S3D9CHAN";
            public const string S3M9Chan = "S3M9CHAN";
            public const string MCarrier = "MCARRIER";
        }

        /// <summary>
        /// Every value except MCARRIER has a case in the WCDMA branch of DMAppsArbChannelConfig.
        /// </summary>
        public abstract class WcdmaArbChannelSetup
        {
            public const string Dpch1 = "DPCH1";
            public const string Dpch3 = "DPCH3";
            public const string Ppsch = "PPSCH";
            public const string Ppdpch1 = "PPDPCH1";
            public const string Ppdpch3 = "PPDPCH3";
            public const string MCarrier = "MCARRIER";
        }

        /// <summary>
        /// Sends an ACP or EVM channel optimisation down the command path chosen by the cached mode
        /// and standard; other values are ignored entirely. The value is matched case-insensitively
        /// but sent in the caller's case. When no path matches, it is stored in mDMChannelOpt
        /// instead, so DMSetFilter can send it once a matching standard is set up. Successful
        /// writes leave the cache unchanged.
        /// </summary>
        private void DMFilterOptModeSet(string channelOpt)
        {
            if (channelOpt.ToUpper() == "ACP" || channelOpt.ToUpper() == "EVM")
            {
                // ReSharper disable once SwitchStatementMissingSomeCases
                switch (mDMModeType)
                {
                    case "AppsArb":
                        switch (mDMStandardType)
                        {
                            case "Wcdma":
                                WriteDevice(":RADio:WCDMa:TGPP:ARB:FILTer:CHANnel " + channelOpt);
                                break;

                            case "CdmaBase":
                            case "CdmaMobile":
                                WriteDevice(":RADio:CDMA:ARB:FILTer:CHANnel " + channelOpt);
                                break;

                            case "Cdma2000Base":
                            case "Cdma2000Mobile":
                                WriteDevice(":RADio:CDMA2000:ARB:FILTer:CHANnel " + channelOpt);
                                break;

                            case "Dect":
                            case "Edge":
                            case "Gsm":
                            case "Nadc":
                            case "Pdc":
                            case "Phs":
                            case "Tetra":
                                WriteDevice(":RADio:DMODulation:ARB:FILTer:CHANnel " + channelOpt);
                                break;

                            default:
                                this.mDMChannelOpt = channelOpt;
                                break;
                        }
                        break;

                    case "AppsRt":
                        switch (mDMStandardType)
                        {
                            case "Dect":
                            case "Edge":
                            case "Gsm":
                            case "Nadc":
                            case "Pdc":
                            case "Phs":
                            case "Tetra":
                                // The standard name is inserted as cached; for example, 'Gsm' with
                                // 'ACP' gives ':RADio:Gsm:CHANnel ACP'.
                                WriteDevice(string.Format(":RADio:{0}:CHANnel {1}", mDMStandardType, channelOpt));
                                break;

                            default:
                                this.mDMChannelOpt = channelOpt;
                                break;
                        }
                        break;

                    default:
                        this.mDMChannelOpt = channelOpt;
                        break;
                }
            }
        }

        /// <summary>
        /// Applies a channel setup only when the cached standard matches the setup's family. In
        /// that case the ARB format is switched off, the setup is written, the format is switched
        /// back on, and the call waits for completion. On a mismatch the setup is parked in
        /// mDMChannelSetup for SetupAppsArbPersonality to replay. Matching is case-insensitive, but
        /// the command carries the caller's text; for example, 'Fwd9' with 'CdmaBase' sends
        /// ':RADio:CDMA:ARB:SETUP Fwd9'.
        /// </summary>
        private void DMAppsArbChannelConfig(string channelSetup)
        {
            switch (channelSetup.ToUpper())
            {
                case "DPCH1":
                case "DPCH3":
                case "PPSCH":
                case "PPDPCH1":
                case "PPDPCH3":
                    if (mDMStandardType == "Wcdma")
                    {
                        WcdmaArbState = false;
                        WriteDevice(":RADio:WCDMA:TGPP:ARB:LINK:DOWN:SETUP " + channelSetup);
                        WcdmaArbState = true;
                        OperationComplete();
                    }
                    else
                    {
                        mDMChannelSetup = channelSetup;
                    }

                    break;

                case "PILOT":
                case "REVERSE":
                case "FWD9":
                case "FWD32":
                case "FWD64":
                    if (mDMStandardType == "CdmaBase" || mDMStandardType == "CdmaMobile")
                    {
                        Is95ArbState = false;
                        WriteDevice(":RADio:CDMA:ARB:SETUP " + channelSetup);
                        Is95ArbState = true;
                        OperationComplete();
                    }
                    else
                    {
                        mDMChannelSetup = channelSetup;
                    }

                    break;

                case "S3DPILOT":
                case "S3MPILOT":
                    // Forward-link setups require the base standard, and the link direction is
                    // written before the setup. S3PILOT below uses the reverse link and requires
                    // the mobile standard.
                    if (mDMStandardType == "Cdma2000Base")
                    {
                        Cdma2000ArbState = false;
                        WriteDevice(":RADio:CDMA2000:ARB:LINk FORWARD");
                        WriteDevice(":RADio:CDMA2000:ARB:LINk:FORWARD:SETUP " + channelSetup);
                        Cdma2000ArbState = true;
                        OperationComplete();
                    }
                    else
                    {
                        mDMChannelSetup = channelSetup;
                    }

                    break;

                case "S3PILOT":
                    if (mDMStandardType == "Cdma2000Mobile")
                    {
                        Cdma2000ArbState = false;
                        WriteDevice(":RADio:CDMA2000:ARB:LINk REVERSE");
                        WriteDevice(":RADio:CDMA2000:ARB:LINk:REVERSE:SETUP " + channelSetup);
                        Cdma2000ArbState = true;
                        OperationComplete();
                    }
                    else
                    {
                        mDMChannelSetup = channelSetup;
                    }

                    break;

                default:
                    mDMChannelSetup = channelSetup;
                    break;
            }
        }

        /// <summary>
        /// Maps a filter-mode name, trimmed and matched case-insensitively, to one command; both 40
        /// MHz spellings give 40e6. Unknown names are logged and nothing is sent.
        /// </summary>
        private void DMBasebandFilterMode(string basebandFilterMode)
        {
            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (basebandFilterMode.Trim().ToUpper())
            {
                case "AUTO":
                    WriteDevice(":SOURCE:DM:BBFILTER:AUTO ON");
                    break;

                case "THROUGH":
                    WriteDevice(":SOURCE:DM:BBFILTER THROUGH");
                    break;

                case "PATH40MHZ":
                case "PATH40000MHZ":
                    WriteDevice(":SOURCE:DM:BBFILTER 40e6");
                    break;

                case "PATH2100KHZ":
                    WriteDevice(":SOURCE:DM:BBFILTER 2.1e6");
                    break;

                default:
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, "basebandFilterMode: " + basebandFilterMode + " not found." + Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "DMBasebandFilterMode");
                    break;
            }
        }

        public override bool IQCalFull()
        {
            // The budget is 360000 ms. The method sleeps for the whole budget, then waits up to
            // the same amount again for completion.
            double iqTimeout = 360000;
            bool passFlag = true;
            string errorMessage = "";

            try
            {
                WriteDevice("*CLS");
                WriteDevice("CAL:IQ:FULL");
                this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, "*Executing Full IQ Calibration ...", iqTimeout);
                MiscUtils.sleep((int)iqTimeout);
                if (!OperationComplete((int)iqTimeout))
                {
                    throw new Exception("Full IQ Calibration timed out after 12 minutes!");
                }
            }
            catch (Exception ex)
            {
                passFlag = false;
                this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, ex.Message);
            }
            finally
            {
                this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, "Full IQ Calibration Complete.");
                // The finally block reads the error queue whether or not the try succeeded. Error
                // text containing '517' marks a failure; any other text is logged and the queue is
                // cleared.
                errorMessage = GetError();
                if (errorMessage.Contains("517"))
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, "The Full IQ Calibration failed." + Environment.NewLine +
                    "In class: {0} method: {1}", this.GetType().Name, "IqCalFull");
                    passFlag = false;
                }
                else
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, errorMessage);
                    ClearErrorQueue();
                }
            }
            return passFlag;
        }

        public override bool IQCalFactory()
        {
            // Uses the same calibration timing and error handling as IQCalFull. Only on a pass are
            // the results copied and backed up. Exceptions in that stage are not caught here and
            // reach the caller, and the finally block still relocks the file system.
            double iqTimeout = 360000;
            bool passFlag = true;
            string errorMessage = "";
            string errorMessageFactory = "";
            string errorMessageBackup = "";

            try
            {
                CalArrayRestore();//This comvoluted method is used to avoid a command timeout that will occur with a fresh IQ Cal
                WriteDevice("*CLS");
                WriteDevice("CAL:IQ:FULL");
                this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, "*Executing Factory IQ Calibration ...", iqTimeout);
                MiscUtils.sleep((int)iqTimeout);
                if (!OperationComplete((int)iqTimeout))
                {
                    throw new Exception("Factory IQ Calibration timed out after 12 minutes!");
                }
            }
            catch (Exception ex)
            {
                passFlag = false;
                this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, ex.Message);
            }
            finally
            {
                this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, "Factory IQ Calibration Complete.");
                errorMessage = GetError();
                if (errorMessage.Contains("517"))
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, "The Factory IQ Calibration failed." +
                    Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "IqCalFactory");
                    passFlag = false;
                }
                else
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, errorMessage);
                    ClearErrorQueue();
                }
            }
            if (passFlag)//save Factory IQ Cal to NVRAM
            {
                string fileListString = "";
                List<String> fileList;
                List<String> backupList = new List<string>();
                int fileListInt;
                FileSystemUnlock();
                try
                {
                    // The catalog reply is split on commas and its first two fields are dropped.
                    // Index 1 is removed before index 0 so the first removal does not shift the
                    // second; for example, a five-field reply leaves its last three fields. A
                    // reply with fewer than two fields makes RemoveAt throw.
                    fileListString = QueryDevice("mmem:cat? '/vol/flash/iq cal'");
                    fileList = new List<String>(fileListString.Split(',').ToList());
                    fileList.RemoveAt(1); //Remove path name
                    fileList.RemoveAt(0);  //Remove fre memory string
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, "Storing the Factory IQ Calibration to module NVRAM.");
                    foreach (string filename in fileList)
                    {
                        // Skips 'UNKN' entries and any field that parses as an integer, so only
                        // the remaining names are copied into /vol/flash/cal.
                        if (filename != "UNKN" && !int.TryParse(filename, out fileListInt))
                        {
                            this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, filename);
                            FileCopy("/vol/flash/iq cal/" + filename, "/vol/flash/cal/" + filename);
                        }
                    }
                    errorMessageFactory = GetError();
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, errorMessageFactory);

                    FileSystemBackup();
                    // The backup uses half the budget, 180000 ms, both for the sleep and for the
                    // completion wait.
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Minimal, "*Backup Module NVRAM ...", iqTimeout / 2);
                    MiscUtils.sleep((int)(iqTimeout / 2));
                    if (!OperationComplete((int)iqTimeout / 2))
                    {
                        throw new Exception("Factory IQ Calibration backup timed out after 6 minutes!");
                    }
                    errorMessageBackup = GetError();
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Errors, errorMessageBackup);
                }
                finally
                {
                    // Runs even when the copy or backup throws, so the file system is relocked
                    // before the exception leaves the method.
                    FileSystemLock();
                }
            }
            return passFlag;
        }

        #endregion Methods: grouping unknown
        #region Methods: IDutDriver interface

        /// <summary>
        /// Clears locally cached DUT state variables so all state settings can be pushed to the DUT
        /// </summary>
        private void ClearLocalCachedVariables()
        {
            //Clear all the local cached variables.
            mAlcState = "";
            // After this reset, an incoming value of '' still equals the cache and is skipped by
            // ApplyDutState, while any other value is sent.
            mDMSourceState = "";
            mDMChannelOpt = "";
            mDMStandardType = "";
            mDMChannelSetup = "";
            mDMModeType = "";
            mBasebandFilterMode = "";
            mFreqSynthesisMode = "";
            mInternalRefState = "";
        }

        /// <summary>
        /// Configures the instrument to the state specified in the state argument.
        /// </summary>
        /// <param name="state">Requested state.</param>
        /// <exception cref="InstrumentDriverException">Thrown in case of a driver error.</exception>
        public override void ApplyDutState(Dictionary<string, string> state)
        {
            // Each value is compared to its cache as an exact, case-sensitive string, so 'ON' and
            // 'True' count as different. The keys handled here are removed even when their value
            // matches the cache. Any failure, including a device error, is rethrown wrapped in a
            // plain Exception.
            try
            {
                //Remove items from the state variable, so we don't muck with them later
                String value;
                if (state.TryGetValue("AlcState", out value))
                {
                    state.Remove("AlcState");
                    if (mAlcState != value)
                    {
                        if (value.ToUpper() == "TRUE" || value.ToUpper() == "ON")
                        {
                            // The AlcState setter stores 'True' or 'False', not the raw text. A
                            // repeated 'ON' therefore differs from the cache on the next call and
                            // is sent again.
                            AlcState = true;
                        }
                        else
                        {
                            AlcState = false;
                        }
                    }
                }
                if (state.TryGetValue("DmSourceState", out value))
                {
                    state.Remove("DmSourceState");
                    if (mDMSourceState != value)
                    {
                        // mDMSourceState is not updated here, so any non-empty value is sent on
                        // every call.
                        DMSource = value;
                    }
                }
                if (state.TryGetValue("DmChannelOpt", out value))
                {
                    state.Remove("DmChannelOpt");
                    if (mDMChannelOpt != value)
                    {
                        // DMFilterOptModeSet ignores values other than ACP and EVM, but the cache
                        // below is still updated, so such a value is not retried.
                        DMFilterOptModeSet(value);
                    }
                    mDMChannelOpt = value;
                }
                if (state.TryGetValue("ChannelSetup", out value))
                {
                    state.Remove("ChannelSetup");
                    if (mDMChannelSetup != value)
                    {
                        // A setup that does not match the current standard is parked by
                        // DMAppsArbChannelConfig. Caching it here as well means the same value is
                        // skipped next time, leaving the replay to SetupAppsArbPersonality.
                        DMAppsArbChannelConfig(value);
                    }

                    mDMChannelSetup = value;
                }
                if (state.TryGetValue("BasebandFilterMode", out value))
                {
                    state.Remove("BasebandFilterMode");
                    if (mBasebandFilterMode != value)
                    {
                        DMBasebandFilterMode(value);
                    }
                    mBasebandFilterMode = value;
                }

                if (state.TryGetValue("SynthesisMode", out value))
                {
                    state.Remove("SynthesisMode");

                    if (mFreqSynthesisMode != value)
                    {
                        // Only 'SYNTHESIS1' and 'SYNTHESIS2', in any case, reach the instrument;
                        // other values are cached without a command.
                        if (value.ToUpper() == "SYNTHESIS1") FrequencySynthesisMode = 1;
                        if (value.ToUpper() == "SYNTHESIS2") FrequencySynthesisMode = 2;
                    }
                    mFreqSynthesisMode = value;
                }

                if (state.TryGetValue("InternalRefState", out value))
                {
                    state.Remove("InternalRefState");

                    if (mInternalRefState != value)
                    {
                        //Always use internal reference clock.
                        if ((value.ToUpper() == "TRUE") || (value.ToUpper() == "ON"))
                        {
                            // Values other than true or on send nothing but are still cached.
                            FrequencyInternalReferenceState = true;
                        }
                    }
                    mInternalRefState = value;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not parse the DUT state.", ex);
            }
        }

        #endregion Methods: IDutDriver interface
        #endregion Driver Methods

        #region Overidden Driver Methods

        public override void PowerOnPreset()
        {
            // The base preset runs first. Clearing the caches afterwards means the next
            // ApplyDutState sends every non-empty setting rather than trusting values cached
            // before the preset.
            base.PowerOnPreset();
            ClearLocalCachedVariables();
        }

        public override void Preset()
        {
            // Clears the caches after the base preset, as PowerOnPreset does.
            base.Preset();
            ClearLocalCachedVariables();
        }

        public override bool AlcOpenState
        {
            get { return base.AlcOpenState; }
            set
            {
                // An open loop is recorded as ALC off: true stores 'False' in mAlcState, so the
                // AlcState comparison in ApplyDutState matches this state.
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


        [Obsolete("Use 'ModuleVuf' method for ESG.  HWID does not exist with ESG header description.")]
        public string ModuleHWID(string moduleName)
        {
            // Forwards to ModuleVuf, so it returns the same result as ModuleOFRev.
            return ModuleVuf(moduleName);
        }

        [Obsolete("Use 'ModuleVuf' method for ESG.  OF Rev does not exist with ESG header description.")]
        public string ModuleOFRev(string moduleName)
        {
            return ModuleVuf(moduleName);
        }

        #endregion Overidden Driver Methods
    }
}
