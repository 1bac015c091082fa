using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.DutDrivers.SS {
  /// <summary>
  /// Base for drivers that speak the ESG-style command set over the IDirectIO link. The nested
  /// classes below only hold string constants; most values are sent verbatim inside commands, so
  /// changing one changes what the instrument receives.
  /// </summary>
  public abstract class EsgCompatibleDutBase : DutBase{
    /// <summary>
    /// Instantiate a new EsgCompatibleDutBase
    /// </summary>
    /// <param name="directIO">A directIo object connected to an ESG which belongs to the EsgCompatibleDutBase object.</param>
    public EsgCompatibleDutBase (IDirectIO directIO) : base (directIO) { }
    #region Constants
    /// <summary>
    /// These are C# const fields, so their values are compiled into every assembly that uses them.
    /// Changing one requires rebuilding those callers.
    /// </summary>
    public abstract class IQAutoAttenConfigType {
      public const string Default = "Default";
      public const string Auto = "Auto";
      public const string Manual = "Manual";
    }

    /// <summary>
    /// DualArb is accepted by DMSetModeState only; the DMSetModeStandard, DMSetFilter and
    /// DMSetFormat switches log it as not found.
    /// </summary>
    public abstract class DMModeType {
      public const string DualArb = "DualArb";
      public const string CustomArb = "CustomArb";
      public const string AppsRt = "AppsRt";
      public const string CustomRt = "CustomRt";
      public const string AppsArb = "AppsArb";
    }

    public abstract class DMSourceType {
      public const string Int = "Int";
      public const string Ext = "Ext";
      public const string Bbg1 = "Bbg1";
      public const string Bbg2 = "Bbg2";
      public const string Bbg3 = "Bbg3";
      public const string Bbg4 = "Bbg4";
    }

    /// <summary>
    /// The Is95Eq, Is95Mod and Is95ModEq values are translated to IS95_EQ, IS95_MOD and IS95_MOD_EQ
    /// by DMSetFilter. The others are sent as written here.
    /// </summary>
    public abstract class DMFilterType {
      public const string Rnyquist = "Rnyquist";
      public const string Nyquist = "Nyquist";
      public const string Gaussian = "Gaussian";
      public const string Rectangle = "Rectangle";
      public const string Is95 = "Is95";
      public const string Is95Eq = "Is95Eq";
      public const string Is95Mod = "Is95Mod";
      public const string Is95ModEq = "Is95ModEq";
      public const string Wcdma = "Wcdma";
      public const string Ac4fm = "Ac4fm";
      public const string Edge = "Edge";
    }

    /// <summary>
    /// Qam4 is declared here but is not in the DMSetFormat lists, so passing it logs an error and
    /// sends nothing.
    /// </summary>
    public abstract class DMFormatType {
      public const string Bpsk = "Bpsk";
      public const string Qpsk = "Qpsk";
      public const string Is95Qpsk = "Is95Qpsk";
      public const string GrayQpsk = "GrayQpsk";
      public const string Oqpsk = "Oqpsk";
      public const string Is95Oqpsk = "Is95Oqpsk";
      public const string P4Dqpsk = "P4Dqpsk";
      public const string Psk8 = "Psk8";
      public const string Psk16 = "Psk16";
      public const string D8psk = "D8psk";
      public const string Edge = "Edge";
      public const string Msk = "Msk";
      public const string Fsk2 = "Fsk2";
      public const string Fsk4 = "Fsk4";
      public const string Fsk8 = "Fsk8";
      public const string Fsk16 = "Fsk16";
      public const string C4fm = "C4fm";
      public const string Qam4 = "Qam4";
      public const string Qam16 = "Qam16";
      public const string Qam32 = "Qam32";
      public const string Qam64 = "Qam64";
      public const string Qam128 = "Qam128";
      public const string Qam256 = "Qam256";
    }

    /// <summary>
    /// The set of standards associated with the dual arb modulation.
    /// </summary>
    public abstract class DMStandardType {
      // Constants pertaining to AppsRt specifically
      #region Constants
      public const string Gsm = "Gsm";
      public const string Nadc = "Nadc";
      public const string Pdc = "Pdc";
      public const string Phs = "Phs";
      public const string Dect = "Dect";
      // Constants pertaining to AppsArb specifically
      public const string Ac4fm = "Ac4fm";
      public const string Acqpsk = "Acqpsk";
      /// <summary>
      /// CdmaOne and Cdma2000 are nested so callers write DMStandardType.Cdma2000.Base. The two
      /// links differ only in the value sent by SetupAppsArbPersonality.
      /// </summary>
      public abstract class CdmaOne {
        public const string Base = "CdmaBase";
        public const string Mobile = "CdmaMobile";
      }
      public const string Cdpd = "Cdpd";
      public abstract class Cdma2000 {
        public const string Base = "Cdma2000Base";
        public const string Mobile = "Cdma2000Mobile";
      }
      public const string Pwt = "Pwt";
      public const string Edge = "Edge";
      public const string Tetra = "Tetra";
      public const string Wcdma = "Wcdma";
      #endregion
    }

    /// <summary>
    /// SetExternalReferenceInputBandwidth matches these with case, then sends them uppercased, for
    /// example "ROSC:BAND:EXT MIN".
    /// </summary>
    public abstract class ExtRefInputBwType { 
      public const string Min = "Min";
      public const string Max = "Max";
      public const string Def = "Def";
    }

    public abstract class AMPathType {
      public const string AM = "AM";
      public const string AM1 = "AM1";
      public const string AM2 = "AM2";
      }

    public abstract class AMModeType {
      public const string Deep = "Deep";
      public const string Normal = "Normal";
     }

    public abstract class AnalogModulationSourceType {
      public const string Int = "Int";
      public const string Ext1 = "Ext1";
      public const string Ext2 = "Ext2";
    }

    public abstract class CouplingType {
      public const string AC = "AC";
      public const string DC = "DC";
    }

    public abstract class FMPathType {
      public const string FM = "FM";
      public const string FM1 = "FM1";
      public const string FM2 = "FM2";
    }

    public abstract class PMPathType {
      public const string PM = "PM";
      public const string PM1 = "PM1";
      public const string PM2 = "PM2";
    }

    public abstract class PMBandwidthType {
      public const string Normal = "Normal";
      public const string High = "High";
    }


    public abstract class VernierLevel {
      public const string Low = "Low";
      public const string Mid = "Mid";
      public const string Hi = "Hi";
      public const string MaxSpec = "MaxSpec";
      public const string LowMinus5 = "LowMinus5";
      public const string LowMinus10 = "LowMinus10";
      public const string XCalRef = "XCalRef";
      public const string Max = "Max";
      public const string MaxSpecMinus3 = "MaxSpecMinus3";
    }


    /// <summary>
    /// Unlike most sets here, these are already the instrument's tokens (uppercase).
    /// FrequencyInternalReferenceState only reads back "INT" as true.
    /// </summary>
    public abstract class ReferenceOscillatorSource {
      public const string Auto = "AUTO";
      public const string Int = "INT";
      public const string Ext = "EXT";
      public const string Bbg = "BBG";
      public const string Sync = "SYNC";
    }


    public abstract class ModulationSourceType {
      public const string Int = "Int";
      public const string Mod1 = "Mod1";
      public const string Mod2 = "Mod2";
    }

    public abstract class ModulationType {
      public const string AM = "AM";
      public const string FM = "FM";
      public const string PM = "PM";
    }

    /// <summary>
    /// The values are the command tokens themselves, for example FreeRun gives "LIST:TRIG:SOUR
    /// IMM".
    /// </summary>
    public abstract  class ListTriggerInType {
      public const string FreeRun = "IMM";
      public const string Bus = "BUS";
      public const string External = "EXT";
    }

    public abstract class ListTriggerOutType {
      public const string SweepTrigger = "SWE";
      public const string SourceSettled = "SETT";
      public const string PulseSync = "PSYN";
      public const string PulseVid = "PVID";
    }

    public abstract class ArbTriggerType {
      public const string Continuous = "CONT";
      public const string Single = "SING";
      public const string Gate = "GATE";
    }

    public abstract class ArbTriggerSource {
            public const string External = "EXT";
            public const string Bus = "BUS";
    }

    #endregion
        #region Variables

        /// <summary>
        /// 0.0 marks "not read yet". The value is queried on first use and cached for later reads.
        /// </summary>
        private double mFrequencyMax_MHz = 0.0;
        private double mFrequencyMin_MHz = 0.0;
        /// <summary>
        /// Stays null until the first CalArrayGetNames call. It then holds array name to element
        /// count for the life of this object and is only updated by CalArrayResize.
        /// </summary>
        private Dictionary<string, int> mCalArrayNames = null;
        /// <summary>
        /// Cache of cal array contents keyed by array name. Any code that changes an array on the
        /// instrument (write, resize, restore) must remove that entry, or CalArrayRead returns old
        /// values. It is protected, so derived drivers share the same rule.
        /// </summary>
        protected Dictionary<string, List<double>> mCalArraysRead = new Dictionary<string, List<double>>();
        #endregion

    #region Common Methods and Properties (may override) ***********************************************************************

    /// <summary>
    /// access to the amount of atten that created full trip
    /// </summary>
    /// <returns></returns>
    public abstract double AttenTripPoint_dBm { get; }
    /// <summary>
    /// return a vernier level given in enumerated form
    /// </summary>
    /// <param name="vernier">the enumeration requested</param>
    /// <returns>the power level for the calibrated carrier</returns>
    public abstract double Vernier_dBm(string vernier);
    public abstract double Vernier_dBm(string vernier, Dictionary<string, string>instrumentState, double frequency);
    /// <summary>
    /// Allow the locarl max spec to be defined. 
    /// </summary>
    /// <param name="freq_MHz">The frequency to fetch the power for.</param>
    /// <returns>The power level for the spec'd max value defined in the local file.</returns>
    public abstract double AmplitudeMaxSpecPower_dBm(double freq_MHz);
    /// <summary>
    /// answer the question if this dut is a digtial instrument
    /// </summary>
    public abstract bool IsDigitalDut { get; }
    /// <summary>
    /// Ensure bias for IQ modulatr is on
    /// </summary>
    public abstract void IQModulatorBiasOn();
    /// <summary>
    /// Called at the start of each measurement to set instrument back to requested state.
    /// </summary>
    /// <param name="state">The state to recall</param>
    public abstract void ApplyDutState(Dictionary<string, string> state);

    public abstract void AbusZeroNode();

    #region Setup

    /// <summary>
    /// start the swithing between two conditions 
    /// </summary>
    /// <param name="startFreq_MHz">the first frequency to use</param>
    /// <param name="stopFreq_MHz">the second frequency to use in the switching</param>
    /// <param name="startPower_dBm">the first value to set the power level to while switching</param>
    /// <param name="stopPower_dBm">the second level to use while switching</param>
    public void SwitchParams(double startFreq_MHz, double stopFreq_MHz, double startPower_dBm, double stopPower_dBm) {
      // setup remote once configured
      WriteDevice("SYSTEM:PRESET");
      // The preset and Reset come before the list settings, so the settings below are not
      // overwritten. OperationComplete waits for the reset before RF is turned on.
      Reset();                      // clearly this is the way we back out to a known state.
      OperationComplete();
      RFState = true;

      // Each point advances on a rising edge at the external trigger input.
      WriteDevice("LIST:TRIG:SOUR EXT");
      WriteDevice("TRIG:SLOPE POS");
      // MHz is converted to Hz. Example: 100 and 200 MHz give "LIST:FREQ 100000000,200000000".
      WriteDevice(String.Format(CultureInfo.InvariantCulture, "LIST:FREQ {0},{1}", startFreq_MHz * 1000000L, stopFreq_MHz * 1000000L));
      WriteDevice(String.Format(CultureInfo.InvariantCulture, "LIST:POW {0},{1}", startPower_dBm, stopPower_dBm));
      WriteDevice("OUTPut:MOD OFF");
      WriteDevice("POW:MODE LIST");
      WriteDevice("FREQ:MODE LIST");
      WriteDevice("LIST:TYPE LIST");
      // Continuous initiation starts switching as soon as the list modes above are in place.
      WriteDevice("INIT:CONT:ALL ON");
    }
    #region ESG Commands
    /// <summary>
    /// Used to check status via ESG
    /// </summary>
    /// <param name="state">bool, true=on, false=off</param>
    public virtual void ListSweepState(bool state)
            {
                WriteDevice(String.Format("INIT:CONT:ALL {0}", state ? "ON" : "OFF"));
            }

    /// <summary>
    /// Configure the List Sweep on the PSG4
    /// </summary>
    /// <param name="frequencyList_Hz">The list of frequency (Hz) points in the list.</param>
    /// <param name="amplitudeList_dBm">The list of amplitude (dBm) points in the list.</param>
    /// <param name="dwellList_S">The list of dwell (S) times associated with each point in the list.</param>
    /// <param name="retraceState">A value of "ON" will apply retrace to the sweep state.</param>
    public virtual void ListSweepConfigure(List<double> frequencyList_Hz, List<double> amplitudeList_dBm, List<double> dwellList_S, bool retraceState)
            {
                WriteDevice("LIST:TYPE LIST");
                // The sweep is switched off before new list data is loaded.
                ListSweepState(false);

                string frequencyList_Command = "LIST:FREQ ";
                string amplitudeList_Command = "LIST:POW ";
                string dwellList_Command = "LIST:DWELL ";

                // Either list may be null. When both are given they must have the same length,
                // otherwise this throws before anything else is sent.
                if ((frequencyList_Hz != null) && (amplitudeList_dBm != null) && (frequencyList_Hz.Count != amplitudeList_dBm.Count))
                {
                    throw new Exception("EsgCompatibleDutBase.ListSweepConfigure: frequency and amplitude list must be the same size if they are specified.");
                }

                // The point count comes from the frequency list, or from the amplitude list when
                // there is no frequency list, or is 0 when both are null.
                int pointCount = frequencyList_Hz != null ? frequencyList_Hz.Count : (amplitudeList_dBm != null ? amplitudeList_dBm.Count : 0);
                for (int pointIndex = 0; pointIndex < pointCount; pointIndex++)
                {
                    // InvariantCulture keeps '.' as the decimal mark, so the commas only separate
                    // points. Example: frequencies 1e9 and 2e9 give "LIST:FREQ
                    // 1000000000,2000000000".
                    if (frequencyList_Hz != null)
                        frequencyList_Command = String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", frequencyList_Command, frequencyList_Hz[pointIndex], pointIndex == pointCount - 1 ? "" : ",");
                    if (amplitudeList_dBm != null)
                        amplitudeList_Command = String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", amplitudeList_Command, amplitudeList_dBm[pointIndex], pointIndex == pointCount - 1 ? "" : ",");

                    // The dwell list is used only when its length equals the point count.
                    // Otherwise no dwell command is sent and the instrument keeps its current
                    // dwell list.
                    if ((dwellList_S != null) && (dwellList_S.Count == pointCount))
                    {
                        dwellList_Command = String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", dwellList_Command, dwellList_S[pointIndex], pointIndex == dwellList_S.Count - 1 ? "" : ",");
                    }
                }
                // A null amplitude list puts power back in CW mode; the list is not left in
                // effect.
                if (amplitudeList_dBm != null)
                {
                    WriteDevice(amplitudeList_Command);
                    WriteDevice("POW:MODE LIST");
                }
                else
                {
                   WriteDevice("POW:MODE CW");
                }

                // A null frequency list puts frequency back in CW mode.
                if (frequencyList_Hz != null)
                {
                    WriteDevice(frequencyList_Command);
                    WriteDevice("FREQ:MODE LIST");
                }
                else
                {
                    WriteDevice("FREQ:MODE CW");
                }

                if ((dwellList_S != null) && (dwellList_S.Count == pointCount))
                    WriteDevice(dwellList_Command);

                WriteDevice(String.Format(":LIST:RETR {0}", retraceState ? "ON" : "OFF"));
            }

    /// <summary>
    /// Used to configure the Trigger Input on the PSG4
    /// </summary>
    /// <param name="positive">bool, true=POS slope, false=Negative slope</param>
    /// <param name="pointType">Point Trigger type to use (see EsgCompatibleDutBase.ListTriggerInType)</param>
    /// <param name="listType">List Trigger type to use (see EsgCompatibleDutBase.ListTriggerInType)</param>
    public virtual void ListConfigureTriggerIn(bool positive, string pointType, string listType)
            {
                // pointType goes to the list point trigger source and listType to the sweep
                // trigger source.
                WriteDevice("LIST:TRIG:SOUR " + pointType);
                WriteDevice("TRIG:SOUR " + listType);

                if (positive)
                    WriteDevice("TRIG:SLOPE POS");
                else
                    WriteDevice("TRIG:SLOPE NEG");
            }

    /// <summary>
    ///  Used to configure the Trigger Output on the ESG
    /// </summary>
    /// <param name="trigOut">Trigger Output type to use (see EsgCompatibleDutBase.ListTriggerOutType)</param>
    /// <param name="sweepOut">Sweep Output type to use (see EsgCompatibleDutBase.ListTriggerOutType)</param>
    public virtual void ListConfigureTriggerOut(string trigOut, string sweepOut)
            {
                // A null argument leaves that output route as it is on the instrument.
                if (trigOut != null)
                WriteDevice("ROUT:TOUT " + trigOut);

                if (sweepOut != null)
                WriteDevice("ROUT:SOUT " + sweepOut);
            }

    /// <summary>
    /// Command PSG4 to restart the sweep.
    /// </summary>
    public virtual void ListSweepRestart()
            {
                // Saves the current modes so they can be written back after the CW toggle. Each
                // response is sent back verbatim as the mode argument.
                String freq = QueryDevice("FREQ:MODE?");
                String pwr = QueryDevice("POW:MODE?");

                // Switching to CW and back to the saved modes comes before INIT; the sweep is
                // restarted only after this toggle.
                WriteDevice("FREQ:MODE CW");
                WriteDevice("POW:MODE CW");
                WriteDevice("FREQ:MODE " + freq);
                WriteDevice("POW:MODE " + pwr);
                WriteDevice("INIT");
            }


            public virtual void TriggerSetup(Boolean positive, String type)
            {
                WriteDevice("LIST:TRIG:SOUR " + type);
                if (positive)
                WriteDevice("TRIG:SLOPE POS");
                else
                WriteDevice("TRIG:SLOPE NEG");
            }

    public void ArbTriggerSetup(String source, String type, String mode)
            {
                WriteDevice("RAD:ARB:TRIG " + source);
                // The type is part of the command path, for example type "GATE" gives
                // "RAD:ARB:TRIG:TYPE:GATE " followed by mode.
                WriteDevice("RAD:ARB:TRIG:TYPE:" + type + " " + mode);
            }


    public void TriggerBus(){
      // IEEE 488.2 bus trigger; it only advances the instrument when a trigger source is set to
      // BUS.
      WriteDevice("*TRG");
    }

    #endregion
    #endregion

    #region Instrument Properties and Methods ***********************************************************************

    /// <summary>
    /// Get/Set the CW frequency in MHz
    /// </summary>
    public virtual double Frequency_MHz {
      get {
        string freqString = QueryDevice(String.Format("SOURce:FREQuency?"));
        // The instrument reports Hz. Example: "1.5E+09" becomes 1500 MHz.
        return Convert.ToDouble(freqString, CultureInfo.InvariantCulture)/1000000L;
      }
      set{
        // MHz to Hz: 2400.5 MHz is sent as 2400500000. InvariantCulture keeps '.' as the decimal
        // mark.
        double freq = value * 1000000L;
        WriteDevice(string.Format(CultureInfo.InvariantCulture,":SOURce:FREQuency {0}",freq));
      }
    }

    /// <summary>
    /// read the devices max, convert and hold quantity for latter reads
    /// </summary>
    public virtual double FrequencyMax_MHz
    {
      get{
        // Queried once while the cache holds 0.0. A reported maximum of exactly 0 would be queried
        // again on every read.
        if (mFrequencyMax_MHz==0.0) {
          string freqString = QueryDevice(String.Format(":SOURce:FREQuency:CENTer? MAX"));
          mFrequencyMax_MHz = Convert.ToDouble(freqString, CultureInfo.InvariantCulture)/1000000L;
        }
        return mFrequencyMax_MHz;
      }
    }
    /// <summary>
    /// read the devices min
    /// </summary>
    public virtual double FrequencyMin_MHz
    {
      get {
        // Same 0.0 "not read yet" rule as the maximum.
        if (mFrequencyMin_MHz==0.0) {
          string freqString = QueryDevice(String.Format(":SOURce:FREQuency:CENTer? MIN")); 
          mFrequencyMin_MHz = Convert.ToDouble(freqString, CultureInfo.InvariantCulture)/1000000L;
        }
        return mFrequencyMin_MHz;
      }
    }
    /// <summary>
    /// Get/Set the reference oscillator source
    /// </summary>
        /// <returns>true=INT, False=Ext</returns>
    public virtual bool FrequencyInternalReferenceState {
      get {
        bool retval;
                String oscSource = QueryDevice("ROSC:SOUR?");
                // Only the exact reply "INT" gives true. AUTO, BBG, SYNC and EXT all read as
                // false.
                if (oscSource == "INT")
                    retval = true;
                else
                    retval = false;
                return retval;
            }
      set {

        // false always selects EXT; the other ReferenceOscillatorSource values cannot be set
        // through this property.
        if (value == true)
                WriteDevice("ROSC:SOUR INT");
            else
                WriteDevice("ROSC:SOUR EXT");
            }
      }

    /// <summary>
    /// Set the ESG Reference Input Bandwidth
    /// </summary>
    /// <param name="setting">External Reference Input Bandwidth Setting (see EsgCompatibleDutBase.ExtRefInputBwType)</param>
    public virtual void SetExternalReferenceInputBandwidth(string setting)   {
      // Matching is case-sensitive, so "min" is logged as not found and nothing is sent.
      switch (setting) {
        case(ExtRefInputBwType.Min):
        case(ExtRefInputBwType.Max):
        case(ExtRefInputBwType.Def):
          // Uppercased to the instrument's token, for example "Def" becomes "ROSC:BAND:EXT DEF".
          WriteDevice("ROSC:BAND:EXT " + setting.ToUpper());
          break;
        default:
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("ExtRefInputBwType: " + setting +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "SetExternalReferenceInputBandwidth"));
          break;
      }
    }

    /// <summary>
    /// Get/Set the ESG amplitude
    /// </summary>
    public virtual Double Amplitude_dBm {
            get {
                Double amplitude =  Convert.ToDouble(QueryDevice("source:pow?"), CultureInfo.InvariantCulture);
                return amplitude;
            }
      set { WriteDevice(string.Format(CultureInfo.InvariantCulture, "source:pow {0} dbm", value)); }
    }
            
    /// <summary>
    /// Set state of RF blanking.
    /// </summary>
    public virtual bool RFBlankingState{
      set { WriteDevice(string.Format(":OUTP:BLAN {0}", value ? 1 : 0)); }
    }

    /// <summary>
    /// Get/Set the ESG leveldAlc
    /// </summary>
    public double AlcLevel_dBm{
      get {
        Double retval;
        QueryDevice(":POW:ALC:LEV?", out retval);
        return retval;
      }
      set {
        // Attenuator auto coupling is turned off before the ALC level is written, so the
        // attenuator is held at its present value.
        AttenHoldState = true;
        WriteDevice(string.Format(":POW:ALC:LEV {0} dBm", value));
      }
    }

    /// <summary>
    /// Get/Set the ESG attenuator setting
    /// </summary>
    public virtual int AttenLevel_dB {
      get {
       int retval; 
        QueryDevice(":POW:ATT?", out retval);
        return retval;
      }
      set {
        WriteDevice(string.Format(":POW:ATT {0} DB", value));
      }
    }

    /// <summary>
    /// Get/Set Automatic Level Control Open State of ESG like mixerbias
    /// </summary>
    public virtual bool AlcOpenState{
      get {
        // Same query as AlcState with the opposite sense: open means ALC is off, so a reply of "0"
        // gives true.
        return QueryDevice("pow:alc:stat?") == "0"; 
      }
      set {
        // true writes 0 (ALC off); false writes 1.
        WriteDevice(string.Format("POW:ALC:STATe {0}", value ? 0 : 1));
      }
    }

    /// <summary>
    /// Get/Set Automatic Level Control State of ESG
    /// </summary>
    public virtual bool AlcState {
      get{
        return QueryDevice("pow:alc:stat?") == "1";
      }
      set{
        WriteDevice(string.Format("POW:ALC:STATe {0}", value ? 1 : 0)); 
              }
    }

    /// <summary>
    /// Get/Set Automatic Level Control Bandwidth State of ESG
    /// </summary>
    public virtual bool AlcBandwidthAutoState {
      get{
      return QueryDevice("POW:ALC:BAND:AUTO?") == "1";
      }
      set {
        WriteDevice(string.Format("POW:ALC:BAND:AUTO {0}", value ? 1 : 0));
      }
    }

    /// <summary>
    /// Get/Set Automatic Level Control Bandwidth of ESG
    /// </summary>
    public virtual int AlcBandwidth_Hz {
      get { 
        return Convert.ToInt32(QueryDevice("POW:ALC:BAND?"), CultureInfo.InvariantCulture);
      }
      set { 
        WriteDevice(String.Format("POW:ALC:BAND {0} HZ", value));
      }
    }

    /// <summary>
    /// Set Automatic Level Control Bandwidth to minimum value (100 Hz for ESG)
    /// </summary>
    public virtual void AlcBandwidthSetMinimum() {
      // 100 Hz is the ESG minimum named in the summary; derived drivers override this for other
      // limits.
      AlcBandwidth_Hz = 100;
    }
    

    /// <summary>
    /// Get/Set Automatic Leveling Control Hold State of Esg
    /// </summary>
    public virtual bool AttenHoldState{
      get{
        // Hold means auto is off, so a reply of "0" gives true, and setting true writes 0.
        return QueryDevice("pow:att:auto?") == "0";
      }
      set{
        WriteDevice(string.Format("pow:att:auto {0}", value ? 0 : 1));
      }
    }

    /// <summary>
    /// Determine if instrument is un-leveled.
    /// </summary>
    public virtual bool IsUnleveled {
      get{
        int result;        
        QueryDevice(":STAT:QUES:POW:COND?", out result);
        //If bit is set instrument is unleveled
        if ((result & 2) == 2){
          this.mCommonLib.LogInfo(LogVerbosityEnum.DEBUG, string.Format("Unleveled with status byte {0}", result));
          return true;
        }
        else
          return false;
      }
    }

    /// <summary>
    /// Determine if instrument is unlocked.
    /// </summary>
    public virtual bool IsUnlocked {
      get{
        int result;
        QueryDevice(":STAT:QUES:FREQ:COND?", out result);
        //If bit is set, instrument is unlocked
        if (result == 0)
          return false;
        else{
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("Unlocked with status byte {0}", result));
          return true;
        }
      }
    }

    /// <summary>
    /// ALC Power Search Mode
    /// </summary>
    public void AlcPowerSearchMode(bool state) {
      if (state)
        WriteDevice(":DIAGnostic:POWer:ALC:SEARch ON");
      else
        WriteDevice(":DIAGnostic:POWer:ALC:SEARch OFF");

      OperationComplete();
    }

    /// <summary>
    /// The maximum power that can be set on the instrument.
    /// </summary>
    /// <returns>The maximum settable power level.</returns>
    public virtual double AmplitudeMaxSettablePower_dBm() {
      // A fixed 25 dBm unless a derived driver overrides it.
      return 25;
    }

    /// <summary>
    /// Power Search During ALC, Must be called once before injecting signal
    /// </summary>
    public virtual void AlcDoPowerSearch() {
      WriteDevice("pow:alc:sear once");
      // Waits for the power search to finish before the caller continues.
      OperationComplete();
    }

    /// <summary>
    /// Set the ESG into a vernier level.
    /// </summary>
    /// <param name="vernier">The vernier level to set the ESG to.</param>
    public virtual void VernierSet(String vernier) {
      // Uses the one-argument Vernier_dBm.
      Amplitude_dBm = Vernier_dBm(vernier);
    }

    /// <summary>
    /// Get/Set Multitone State (ON/OFF)
    /// </summary>
    public bool MultitoneState {
      get {
        return QueryDevice("RAD:MTON:ARB:STATE?") == "1";
      }
      set {
        WriteDevice(String.Format("RAD:MTON:ARB:STATE {0}", value ? 1 : 0));
      }
    }

    /// <summary>
    /// Prepare the multitone table on the ESG (SET PHASE WILL BE FALSE)
    /// </summary>
    /// <param name="numTones">The total number of multitones to include in the table.</param>
    /// <param name="freqSpacing_MHz">The frequency spacing to use, in MHz.</param>
    /// <param name="randomPhase">Boolean, if true: Use random phases for all tones.  If false: Use fixed phases.</param>
    public void MultitoneInitializeTable(int numTones, double freqSpacing_MHz, bool randomPhase) {
      // Spacing in MHz is sent in Hz, for example 1.5 becomes 1500000. The final argument is
      // always 1.
      WriteDevice(string.Format("RAD:MTON:ARB:SET:TABL {0},{1},{2},{3}", freqSpacing_MHz * 1e6, numTones, 
                                                                        randomPhase ? "RAND" : "FIXED", 1));
    }

    /// <summary>
    /// Prepare the multitone table via lists of settings (SET PHASE WILL BE FALSE)
    /// </summary>
    /// <param name="freqSpacing_MHz">The frequency spacing to use, in MHz.</param>
    /// <param name="powers_dB">A list of power values for each tone in dB.</param>
    /// <param name="phases">A list of phase values for each tone in dB.</param>
    /// <param name="states">A list of boolean states for each tone.  ON = ON, OFF = ON</param>
    public void MultitoneCreateTable(double freqSpacing_MHz, List<double> powers_dB, List<double> phases, List<bool> states) {
      // All three lists must have equal length. A mismatch throws before anything is sent; a null
      // list throws a NullReferenceException.
      if ((powers_dB.Count != phases.Count) || (powers_dB.Count != states.Count)) {
        String msg = String.Format("The number of entries in each table parameter list must be the same." +
          Environment.NewLine + "In class: {0} method: {1}", GetType().Name, "MultitoneCreateTable");
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, msg);
        throw new Exception(msg);
      }
      // Fixed phases are used, so the per-tone phases written below take effect.
      MultitoneInitializeTable(powers_dB.Count, freqSpacing_MHz, false);
      // Instrument rows are 1-based and list indices 0-based, so row 1 takes element 0. Four
      // entries fill rows 1 to 4.
      for (int toneIndex = 1; toneIndex <= powers_dB.Count; toneIndex++) {
        MultitoneEditTable(toneIndex, powers_dB[toneIndex - 1], phases[toneIndex - 1], states[toneIndex - 1]);
      }
    }

    /// <summary>
    /// Change a specific tone setting (modify the frequency table)
    /// </summary>
    /// <param name="toneNumber">The tone number in the frequency list to modify the settings for.</param>
    /// <param name="power_dB">The power setting for the tone in dB.</param>
    /// <param name="phase">The phase setting for the tone.</param>
    /// <param name="state">The state boolean for the tone (ON/OFF).</param>
    public void MultitoneEditTable(int toneNumber, double power_dB, double phase, bool state) {
      WriteDevice(string.Format(CultureInfo.InvariantCulture, "RAD:MTON:ARB:SET:TABL:ROW {0},{1},{2},{3}", toneNumber, power_dB,
                                                                             phase, state ? 1 : 0));
    }

    /// <summary>
    /// Change the multitone carrier's frequency offset from the center of the vector modulation BW.
    /// Value is typically in the range of +/- 1 Mhz to +/- 40 Mhz depending on instrument and option; 
    /// WCDMA adjacent channel is 5 Mhz from center.
    /// </summary>
    /// <param name="frequencyOffset_MHz">Frequency offset from the center of the BW in MHz.</param>
    public void MultitoneFrequencyOffset(double frequencyOffset_MHz) {
      // MHz to Hz: 5 MHz is sent as 5000000.
      WriteDevice(string.Format("RAD:MTON:ARB:BAS:FREQ:OFFS {0}", frequencyOffset_MHz * 1e6));
    }

    /// <summary>
    /// Cause the driver to setup the instrument to the specified mod mode & standard type.
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="standardType">String value of the desired standard type.</param>
    public virtual void DMSetModeStandard(string modeType, string standardType) {
      // A null modeType throws a NullReferenceException. Unknown mode or standard values are
      // logged at ERROR level and nothing is sent; no exception is raised.
      switch (modeType.Trim()) {
        case (DMModeType.CustomArb):
          switch (standardType.Trim()) {
            case (DMStandardType.Ac4fm):
            case (DMStandardType.Acqpsk):
            case (DMStandardType.Cdpd):
            case (DMStandardType.Dect):
            case (DMStandardType.Edge):
            case (DMStandardType.Gsm):
            case (DMStandardType.Nadc):
            case (DMStandardType.Pdc):
            case (DMStandardType.Phs):
            case (DMStandardType.Pwt):
            case (DMStandardType.Tetra):
              WriteDevice(":RADio:DMODulation:ARB:SETup " + standardType);
              break;
            default:
              this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetModeStandard"));
              break;
          }
          break;
        case (DMModeType.AppsRt):
          SetupAppsRtPersonality(standardType);
          break;
        case (DMModeType.AppsArb):
          SetupAppsArbPersonality(standardType);
          break;
        case (DMModeType.CustomRt):
          switch (standardType.Trim()) {
            case (DMStandardType.Ac4fm):
            case (DMStandardType.Acqpsk):
            case (DMStandardType.Cdpd):
            case (DMStandardType.Dect):
            case (DMStandardType.Edge):
            case (DMStandardType.Gsm):
            case (DMStandardType.Nadc):
            case (DMStandardType.Pdc):
            case (DMStandardType.Phs):
            case (DMStandardType.Pwt):
            case (DMStandardType.Tetra):
              WriteDevice(":RADio:CUSTom:STANdard:SELect " + standardType);
              break;
            default:
              this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetModeStandard"));
              break;
          }
          break;
                default:
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
                      " not found." + Environment.NewLine + "In class: {0} method: {1}",
                      this.GetType().Name, "DMSetModeStandard"));
                    break;
      }
    }

    /// <summary>
    /// Cause the driver to setup the instrument to the specified mod mode & standard type.
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="standardType">String value of the desired standard type.</param>
    /// <param name="burstState">Boolean state of the burst.</param>
    public virtual void DMSetModeStandard(string modeType, string standardType, bool burstState) {
      // Only AppsRt uses burstState. CustomArb, CustomRt and AppsArb ignore it and behave as the
      // two-argument overload.
      switch (modeType.Trim()) {
        case (DMModeType.CustomArb):
          DMSetModeStandard(modeType, standardType);
          break;
        case (DMModeType.AppsRt):
          SetupAppsRtPersonality(standardType, burstState);
          break;
        case (DMModeType.AppsArb):
          SetupAppsArbPersonality(standardType);
          break;
        case (DMModeType.CustomRt):
          DMSetModeStandard(modeType, standardType);
          break;
        default:
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetModeStandard"));
          break;
      }
    }

    /// <summary>
    /// Setup the instrument to the specified real-time personality.
    /// </summary>
    /// <param name="standardType">String value of the desired standard.</param>
    protected virtual void SetupAppsRtPersonality(string standardType) {
      switch (standardType.Trim()) {
        case (DMStandardType.Dect):
        case (DMStandardType.Edge):
        case (DMStandardType.Gsm):
        case (DMStandardType.Nadc):
        case (DMStandardType.Pdc):
        case (DMStandardType.Phs):
        case (DMStandardType.Tetra):
          WriteDevice(":RADio:" + standardType + ":STATe ON");
          break;
        default:
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType + " not found." +
          Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "SetupAppsRtPersonality"));
          break;
      }
    }

    /// <summary>
    /// Setup the instrument to the specified real-time personality.
    /// </summary>
    /// <param name="standardType">String value of the desired standard.</param>
    /// <param name="burstState">Boolean state of the burst.</param>
    protected virtual void SetupAppsRtPersonality(string standardType, bool burstState) {
      string burst = "OFF";
      if (burstState) { burst = "ON"; }

      switch (standardType.Trim()) {
        case (DMStandardType.Dect):
        case (DMStandardType.Edge):
        case (DMStandardType.Gsm):
        case (DMStandardType.Nadc):
        case (DMStandardType.Pdc):
        case (DMStandardType.Phs):
        case (DMStandardType.Tetra):
          // The personality is switched off, the burst setting written, and then switched back on,
          // so the new burst setting is in place when the personality restarts. Keep this order.
          WriteDevice(":RADio:" + standardType + ":STATe OFF");
          WriteDevice(":RADio:" + standardType + ":BURSt " + burst);
          WriteDevice(":RADio:" + standardType + ":STATe ON");
          break;
        default:
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType + " not found." +
              Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "SetupAppsRtPersonality"));
          break;
      }
    }

    /// <summary>
    /// Setup the instrument to the specified arb personality.
    /// </summary>
    /// <param name="standardType">String value of the desired standard.</param>
    protected virtual void SetupAppsArbPersonality(string standardType) {
      switch (standardType.Trim()) {
        case (DMStandardType.Dect):
        case (DMStandardType.Edge):
        case (DMStandardType.Gsm):
        case (DMStandardType.Nadc):
        case (DMStandardType.Pdc):
        case (DMStandardType.Phs):
        case (DMStandardType.Tetra):
          WriteDevice(":RADio:DMODulation:ARB:SETup " + standardType);
          break;
        // Base selects the FORWARD link and Mobile the REVERSE link; each is set while the
        // personality is off and then re-enabled.
        case (DMStandardType.Cdma2000.Base):
          WriteDevice(":RADio:CDMA2000:ARB:STATe OFF");
          WriteDevice(":RADio:CDMA2000:ARB:LINk FORWARD");
          WriteDevice(":RADio:CDMA2000:ARB:STATe ON");
          break;
        case (DMStandardType.Cdma2000.Mobile):
          WriteDevice(":RADio:CDMA2000:ARB:STATe OFF");
          WriteDevice(":RADio:CDMA2000:ARB:LINk REVERSE");
          WriteDevice(":RADio:CDMA2000:ARB:STATe ON");
          break;
        // Both cdmaOne links send the same command; the link is not set here.
        case (DMStandardType.CdmaOne.Base):
        case (DMStandardType.CdmaOne.Mobile):
          WriteDevice(":RADio:CDMA:ARB:STATe ON");
          break;
        case (DMStandardType.Wcdma):
          WriteDevice(":RADio:WCDMA:TGPP:ARB:STATe ON");
          break;
        default:
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType +
          " not found." + Environment.NewLine + "In class: {0} method: {1}",
          this.GetType().Name, "SetupAppsRtPersonality"));
          break;
      }
    }

    /// <summary>
    /// Select the previously loaded dual arb waveform.
    /// </summary>
    /// <param name="filename">The filename of the waveform that has already been loaded into the instrument.</param>
    public virtual bool DMSelectDualArbFile(string filename) {
      bool retVal = false;

      //Check if file already exists in nvram
      retVal = SelectDualArbFile(filename);
      //If not then check if file is stored on hard disk
      if (!retVal) {
        retVal = DMLoadDualArbFile(filename);
        //If stored on hard disk then now select it
        if (retVal) {
          retVal = SelectDualArbFile(filename);
        }
      }
      // Logged when neither the direct select nor copy-then-select succeeds. The caller gets
      // false; no exception is thrown.
      if (!retVal) {
        this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("ARB Filename: " + filename +
          " not found." + Environment.NewLine + "In class: {0} method: {1}", this.GetType().Name, "DMSelectDualArbFile"));
      }
      return retVal;
    }

    /// <summary>
    /// Call to generate the two sine waves that are used for the dual arb modulation function.
    /// </summary>
    /// <param name="arbFileName"></param>
    /// <param name="arbPort"></param>
    /// <param name="overSampleRate"></param>
    /// <param name="arbAmplitude"></param>
    /// <returns></returns>
    public virtual bool DMGenerateDualArbSineWaves(string arbFileName, string arbPort, double overSampleRate, double arbAmplitude) {
      Boolean retVal = false;

      retVal = GenerateDualArbSineWaves(arbFileName, arbPort, overSampleRate, arbAmplitude);
      if (!retVal) {
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("ARB Filename: " + arbFileName +
          " could not be generated" + Environment.NewLine + "In class: {0} method: {1}",
          this.GetType().Name, "DMGenerateDualArbSineWaves"));
      }
      return retVal;
    }

    /// <summary>
    /// Set the ESG dual arb sample clock rate.  The sample clock rate determines the 
    /// symbol rate for signal wave download.  Units: MHz
    /// </summary>
    public virtual void DMSetDualArbSampleClockRate(double sampleClockRate_MHz) {
      // Accepts values above 0.001 and up to 200 MHz inclusive. Out-of-range values are logged and
      // nothing is sent.
      if (sampleClockRate_MHz > 0.001 && sampleClockRate_MHz <= 200) {
        // MHz to Hz: 100 MHz is sent as 100000000.
        WriteDevice("RADio:ARB:SCLock:RATE " + (sampleClockRate_MHz * 1e6).ToString());
      }
      else {
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("Invalid Dual Arb Sample Clock Rate (valid range: .001 - 200): " +
          sampleClockRate_MHz.ToString() + Environment.NewLine +
          "In class: {0} method: {1}", this.GetType().Name, "DMSetAlphaBT"));
      }
    }
    // Users should use driver methods when possible. Below are DirectIo methods to download files.
    private bool GenerateDualArbSineWaves(string arbFileName, string arbPort, double overSampleRate, double arbAmplitude) {
      bool retVal = false;
      string executeString = "";
      string command = "";

      //Generate the requested sine wave.
      if (arbFileName.Contains("SINE")) {
        if (arbPort.Contains("I"))
          command = "SINE \"I_" + arbFileName + "\"," + overSampleRate.ToString() + "," + arbAmplitude.ToString() + ",I";
        else
          command = "SINE \"Q_" + arbFileName + "\"," + overSampleRate.ToString() + "," + arbAmplitude.ToString() + ",Q";
      }

      // The error queue is cleared first so GetErrorNumber below reflects only the generate
      // command.
      ClearErrorQueue();


      // The whole command is uppercased, including the file name. Example: name "Sine1", port "I",
      // rate 4, amplitude 0.5 gives `:SOURCE:RADIO1:ARB:GEN:SINE "I_SINE1",4,0.5,I`.
      executeString = String.Format(":SOURCE:RADIO1:ARB:GEN:{0}", command.ToUpper());

      this.WriteDevice(executeString);
      this.OperationComplete();


      retVal = true;
      if (GetErrorNumber() != 0) {
        retVal = false;
        // The queue is cleared again after a failure, so the next caller starts with no stale
        // error.
        ClearErrorQueue();
      }//end if

      return retVal;
    }

    private bool SelectDualArbFile(string filename) {
      bool retVal = false;
      string executeString = "";

      ClearErrorQueue();

      // File names are uppercased, so WFM1 names are matched without regard to the caller's case.
      executeString = String.Format(":RADio:ARB:WAVeform 'WFM1:{0}'", filename.ToUpper());

      this.WriteDevice(executeString);
      this.OperationComplete();

      // Success requires the selected waveform read back to equal exactly "WFM1:" plus the
      // uppercased name, and no error in the queue.
      if (QueryDevice("RADio:ARB:WAVeform?") == string.Format("WFM1:{0}", filename.ToUpper())) {
        retVal = true;
      }

      if (GetErrorNumber() != 0) {
        retVal = false;
        ClearErrorQueue();
      }//endif

      return retVal;
    }


    /// <summary>
    /// This function downloads from Hard Disk to NVRAM
    /// It needs to be done before the file can be selected.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public virtual bool DMLoadDualArbFile(string filename) {
      bool retVal = false;
      string executeString = "";

      ClearErrorQueue();

      // Copies the file from the NVWFM store to the WFM1 store under the same uppercased name.
      // Success depends only on the error number being 0 afterwards.
      executeString = String.Format(":MMEM:COPY 'NVWFM:{0}' , 'WFM1:{1}'", filename.ToUpper(), filename.ToUpper());

      this.WriteDevice(executeString);
      this.OperationComplete();

      if (GetErrorNumber() == 0) {
        retVal = true;
      }

      return retVal;
    }

    /// <summary>
    /// Reads the whole source file into memory and sends it as one block. Any exception from
    /// reading or sending, including a missing file, is logged and gives false rather than being
    /// thrown.
    /// </summary>
    public virtual bool DownloadFile(string sourcePathFilename, string destFilename) {

      bool retVal = false;
      byte[] data = null;
      try {
        // Open file for reading
        using (FileStream sourceFile = new FileStream(sourcePathFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
          // Create a byte array of file stream length
          data = new byte[sourceFile.Length];
          //Read block of bytes from stream into the byte array
          sourceFile.Read(data, 0, System.Convert.ToInt32(sourceFile.Length));
        }
        //Convert to List<byte> for WriteMemDataBytes
        List<byte> fileData = new List<byte>(data);

        retVal = WriteMemDataBytes(destFilename, fileData);

      }
      catch(Exception ex) {
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("File access exception occured. "
          + Environment.NewLine
          + "In class: {0} method: {1}" + Environment.NewLine + "{2}",
          this.GetType().Name, "DownloadFile", ex.Message));
      }

      return retVal;
    }

    /// <summary>
    /// Read all the bytes out of a file and return them.
    /// </summary>
    /// <param name="fileName">Filename with full path</param>
    /// <returns> Bytes of file</returns>
    private byte[] ReadAllBytes(string fileName) {
      byte[] buffer = null;
      try {
        // Open file for reading
        using (FileStream fileStream = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
          // Create a byte array of file stream length
          buffer = new byte[fileStream.Length];
          //Read block of bytes from stream into the byte array
          fileStream.Read(buffer, 0, System.Convert.ToInt32(fileStream.Length));
        }
      }
      catch(Exception ex) {
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("File access exception occured. "
          + Environment.NewLine
          + "In class: {0} method: {1}" + Environment.NewLine + "{2}",
          this.GetType().Name, "ReadAllBytes", ex.Message));
        throw ex;
      }
      return buffer;
    }

    /// <summary>
    /// Each header character is cast to a byte, which keeps only its low 8 bits. The filename must
    /// therefore be made of single-byte characters. Returns true only when the error number is 0
    /// after the operation completes. A transport exception is logged and rethrown to the caller.
    /// </summary>
    private bool WriteMemDataBytes(string filename, List<byte> data) {
      bool retVal = false;
      int byteCount = data.Count;
      int byteCountLenght = byteCount.ToString().Length;
      int chrCount = 0;
      StringBuilder cmd = null;

      //calculate the number of charachters needed
      cmd = new StringBuilder(100 + filename.Length + byteCountLenght);
      // Builds an IEEE 488.2 definite-length block header: '#', then the number of digits in the
      // byte count, then the byte count. For 1500 data bytes and filename "A" the header is
      // "MEM:DATA 'A',#41500", followed by the 1500 raw bytes and a final 0x0A. The digit count
      // must match byteCount, or the instrument reads the wrong number of payload bytes.
      cmd.AppendFormat("MEM:DATA '{0}',#{1}{2}",filename, byteCountLenght, byteCount);

      //convert to chars, ensure there is room for the new bytes as well. 
      char[] cmdChars = cmd.ToString().ToCharArray();
      // Sized as header characters plus payload plus one terminator byte. Any change to the header
      // format must keep this sum exact.
      byte[] cmdBytes = new byte[cmdChars.GetLength(0) + data.Count + 1];// Add one to hold outbuffer enf of line termination

      //assign chars to bytes
      for (int ii = 0; ii < cmdChars.GetLength(0); ii++)
        cmdBytes[ii] = (byte)cmdChars[ii];

      //index to append at
      chrCount = cmdChars.GetLength(0);
      //move the raw data at the end of this array
      System.Array.Copy(data.ToArray(), 0, cmdBytes, chrCount, data.Count);
      //add on the data count
      chrCount += data.Count;
      // chrCount now points one past the payload, which is the last slot of cmdBytes, so the line
      // feed ends the message.
      cmdBytes[chrCount] = 0x0A;

      try {
        //send the raw data to file system
        WriteDeviceBytes(cmdBytes);
      }
      catch(Exception ex) {
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("File access exception occured. "
          + Environment.NewLine
          + "In class: {0} method: {1}" + Environment.NewLine + "{2}",
          this.GetType().Name, "WriteMemDataBytes", ex.Message));
        //rethrow
        throw ex;
      }

      //Wait for completed status
      this.OperationComplete();

      if (GetErrorNumber() == 0) {
        retVal = true;
      }

      return retVal;
    }

    /// <summary>
    /// Set the ESG Digital Modulation State
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="state">Boolean state of the modulation.</param>
    public virtual void DMSetModeState(string modeType, bool state) {
      string setting = "OFF";
      if (state) {
        setting = "ON";
      }

      switch (modeType.Trim()) {
        case (DMModeType.DualArb):
          WriteDevice(":RAD:ARB:STATE " + setting);
          break;
        case (DMModeType.CustomArb):
          WriteDevice(":RAD:DMOD:ARB:STATE " + setting);
          break;
        // These modes send nothing; they are only logged as not implemented.
        case (DMModeType.AppsRt):
        case (DMModeType.AppsArb):
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not implemented." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetModeState"));
          break;
        case (DMModeType.CustomRt):
          WriteDevice(":RAD:CUST:STATE " + setting);
          break;
        default:
          this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetModeState"));
          break;
      }
    }

    /// <summary>
    /// Set the ESG Digital Modulation Filter Alpha/BT.
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="alphaBT">Alpha/BT (valid range: 0 - 1)</param>
    public virtual void DMSetAlphaBT(string modeType, double alphaBT) {
      // 0 is rejected and 1 is accepted. Out-of-range values are logged and nothing is sent.
      if (alphaBT > 0 && alphaBT <= 1) {
        switch (modeType.Trim()) {
          case (DMModeType.CustomArb):
            WriteDevice(":RADio:DMODulation:ARB:FILTer:ALPHa " + alphaBT);
            break;
          case (DMModeType.CustomRt):
            WriteDevice(":RADio:CUSTom:ALPHa " + alphaBT);
            break;
          default:
            this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
              " not found." + Environment.NewLine + "In class: {0} method: {1}",
              this.GetType().Name, "DMSetAlphaBT"));
            break;
        }
      }
      else {
        mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("Invalid Modulation Filter AlphaBT (valid range: 0 - 1): " +
          alphaBT.ToString() + Environment.NewLine +
          "In class: {0} method: {1}", this.GetType().Name, "DMSetAlphaBT"));
      }
    }

    /// <summary>
    /// Set the ESG Digital Modulation Filter.
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="filterType">String value of the desired filter type.</param>
    public virtual void DMSetFilter(string modeType, string filterType) {
      // Only CustomArb and CustomRt are handled; other modes are logged as not found.
      switch (modeType.Trim()) {
        case (DMModeType.CustomArb):
          switch (filterType.Trim()) {
            case (DMFilterType.Ac4fm):
            case (DMFilterType.Gaussian):
            case (DMFilterType.Is95):
            case (DMFilterType.Nyquist):
            case (DMFilterType.Rectangle):
            case (DMFilterType.Rnyquist):
            case (DMFilterType.Wcdma):
              DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer " + filterType);
              break;
            case (DMFilterType.Is95Eq):
              DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_EQ");
              break;
            case (DMFilterType.Is95Mod):
              DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD");
              break;
            case (DMFilterType.Is95ModEq):
              DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD_EQ");
              break;
            default:
              mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetFilter"));
              break;
          }
          break;
        case (DMModeType.CustomRt):
          switch (filterType.Trim()) {
            case (DMFilterType.Ac4fm):
            case (DMFilterType.Gaussian):
            case (DMFilterType.Is95):
            case (DMFilterType.Nyquist):
            case (DMFilterType.Rectangle):
            case (DMFilterType.Rnyquist):
            case (DMFilterType.Wcdma):
              DirectIO.WriteDevice(":RADio:CUSTom:FILTer " + filterType);
              break;
            case (DMFilterType.Is95Eq):
              DirectIO.WriteDevice(":RADio:CUSTom:FILTer IS95_EQ");
              break;
            case (DMFilterType.Is95Mod):
              DirectIO.WriteDevice(":RADio:CUSTom:FILTer IS95_MOD");
              break;
            case (DMFilterType.Is95ModEq):
              DirectIO.WriteDevice(":RADio:CUSTom:FILTer IS95_MOD_EQ");
              break;
            default:
              mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetFilter"));
              break;
          }
          break;
        default:
          mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetFilter"));
          break;
      }
    }

    /// <summary>
    /// Set the ESG Digital Modulation Filter.
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="filterType">String value of the desired filter type.</param>
    /// <param name="standardType">String value of the desired standard type.</param>
    public virtual void DMSetFilter(string modeType, string filterType, string standardType) {
      // For CustomRt and CustomArb the standard is ignored and the two-argument overload is used.
      switch (modeType.Trim()) {
        case (DMModeType.CustomRt):
        case (DMModeType.CustomArb):
          DMSetFilter(modeType, filterType);
          break;
        case (DMModeType.AppsRt):
          switch (standardType.Trim()) {
            case (DMStandardType.Dect):
            case (DMStandardType.Gsm):
            case (DMStandardType.Nadc):
            case (DMStandardType.Pdc):
            case (DMStandardType.Phs):
            case (DMStandardType.Tetra):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Wcdma):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:" + standardType + ":FILTer " + filterType);
                  break;
                case (DMFilterType.Is95Eq):
                  WriteDevice(":RADio:" + standardType + ":FILTer IS95_EQ");
                  break;
                case (DMFilterType.Is95Mod):
                  WriteDevice(":RADio:" + standardType + ":FILTer IS95_MOD");
                  break;
                case (DMFilterType.Is95ModEq):
                  WriteDevice(":RADio:" + standardType + ":FILTer IS95_MOD_EQ");
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            // Edge accepts the Edge filter but not the Wcdma filter. The other real-time standards
            // accept Wcdma but not Edge.
            case (DMStandardType.Edge):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Edge):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:" + standardType + ":FILTer " + filterType);
                  break;
                case (DMFilterType.Is95Eq):
                  WriteDevice(":RADio:" + standardType + ":FILTer IS95_EQ");
                  break;
                case (DMFilterType.Is95Mod):
                  WriteDevice(":RADio:" + standardType + ":FILTer IS95_MOD");
                  break;
                case (DMFilterType.Is95ModEq):
                  WriteDevice(":RADio:" + standardType + ":FILTer IS95_MOD_EQ");
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            // Wcdma writes the downlink filter and has no IS95 equalized or modified variants.
            case (DMStandardType.Wcdma):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Wcdma):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:WCDMa:TGPP:DLINk:FILTer " + filterType);
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            default:
              mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetFilter"));
              break;
          }
          break;
        case (DMModeType.AppsArb):
          switch (standardType.Trim()) {
            case (DMStandardType.Wcdma):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Wcdma):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:WCDMa:TGPP:ARB:FILTer " + filterType);
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            case (DMStandardType.CdmaOne.Base):
            case (DMStandardType.CdmaOne.Mobile):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Wcdma):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:CDMA:ARB:FILTer " + filterType);
                  break;
                case (DMFilterType.Is95Eq):
                  WriteDevice(":RADio:CDMA:ARB:FILTer IS95_EQ");
                  break;
                case (DMFilterType.Is95Mod):
                  WriteDevice(":RADio:CDMA:ARB:FILTer IS95_MOD");
                  break;
                case (DMFilterType.Is95ModEq):
                  WriteDevice(":RADio:CDMA:ARB:FILTer IS95_MOD_EQ");
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            case (DMStandardType.Cdma2000.Base):
            case (DMStandardType.Cdma2000.Mobile):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Wcdma):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:CDMA2000:ARB:FILTer " + filterType);
                  break;
                case (DMFilterType.Is95Eq):
                  WriteDevice(":RADio:CDMA2000:ARB:FILTer IS95_EQ");
                  break;
                case (DMFilterType.Is95Mod):
                  WriteDevice(":RADio:CDMA2000:ARB:FILTer IS95_MOD");
                  break;
                case (DMFilterType.Is95ModEq):
                  WriteDevice(":RADio:CDMA2000:ARB:FILTer IS95_MOD_EQ");
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            case (DMStandardType.Ac4fm):
            case (DMStandardType.Acqpsk):
            case (DMStandardType.Cdpd):
            case (DMStandardType.Dect):
            case (DMStandardType.Edge):
            case (DMStandardType.Gsm):
            case (DMStandardType.Nadc):
            case (DMStandardType.Pdc):
            case (DMStandardType.Phs):
            case (DMStandardType.Pwt):
            case (DMStandardType.Tetra):
              switch (filterType.Trim()) {
                case (DMFilterType.Ac4fm):
                case (DMFilterType.Gaussian):
                case (DMFilterType.Nyquist):
                case (DMFilterType.Rectangle):
                case (DMFilterType.Rnyquist):
                case (DMFilterType.Wcdma):
                case (DMFilterType.Is95):
                  WriteDevice(":RADio:DMODulation:ARB:FILTer " + filterType);
                  break;
                case (DMFilterType.Is95Eq):
                  WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_EQ");
                  break;
                case (DMFilterType.Is95Mod):
                  WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD");
                  break;
                case (DMFilterType.Is95ModEq):
                  WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD_EQ");
                  break;
                default:
                  mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("filterType: " + filterType +
                    " not found." + Environment.NewLine + "In class: {0} method: {1}",
                    this.GetType().Name, "DMSetFilter"));
                  break;
              }
              break;
            default:
              mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("standardType: " + standardType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetFilter"));
              break;
          }
          break;
        default:
          mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetFilter"));
          break;
      }
    }

    /// <summary>
    /// Set the ESG Digital Modulation Format Type.
    /// supported types are:
    /// [BPSK, C4fm, D8psk, Edge, Fsk16, Fsk2, Fsk4, Fsk8, GrayQpsk,
    /// Is95Oqpsk, Is95Qpsk, Msk, Oqpsk, P4Dqpsk, Psk16, Psk8, Qam128,
    /// Qam16, Qam32, Qam64, Qam256, Qpsk]
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="formatType">String value of the desired format type.</param>
    public virtual void DMSetFormat(string modeType, string formatType) {
      switch (modeType.Trim()) {
        case (DMModeType.CustomArb):
          switch (formatType.Trim()) {
            case (DMFormatType.Bpsk):
            case (DMFormatType.C4fm):
            case (DMFormatType.D8psk):
            case (DMFormatType.Edge):
            case (DMFormatType.Fsk2):
            case (DMFormatType.Fsk4):
            case (DMFormatType.Fsk8):
            case (DMFormatType.Fsk16):
            case (DMFormatType.GrayQpsk):
            case (DMFormatType.Is95Oqpsk):
            case (DMFormatType.Is95Qpsk):
            case (DMFormatType.Msk):
            case (DMFormatType.Oqpsk):
            case (DMFormatType.P4Dqpsk):
            case (DMFormatType.Psk8):
            case (DMFormatType.Psk16):
            case (DMFormatType.Qam16):
            case (DMFormatType.Qam32):
            case (DMFormatType.Qam64):
            case (DMFormatType.Qam128):
            case (DMFormatType.Qam256):
            case (DMFormatType.Qpsk):
              DirectIO.WriteDevice(":RADio:DMODulation:ARB:MODulation:TYPE " + formatType);
              break;
            default:
              mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("formatType: " + formatType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetFormat"));
              break;
          }
          break;
        case (DMModeType.CustomRt):
          switch (formatType.Trim()) {
            case (DMFormatType.Bpsk):
            case (DMFormatType.C4fm):
            case (DMFormatType.D8psk):
            case (DMFormatType.Edge):
            case (DMFormatType.Fsk2):
            case (DMFormatType.Fsk4):
            case (DMFormatType.Fsk8):
            case (DMFormatType.Fsk16):
            case (DMFormatType.GrayQpsk):
            case (DMFormatType.Is95Oqpsk):
            case (DMFormatType.Is95Qpsk):
            case (DMFormatType.Msk):
            case (DMFormatType.Oqpsk):
            case (DMFormatType.P4Dqpsk):
            case (DMFormatType.Psk8):
            case (DMFormatType.Psk16):
            case (DMFormatType.Qam16):
            case (DMFormatType.Qam32):
            case (DMFormatType.Qam64):
            case (DMFormatType.Qam128):
            case (DMFormatType.Qam256):
            case (DMFormatType.Qpsk):
              DirectIO.WriteDevice(":RADio:CUSTom:MODulation:TYPE " + formatType);
              break;
            default:
              mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("formatType: " + formatType +
                " not found." + Environment.NewLine + "In class: {0} method: {1}",
                this.GetType().Name, "DMSetFormat"));
              break;
          }
          break;
        default:
          mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetFormat"));
          break;
      }
    }

    /// <summary>
    /// Set the ESG Digital Modulation Symbol Rate.
    /// The GUI shows MHz as the units, but the ESG uses Hz.
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="symbolRate_MHz">Symbol Rate (valid range: 1 - 50)</param>
    public virtual void DMSetSymbolRate(string modeType, double symbolRate_MHz) {
      // modeType is not trimmed here, unlike the other DM methods, so " CustomArb" falls through
      // to the error log.
      switch (modeType) {
        case (DMModeType.CustomArb):
          // MHz to Hz: 2.5 MHz is sent as 2500000.
          DirectIO.WriteDevice(":RADio:DMODulation:ARB:SRATe " + (symbolRate_MHz * 1e6).ToString());
          break;
        case (DMModeType.CustomRt):
          DirectIO.WriteDevice(":RADio:CUSTom:SRATe " + (symbolRate_MHz * 1e6).ToString());
          break;
        default:
          mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
            " not found." + Environment.NewLine + "In class: {0} method: {1}",
            this.GetType().Name, "DMSetSymbolRate"));
          break;
      }
    }

    /// <summary>
    /// Set the ESG Digital Modulation FSK Deviation (in MHz)
    /// </summary>
    /// <param name="modeType">String value of the desired mode type:
    /// {DualArb, CustomArb, AppsRt, CustomRt, AppsArb}</param>
    /// <param name="deviation_MHz"></param>
    public virtual void DMSetFskDeviation(string modeType, double deviation_MHz)
    {
        switch (modeType.Trim())
        {
            case (DMModeType.CustomArb):
                // MHz to Hz: 0.01 MHz is sent as 10000.
                DirectIO.WriteDevice(":RADio:DMODulation:ARB:MODulation:FSK:DEViation " + (deviation_MHz * 1e6).ToString());
                break;
            case (DMModeType.CustomRt):
                DirectIO.WriteDevice(":RADio:CUSTom:MODulation:FSK " + (deviation_MHz * 1e6).ToString());
                break;
            default:
                mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("modeType: " + modeType +
                  " not found." + Environment.NewLine + "In class: {0} method: {1}",
                  this.GetType().Name, "DMSetFskDeviation"));
                break;
        }
    }

        /// <summary>
        /// Gets/Sets IQ State, only applicable on digital dut
        /// </summary>
        public virtual bool DMState
        {
            get
            {
                // A non-digital DUT reads as false without a query. The setter writes on every
                // DUT.
                if (this.IsDigitalDut)
                    return (QueryDevice(":SOUR:DM:STAT?") == "1");
                else
                    return false;
            }
            set
            {
                WriteDevice(string.Format(":SOUR:DM:STAT {0}", value ? 1 : 0));
            }
        }

        /// <summary>
        /// Gets/Sets Modulation source of IQ, only applicable on digital dut
        /// </summary>
  public virtual string DMSource{
      get {
        // A non-digital DUT reads as an empty string without a query. The setter writes on every
        // DUT.
        if (this.IsDigitalDut)
          return QueryDevice(":DM:SOURce?");
        else
          return "";
      }
      set{
        WriteDevice(":DM:SOURce " + value);
      }
      }


        /// <summary>
        /// Gets/Sets External IQ modulation source.
        /// </summary>
        public virtual string ExtDMSource 
        {
        get 
          {
          if (this.IsDigitalDut)
            return QueryDevice(":DM:EXT:SOURce?");
          else
            return "";
        }
          set 
          {
          WriteDevice(":DM:EXT:SOURce " + value);
        }
      }
        /// <summary>
        /// Gets/Sets the IQ Auto attenuation configuration.  Default is manual.
        /// </summary>
        public virtual string IQAutoAttenConfiguration
        {
            get
            {
                // Written and then read separately rather than with QueryDevice.
                WriteDevice("dm:mod:att:auto?");

                // Reads back only "Auto" or "Default", never "Manual".
                return ReadDevice() == "1" ? "Auto" : "Default";
            }
            set
            {
                // Only the exact string "Auto" enables auto attenuation. "Manual", "Default" and
                // any other value turn it off.
                if (value == "Auto")
                    WriteDevice("dm:mod:att:auto on");
                else
                    WriteDevice("dm:mod:att:auto off");
            }
        }
        /// <summary>
        /// Gets/Sets the offset frequency of the vector modulator, used for Arb calibration
        /// </summary>
        public virtual double ArbBasebandFreqOffset_Hz
        {
            get
            {
                double retVal;
                QueryDevice("SERVice:PRODuction:CALibrate:SOURce:FREQuency:OFFSet?", out retVal);
                return retVal;
            }
            set
            {
                WriteDevice("SERVice:PRODuction:CALibrate:SOURce:FREQuency:OFFSet " + value);
            }
        }

        public virtual double ArbRunTimeScalingPercent
        {
              get {
                return Convert.ToDouble(QueryDevice(":RAD:ARB:RSCALING?"), CultureInfo.InvariantCulture);
              }
              set { WriteDevice(":RAD:ARB:RSCALING " + value.ToString()); }
        }

        public virtual double ArbClockRate_MHz {
          get {
                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.INFO, "Query source for for current Arb clock rate in MHz.");
                // The instrument reports Hz. Example: 100000000 becomes 100 MHz.
                return Convert.ToDouble(QueryDevice(":RAD:DMOD:ARB:SCLOCK:RATE?"), CultureInfo.InvariantCulture)/1e6;
              }
              set {
                String unit = "MHz";
                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.INFO, "Set Arb clock rate in MHz.");
                // The unit is appended with no space, for example "RATE 100MHz".
                WriteDevice(":RAD:DMOD:ARB:SCLOCK:RATE " + value.ToString() + unit);
              }
        }
        /// <summary>
        /// Query/Set the state of the current DualArb file.
        /// </summary>
        public virtual bool ArbState
        {
            get
            {
                // Some Digital ESG drivers appear to inherit this class (e.g. 5181A.cs).
              
               if (this.IsDigitalDut) 
                 return QueryDevice(":RADio:ARB:STATe?") == "1";
               else
                 return false; // Measurement assumes its false.. seems to be safer for most cases (ARB-less ESG).
            }
            set
            {
              WriteDevice(":RADio:ARB:STATe " + (value ? "1" : "0"));
            }
        }
        /// <summary>
        /// get/set the PSG RT Custom state in RF Personality
        /// </summary>
        public virtual bool RealTimeCustomState{
          get {
               if (this.IsDigitalDut) 
                 return QueryDevice(":RADio:CUSTom:STATe?") == "1";
               else
                 return false; // Measurement assumes its false.. seems to be safer for most cases (ARB-less ESG).
            }
            set
            {
            // On a non-digital DUT the write is skipped silently.
            if(this.IsDigitalDut) WriteDevice(":RADio:CUSTom:STATe " + (value ? "1" : "0"));
            }
        }

        /// <summary>
        /// Query/Set the state of the dual arb modulation within custom arb (python files).
        /// </summary>
        public virtual bool ArbCustomState
        {
            get
            {
               if (this.IsDigitalDut) 
                 return QueryDevice(":RADio:DMODulation:ARB:STATe?") == "1";
               else
                 return false; // Measurement assumes its false.. seems to be safer for most cases (ARB-less ESG).
            }
            set
            {
            // On a non-digital DUT the write is skipped silently.
            if(this.IsDigitalDut) WriteDevice(":RADio:DMODulation:ARB:STATe " + (value ? "1" : "0"));
            }
        }

        /// <summary>
        /// Query Instrument for proper status after performing full list of cals.
        /// </summary>
        public virtual bool IQCalFull()
        {
            // 300000 ms is the 5 minute limit used by OperationComplete below.
            int timeoutInMilliSeconds = 300000; // 5 min Timeout
            bool retVal = true;
            string error = "";

            try
            {
                this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "*Executing Full IQ Calibration ...", timeoutInMilliSeconds);
                // Clears the status and error queue first, so the GetError read in the finally
                // block refers to this calibration and not to earlier commands.
                WriteDevice("*CLS");
                WriteDevice("CAL:IQ:TYPE FULL");
                WriteDevice("CAL:IQ:FULL");
                // A timeout throws into the catch below, so the method returns false instead of
                // passing the exception to the caller.
                if (!OperationComplete(timeoutInMilliSeconds))
                {
                    throw new Exception("Full IQ Calibration timed out after 5 minutes!");
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, ex.Message); ;
            }//end catch
            finally
            {
                this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "Full IQ Calibration Complete");
                error = GetError();
                // The finally block runs after success, failure or timeout. Any error text
                // containing "517" anywhere marks the calibration as failed.
                if (error.Contains("517"))
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("The Full IQ Calibration failed." +
                        Environment.NewLine +
                        "In class: {0} method: {1}", this.GetType().Name, "IqCalFull"));
                    retVal = false;
                }
                else
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, error);
                }
            }//end finally

            return retVal;
        }

        /// <summary>
        /// Query Instrument for proper status after performing DC IQ Modulator Cals.
        /// </summary>
        public virtual bool IQCalDc()
        {
            // 60000 ms is the 1 minute limit used by OperationComplete below.
            int timeoutInMilliSeconds = 60000; // 1 min Timeout
            bool retVal = true;
            string error = "";

            try
            {
                // Clears the error queue so the GetError in the finally block reports only this
                // calibration.
                WriteDevice("*CLS");
                this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "Executing DC IQ Calibration ...", timeoutInMilliSeconds);
                WriteDevice("CAL:IQ:TYPE DC");
                WriteDevice("CAL:IQ:DC");
                if (!OperationComplete(timeoutInMilliSeconds))
                {
                    throw new Exception("DC IQ Calibration timed out after 1 minute!");
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, ex.Message); ;
            }//end catch
            finally
            {
                this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "DC IQ Calibration Complete");
                error = GetError();
                // Text containing "517" marks failure, whether the calibration finished or timed
                // out.
                if (error.Contains("517"))
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("The DC IQ Calibration failed." +
                        Environment.NewLine +
                        "In class: {0} method: {1}", this.GetType().Name, "IqCalDc"));
                    retVal = false;
                }
                else
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, error);
                }
            }//end finally

            return retVal;
        }

        /// <summary>
        /// Restore the factory cal data and perform the full IQ calibration on it.
        /// </summary>
        public virtual bool IQCalFactory()
        {
            // Restores every cal array, which also empties the whole values cache, before running
            // the full IQ calibration.
            CalArrayRestore();
            return IQCalFull();
        }

        /// <summary>
        /// Query Instrument for proper status after performing the User IQ Calibration between two frequencies.
        /// </summary>
        public virtual bool IQCalUser(double startFrequency, double stopFrequency)
        {
            // 300000 ms is the 5 minute limit for the user calibration.
            int timeoutInMilliSeconds = 300000; // 5 min Timeout
            bool retVal = true;
            string error = "";

            try
            {
                WriteDevice("*CLS");
                this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "Executing User IQ Calibration ...", timeoutInMilliSeconds);
                // Start and stop are sent as given, with no scaling and no unit suffix.
                WriteDevice("CAL:IQ:START " + startFrequency);
                WriteDevice("CAL:IQ:STOP " + stopFrequency);
                WriteDevice("CAL:IQ:USER");
                if (!OperationComplete(timeoutInMilliSeconds))
                {
                    throw new Exception("User IQ Calibration timed out after 5 minutes!");
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, ex.Message); ;
            }//end catch
            finally
            {
                this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "User IQ Calibration Complete");
                error = GetError();
                // Same "517" test as the other IQ calibrations; the finally block runs even after
                // a timeout.
                if (error.Contains("517"))
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, string.Format("The User IQ Calibration failed." +
                        Environment.NewLine +
                        "In class: {0} method: {1}", this.GetType().Name, "IqCalUser"));
                    retVal = false;
                }
                else
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.ERROR, error);
                }
            }//end finally

            return retVal;
        }

        /// <summary>
        /// Performs a full startup preset.  Waits up to 10 minutes for PSG to reboot.
        /// Instrument connection must be retained.
        /// </summary>
        public virtual void PowerOnPreset()
        {
            // The caller's timeout is saved here and put back on both the success path and the
            // give-up path. Callers keep their own timeout after a reboot.
            int timeout_original = TimeOut_ms;
            this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "Presetting DUT ...", 30);
            WriteDevice("SYST:PON:TYPE PRESET");
            WriteDevice("SYST:PRES:TYPE NORMAL");
            // Triggers the power-up cycle; the connection drops after this. The two lines above
            // set the power-on and preset type that the cycle uses.
            WriteDevice("SERV:PRODUCTION:PUP");
            // Every probe during the reboot uses this short timeout, so each failed *OPC? attempt
            // returns within about a second instead of blocking.
            TimeOut_ms = 1000; // reduce the timeout to speed up failure.  Do not want 20 second timeout on failure.

            //Allow 10 minutes for the instrument to reestablish VISA connection.
            bool identResponse;
            // The 600000 ms (10 minute) limit is counted from this point, so it includes the 45 s
            // initial sleep.
            DateTime startTime = DateTime.Now;
            //Give the instrument a moment to shut down before querying.
            identResponse = false;
            // Waits 45 s before the first probe so the probe does not reach the instrument before
            // it has gone down and get a reply from the old session.
            MiscUtils.sleep(45000);
            // Loops with no pause between probes; each pass is paced only by the 1000 ms timeout
            // of the failed query.
            while (!identResponse)
            {
                //A VISA failure should simply mean that the instrument had not rebooted yet.
                try
                {
                    // Every exception from this query is swallowed and treated as "not back yet".
                    // Only the 10 minute limit ends the loop without a reply.
                    QueryDevice("*OPC?");
                    identResponse = true;
                }
                catch
                {
                }

                //  Check for reboot/reconnect timeout.
                if ((DateTime.Now - startTime).TotalMilliseconds > 600000)
                {
                    string msg = "Error during DUT Power On Preset.  Failed to reestablish connection to DUT.";
                    this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, msg);
                    TimeOut_ms = timeout_original;
                    throw new Exception(msg);
                }
            }
            // Gives the instrument a further 3 s after its first reply before the caller sends
            // commands.
            MiscUtils.sleep(3000);
            TimeOut_ms = timeout_original;
            this.mCommonLib.LogInfo(LogVerbosityEnum.INFO, "DUT Preset");
        }

        /// <summary>
        /// Reset the instrument and put it into a defined state, return an immediate response;
        /// Will not result in a reconnection process in the driver.
        /// </summary>
        public virtual void Preset() {
            WriteDevice("SYST:PON:TYPE PRESET");
            WriteDevice("SYST:PRES:TYPE NORMAL");
            // Returns without waiting for the reset to finish; callers that need the new state
            // must wait themselves.
            WriteDevice("*RST");
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.INFO, "DUT Preset");
        }

        /// <summary>
        /// Query/Set the Modulation state of the instrument.
        /// </summary>
        public virtual bool ModulationState
        {
            get
            {
                return QueryDevice("OUTput:MODulation:STATe?") == "1";
            }
            set
            {
                WriteDevice(string.Format("OUTput:MODulation:STATe {0}", value ? 1 : 0));
            }
        }

        /// <summary>
        /// Query/Set the RF state of the instrument.
        /// </summary>
        public virtual bool RFState
        {
            get
            {
                return QueryDevice("output:stat?") == "1";
            }
            set
            {
                WriteDevice(string.Format("OUTput:STATe {0}", value ? 1 : 0));
            }
        }

        #region DisplayInstrumentInfo
        /// <summary>
        /// Displays instrument name, serial number, and firmware version.
        /// </summary>
        public virtual void DisplayInstrumentInfo()
        {
            string idn = QueryDevice("*idn?");

            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.INFO, string.Format("{0,-20}{1}", "IDN Query: ", idn));
        }
        #endregion


        /// <summary>
        /// Write value to a diagnostic latch.
        /// </summary>
        /// <param name="latchName">get names from the instruments programming guide</param>
        /// <param name="value">value of the diagnostic latch</param>
        public virtual void LatchWrite(string latchName, string value) {
            // Parsed with InvariantCulture. A comma is taken as a group separator, so "1,5"
            // becomes 15.
            LatchWrite(latchName, Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }
        public virtual void LatchWrite(string latchName, double value) {
            LatchSelect(latchName);
            WriteDevice(string.Format(CultureInfo.InvariantCulture, "diag:latch:val {0}", value));
        }

        private void LatchSelect(string latchName) {
          string current = QueryDevice("diag:latch:sel?");
          // The latch is selected again only when it differs from the current selection, which
          // skips the 100 ms settle wait for repeated access to the same latch.
          if (latchName != current) {
            WriteDevice(string.Format("diag:latch:sel \"{0}\"", latchName));
            System.Threading.Thread.Sleep(100);
          }
        }

        /// <summary>
        /// Reads value from diagnostic latch
        /// </summary>
        /// <param name="latchName">get names from the instruments programming guide</param>
        /// <returns>Returns the value of the diagnostic latch</returns>
        public virtual double LatchRead(string latchName) {
            LatchSelect(latchName);
            return Convert.ToDouble(QueryDevice("diag:latch:val?"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads value of ABUS. 
        /// Includes a delay for ABUS measurement to settle after an ABUS Cal.
        /// </summary>
        /// <param name="abusName">get names from the instruments programming guide</param>
        /// <param name="numSamples">Number of samples for the ABUS measurement.</param>
        /// <param name="period_Usec">Resolution of the ABUS measurement (in usec).</param>
        /// <param name="delay_ms">Amount of time (in ms) to pause before taking measurement.</param>
        /// <returns>Returns the value of the ABUS</returns>
        public virtual double AbusRead(string abusName, int numSamples, double period_Usec, double delay_ms){
            WriteDevice(String.Format(CultureInfo.InvariantCulture, "diag:bloc:abus \"{0}\"", abusName));
            // delay_ms is truncated to whole milliseconds, for example 2.7 becomes 2.
            MfgUtils.MiscUtils.sleep((int)delay_ms);
            // Example: 100 samples at 10 usec gives "diag:bloc:abus:aver? 100,10"; the reply is
            // read separately below.
            WriteDevice(String.Format(CultureInfo.InvariantCulture, "diag:bloc:abus:aver? {0},{1}", numSamples, period_Usec));
            return Convert.ToDouble(this.ReadDevice(), CultureInfo.InvariantCulture);

        }

        public virtual void AbusCalNode(string abusNode, int numAverage, int period) {
            WriteDevice(string.Format("diag:bloc:abus \"{0}\";", abusNode));
            // Waits 100 ms after selecting the node before starting the calibration.
            MfgUtils.MiscUtils.sleep(100);
            WriteDevice(string.Format("diag:bloc:abus:cal {0},{1}", numAverage, period));
            // Waits up to 20000 ms for the calibration; a timeout is not reported to the caller.
            OperationComplete(20000);
        }

        /// <summary>
        /// Parse module part number from service:production:card:data? query
        /// </summary>
        /// <param name="moduleName">Module name to query.</param>
        /// <returns>Part Number as a string.</returns>
        public string ModulePartNumber(string moduleName) {
            String data;
            try {
                data = QueryDevice("serv:prod:card:data? \"" + moduleName + "\"");
                // The reply's outer quotes are trimmed and it is split on commas. Field 0 is the
                // hardware ID, 1 the part number, 2 the serial number, 3 the VUF and 4 the option
                // revision. Example: "A,B,C,D,E" gives part number "B".
                data = data.Trim(new char[] { '"' });
                return data.Split(new char[] { ',' })[1];
            }
            catch {
                // Any failure, including a reply with too few fields, is replaced by this generic
                // message and the original exception is lost.
                throw new Exception ("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        /// <summary>
        /// Parse module serial number from service:production:card:data? query.
        /// </summary>
        /// <param name="moduleName">Module name to query.</param>
        /// <returns>Serial Number as a string.</returns>
        public string ModuleSerialNumber(string moduleName) {
            String data;
            try {
                data = QueryDevice("serv:prod:card:data? \"" + moduleName + "\"");
                data = data.Trim(new char[] { '"' });
                // A reply with fewer than three fields throws and is reported with the generic
                // message.
                return data.Split(new char[] { ',' })[2];
            }
            catch {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }

        /// <summary>
        /// Parse Module VUF from the service:production:card:data? query
        /// </summary>
        /// <param name="moduleName">Module name to parse.</param>
        /// <returns>The Version-Update-Feature for the module.</returns>
        public string ModuleVuf(string moduleName) {
            String data;
            try {
                data = QueryDevice("serv:prod:card:data? \"" + moduleName + "\"");
                data = data.Trim(new char[] { '"' });
                // With no comma, the whole trimmed reply is returned as the VUF.
                if (data.Contains(",")) return data.Split(new char[] { ',' })[3];
                else return data;
            }
            catch {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }

        /// <summary>
        /// Parse Module Hardware ID from the service:production:card:data? query
        /// </summary>
        /// <param name="moduleName">Module name to parse.</param>
        /// <returns>Hardware ID for the module.</returns>
        public string ModuleHWID(string moduleName) {
            String data;
            try {
                data = QueryDevice("serv:prod:card:data? \"" + moduleName + "\"");
                data = data.Trim(new char[] { '"' });
                // With no comma, the whole trimmed reply is returned as the hardware ID.
                if (data.Contains(",")) return data.Split(new char[] { ',' })[0];
                else return data;
            }
            catch {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }

        /// <summary>
        /// Parse Module Option Revision from the service:production:card:data? query
        /// </summary>
        /// <param name="moduleName">Module name to parse.</param>
        /// <returns>Option Revision for the module.</returns>
        public string ModuleOFRev(string moduleName) {
            String data;
            try {
                data = QueryDevice("serv:prod:card:data? \"" + moduleName + "\"");
                data = data.Trim(new char[] { '"' });
                // A reply that has commas but fewer than five fields throws and is reported with
                // the generic message.
                if (data.Contains(",")) return data.Split(new char[] { ',' })[4];
                else return data;
            }
            catch {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }

        /// <summary>
        /// Turn AM on path.
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        public virtual void AMState(string amPath, bool state)
        {
            WriteDevice(String.Format("{0}:STAT {1}", amPath, state ? 1 : 0));
        }

        protected virtual bool AMStateGet() {
          // True when either AM path is on.
          return QueryDevice(String.Format("AM1:STATE?"))=="1"
            || QueryDevice(String.Format("AM2:STATE?")) == "1";
        }

        protected virtual double AMDepthGet() {
          double retval = 0.0;
          // AM1 takes precedence when both are on. The result is 0.0 when neither is on.
          if (QueryDevice(String.Format("AM1:STATE?")) == "1")
            QueryDevice(String.Format("AM1:DEPTH?"), out retval);
          else if (QueryDevice(String.Format("AM2:STATE?")) == "1")
            QueryDevice(String.Format("AM2:DEPTH?"), out retval);
          return retval;
        }

        /// <summary>
        /// Select AM source.
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        public virtual void AMSource(string amPath, string analogModulationSource)
        {
            WriteDevice(String.Format("{0}:SOUR {1}", amPath, analogModulationSource));
        }

        /// <summary>
        /// Select AM source internal rate.
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        /// <param name="rate_Hz">the rate of the internal AM tone in Hz</param>
        public virtual void AMRate(string amPath, string analogModulationSource, double rate_Hz)
        {
            WriteDevice(String.Format("{0}:{1}:FREQ {2} HZ", amPath, analogModulationSource, rate_Hz));
        }

        /// <summary>
        /// Set AM depth in linear percentage. The valid range varies with instrument type.
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        /// <param name="amDepth">Linear depth percentage</param>
        public virtual void AMDepth(string amPath, double amDepth)
        {
            // The type is set before the depth, so the depth is read as a linear value.
            WriteDevice(String.Format("{0}:TYPE LIN", amPath));
            WriteDevice(String.Format("{0}:DEPTH {1}", amPath, amDepth));
        }

        /// <summary>
        /// Set AM depth in decibel percentage. The valid range varies with instrument type.
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        /// <param name="amDepth_dB">Decibel depth percentage</param>
        public virtual void AMExponentialDepth(string amPath, double amDepth_dB)
        {
            // The type is set before the depth, so the value goes to the exponential (dB) depth.
            WriteDevice(String.Format("{0}:TYPE EXP", amPath));
            WriteDevice(String.Format("{0}:EXP {1}", amPath, amDepth_dB));
        }

        /// <summary>
        /// Set AM External source coupling.
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        /// <param name="coupling">State the coupling as AC or DC</param>
        public virtual void AMCoupling(string amPath, string analogModulationSource, string coupling)
        {
              WriteDevice(String.Format("{0}:{1}:COUP {2}", amPath, analogModulationSource, coupling));
        }

        /// <summary>
        /// Set AM deep modulation mode (not supported on all instruments).
        /// </summary>
        /// <param name="amPath">get names from instrument's programming guide</param>
        /// <param name="amMode">EsgCompatibleDutBase.AMModeType</param>
        public virtual void AMMode(string amPath, string amMode)
        {
              WriteDevice(String.Format("{0}:MODE {1}", amPath, amMode));
        }

        /// <summary>
        /// Turn FM on path.
        /// </summary>
        /// <param name="fmPath">get names from instrument's programming guide</param>
        public virtual void FMState(string fmPath, bool state)
        {
            WriteDevice(String.Format("{0}:STAT {1}", fmPath, state ? 1 : 0));
        }

        /// <summary>
        /// Select FM source.
        /// </summary>
        /// <param name="fmPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        public virtual void FMSource(string fmPath, string analogModulationSource)
        {
            WriteDevice(String.Format("{0}:SOUR {1}", fmPath, analogModulationSource));
        }

        /// <summary>
        /// Set FM deviation.  Units must be HZ at minimum.  These instruments support KHz and MHz units when writing.
        /// </summary>
        /// <param name="fmPath">get names from instrument's programming guide</param>
        /// <param name="fmDeviation_Hz">State the deviation in Hz</param>
        public virtual void FMDeviation(string fmPath, double fmDeviation_Hz)
        {
            // The explicit HZ suffix fixes the unit, whatever unit the instrument is set to by
            // default.
            WriteDevice(String.Format("{0}:DEV {1} HZ", fmPath, fmDeviation_Hz));
        }

        /// <summary>
        /// Set FM External source coupling.
        /// </summary>
        /// <param name="fmPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        /// <param name="coupling">State the coupling as AC or DC</param>
        public virtual void FMCoupling(string fmPath, string analogModulationSource, string coupling)
        {
            WriteDevice(String.Format("{0}:{1}:COUP {2}", fmPath, analogModulationSource, coupling));
        }

        /// <summary>
        /// Select FM source internal rate.
        /// </summary>
        /// <param name="fmPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        /// <param name="rate_Hz">the rate of the internal FM tone in Hz</param>
        public virtual void FMRate(string fmPath, string analogModulationSource, double rate_Hz)
        {
            WriteDevice(String.Format("{0}:{1}:FREQ {2} HZ", fmPath, analogModulationSource, rate_Hz));
        }

        /// <summary>
        /// Turn PM on path.
        /// </summary>
        /// <param name="pmPath">get names from instrument's programming guide</param>
        public virtual void PMState(string pmPath, bool state)
        {
            WriteDevice(String.Format("{0}:STAT {1}", pmPath, state ? 1 : 0));
        }

        /// <summary>
        /// Select PM source.
        /// </summary>
        /// <param name="pmPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        public virtual void PMSource(string pmPath, string analogModulationSource)
        {
            WriteDevice(String.Format("{0}:SOUR {1}", pmPath, analogModulationSource));
        }

        /// <summary>
        /// Set PM deviation.  Units must be RAD.  These instruments support rad and mrad units when writing.
        /// </summary>
        /// <param name="pmPath">get names from instrument's programming guide</param>
        /// <param name="pmDeviation_rad">State the deviation in rad</param>
        public virtual void PMDeviation(string pmPath, double pmDeviation_rad)
        {
            WriteDevice(String.Format("{0}:DEV {1}", pmPath, pmDeviation_rad));
        }

        /// <summary>
        /// Set PM External source coupling.
        /// </summary>
        /// <param name="pmPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        /// <param name="coupling">State the coupling as AC or DC</param>
        public virtual void PMCoupling(string pmPath, string analogModulationSource, string coupling)
        {
            WriteDevice(String.Format("{0}:{1}:COUP {2}", pmPath, analogModulationSource, coupling));
        }

        /// <summary>
        /// Select PM source bandwidth: NORMAL or HIGH
        /// </summary>
        /// <param name="pmPath">get names from instrument's programming guide</param>
        /// <param name="pmBandwidth">EsgCompatibleDutBase.PMBandwidthType</param>
        public virtual void PMBandwidth(string pmPath, string pmBandwidth)
        {
            // Unlike the other PM commands, this one carries the SOUR: prefix.
            WriteDevice(String.Format("SOUR:{0}:BAND {1}", pmPath, pmBandwidth));
        }

        /// <summary>
        /// Select PM source internal rate.
        /// </summary>
        /// <param name="pmPath">get names from instrument's programming guide</param>
        /// <param name="analogModulationSource">EsgCompatibleDutBase.AnalogModulationSourceType</param>
        /// <param name="rate_Hz">the rate of the internal PM tone in Hz</param>
        public virtual void PMRate(string pmPath, string analogModulationSource, double rate_Hz)
        {
            WriteDevice(String.Format("{0}:{1}:FREQ {2} HZ", pmPath, analogModulationSource, rate_Hz));
        }

        /// <summary>
        /// Store the current calibration to non-volatile memory.
        /// </summary>
        public virtual void CalStoreToEeprom() {
          WriteDevice("SERVice:CALibrate:SOURce:CAL:EEPRom:STORe");
        }

        #region Cal Service Data

        /// <summary>
        /// Store the named cal array.
        /// </summary>
        /// <param name="calArrayName"></param>
        public virtual void CalStore(string calArrayName) {
            WriteDevice(string.Format("SERV:PRODUCTION:CAL:STORE \"{0}\"", calArrayName));  //Store to volatile copy because rexec has write privlege anyway.
        }

        /// <summary>
        /// configure the size of a cal array (this command will set the size, default value for all memory in array)
        /// </summary>
        /// <param name="calArrayName">Name of the Cal Array to Resize</param>
        /// <param name="size">Size to set the array to</param>
        public virtual void CalArrayResize(string calArrayName, int size) {
            // A name not on the instrument is silently ignored; nothing is sent and no error is
            // raised.
            if (this.CalArrayExist(calArrayName)) {
                string cmd = string.Format("SERV:PROD:CAL:SIZE \"{0}\", {1}",
                  calArrayName, size);
                this.WriteDevice(cmd);
                // Keeps the cached size in step with the instrument so CalArrayElementExist
                // accepts the new index range. The values cache is dropped because its length no
                // longer matches.
                mCalArrayNames[calArrayName] = size;
                mCalArraysRead.Remove(calArrayName);
            }
        }
        /// <summary>
        /// reinitializes or refreshes the cal values to the factory defaults. 
        /// This command calls a subset of the CALibrate:SERVice commands, 
        /// specifically :BUCKBOOST:AGILity:DEFault, 
        /// :LEVEL:COMPensation:STANdby:RESet, 
        /// :LEVEL:COMPensation:OPERating:RESet, and
        /// :PLL:REFResh. 
        /// The service factory calibration data can be refreshed without replacing 
        /// the complete instrument state with the preset factory default calibration 
        /// data. This command can be helpful when the cal data is either out of synch 
        /// with the analog circuit waveform and internal power search constants used by 
        /// the AFE or if at least one service factory calibration array has previously 
        /// been replaced.
        /// 
        /// NOTE: Execution of this command with send a status update to the registers 
        /// mapped to SERVice:OPERation.
        /// </summary>
        /// <remarks>This is only a good idea before "Executing Services Cals".</remarks>
        public virtual void CalRefresh() {
          WriteDevice("SERVice:CALibrate:REFResh");
        }

        /// <summary>
        /// Return a value from a cal array
        /// </summary>
        /// <param name="calArrayName">the name of the array to return the cal value from</param>
        /// <param name="index">the location to be returned from</param>
        /// <returns>the value at the given location</returns>
        public virtual double CalArrayReadElement(string calArrayName, int index) {
          double val;
            QueryDevice(string.Format("SERV:PRODUCTION:CAL? \"{0}\",{1}",
              calArrayName, index), out val);
            return val;
        }

        /// <summary>
        /// answer whether the named array is created on this instrument
        /// </summary>
        /// <param name="calArrayName">the name to use in the test</param>
        /// <returns>true when the array has been created</returns>
        public bool CalArrayExist(string calArrayName) { return CalArrayGetNames().ContainsKey(calArrayName); }
        /// <summary>
        /// compile and return a list of names of cal arrays on this dut
        /// </summary>
        /// <returns></returns>
        public List<string> CalArrayNames() { return new List<string>(CalArrayGetNames().Keys); }
        
        /// <summary>
        /// read the names of cal arrays and create a
        /// memory value for them if they haven't be found before
        /// </summary>
        private Dictionary<string,int> CalArrayGetNames() {
          // Names and sizes are read from the instrument only once. Arrays created or resized on
          // the instrument by other means are not seen until a new driver object is made.
          if (mCalArrayNames==null) {
            mCalArrayNames=new Dictionary<string,int>();
            WriteDevice("SERV:PROD:CAL:COUNT?");
            // Parsed without a culture argument; the reply is expected to be a plain integer
            // count.
            int count = Convert.ToInt32(ReadDevice());
            // Sends the list command once, then reads one name per "LIST?" query, count times in
            // all. The number of queries must equal the count read above.
            WriteDevice("SERV:PROD:CAL:LIST");
            for (int ii = 0; ii < count; ii++) {
              WriteDevice("SERV:PROD:CAL:LIST?");
              string name = ReadDevice();
              WriteDevice("SERV:PROD:CAL:SIZE? '" + name + "'");
              int value = Convert.ToInt32(ReadDevice());

              // Dictionary.Add throws ArgumentException if the instrument reports the same name
              // twice.
              mCalArrayNames.Add(name, value);
            }
          }
          return mCalArrayNames;
        }

        /// <summary>
        /// query to see if a specific element within an array exists on this dut
        /// </summary>
        private bool CalArrayElementExist(string calArrayName, int element) {
          // Valid indices are 0 to size-1. For an array of size 10, element 9 passes (9+1 <= 10)
          // and element 10 fails.
          if (element < 0 || !CalArrayGetNames().ContainsKey(calArrayName))
            return false;
          else return element+1 <= CalArrayGetNames()[calArrayName];
        }

        /// <summary>
        /// Write a value to a cal array
        /// </summary>
        /// <param name="value">the value to write</param>
        public virtual void CalArrayWriteElement(string calArrayName, int index, double value) {
          // Both checks use the cached names and sizes, not a fresh query. An out-of-range index
          // throws before anything is written.
          if (!CalArrayExist(calArrayName)) {
            string msg = string.Format("ERROR!!!  Attempting to write to non-existent cal array {0}.", calArrayName);
            throw new Exception(msg);
          }

          if (!CalArrayElementExist(calArrayName, index)) {
            string msg = string.Format("ERROR!!!  Attempting to write to non-existent index {0} within cal array {1}.",
              index, calArrayName);
            throw new Exception(msg);
          }
          
          // The cached copy is dropped before the write, so a later CalArrayRead queries the
          // instrument again.
          mCalArraysRead.Remove(calArrayName);
          // InvariantCulture keeps '.' as the decimal mark. A comma would be read as the next
          // argument in this comma-separated command.
          WriteDevice(string.Format(CultureInfo.InvariantCulture, ":SERV:PRODUCTION:CAL '{0}',{1},{2}",
            calArrayName, index, value));
        }

        /// <summary>
        /// Write an entire array.
        /// </summary>
        /// <param name="calArray">the array to write</param>
        public virtual void CalArrayWrite(string calArrayName, List<double> calArray) {
          // CalArrayWriteElement also removes this entry on every element; removing it here covers
          // an empty calArray, where no element is written.
          if (mCalArraysRead.ContainsKey(calArrayName))
             mCalArraysRead.Remove(calArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, string.Format("Storing {0} cal array ...", calArrayName), 10);
            int index = 0;
            // Writes from index 0 in list order. If calArray is longer than the array on the
            // instrument, the write throws partway, and the elements before that index have
            // already been changed.
            foreach (double value in calArray) {
              //Write value to array
              CalArrayWriteElement(calArrayName, index, value);
              index++;
            }
            //make sure we are seeing the results before resuming
            if (!OperationComplete(90000)) {
              throw new Exception("Instrument took too long to WriteCalArray");
            }            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, "Cal Array Stored");
        }

        /// <summary>
        /// Read an entire Cal Array, stored cache if needed to speed execution
        /// </summary>
        /// <param name="calArrayName">array to read</param>
        public virtual List<double> CalArrayRead(string calArrayName) {          
          List<double> arrayValues;
          // On a cache hit this returns the same List object that is held in the cache, so callers
          // must not modify it. Changing it would change every later read of that array.
          if (!mCalArraysRead.TryGetValue(calArrayName, out arrayValues)) {
            arrayValues = new List<double>();
            try {
              mCommonLib.LogInfo(LogVerbosityEnum.INFO, string.Format("Reading {0} ...", calArrayName));
              // The size is queried from the instrument each time rather than taken from
              // mCalArrayNames.
              int arraySize = CalArrayGetSize(calArrayName);
              double value;
              for (int ii = 0; ii < arraySize; ii++) {
                QueryDevice(string.Format("SERV:PRODUCTION:CAL? \"{0}\",{1}",
                calArrayName, ii), out value);
                arrayValues.Add(value);
              }
              // Added only after every element has been read. A failure partway caches nothing,
              // and the exception is rethrown after logging.
              mCalArraysRead.Add(calArrayName, arrayValues);
              mCommonLib.LogInfo(LogVerbosityEnum.INFO, string.Format("Array read"));
            }
            catch (Exception ex) {
              mCommonLib.LogInfo(LogVerbosityEnum.INFO, string.Format("Error reading {0}", calArrayName));
              throw ex;
            }
          }
          return arrayValues;
        }

        /// <summary>
        /// Return the given cal array size
        /// </summary>
        /// <param name="calArrayName">the name of the array to query</param>
        /// <returns>the length of the requested array</returns>
        public int CalArrayGetSize(string calArrayName) {
            string query = String.Format("SERV:PROD:CAL:SIZE? \"{0}\"", calArrayName);
            string result = QueryDevice(query);

            // Int32.Parse throws FormatException on a non-integer reply; that is not caught here.
            int size = Int32.Parse(result);
            return size;
        }

        public void CalArrayRestore(string calArrayName) {
          // Only this array's cache entry is dropped; other cached arrays are not affected by a
          // single-array restore.
          mCalArraysRead.Remove(calArrayName);
          WriteDevice("SERVice:CALibrate:RESTore '" + calArrayName + "'");
        }

        /// <summary>
        /// Leaves the values cache alone, because backing up does not change the arrays on the
        /// instrument.
        /// </summary>
        public void CalArrayBackup(string calArrayName) {
          WriteDevice("SERVice:CALibrate:BACKup '" + calArrayName + "'");
        }

        public void FileSystemUnlock() {
          WriteDevice("DIAGnostic:FILEsystem:UNLock MSUS_TRUE");
        }

        public void FileSystemLock() {
          // Locking uses the same UNLock command with MSUS_FALSE.
          WriteDevice("DIAGnostic:FILEsystem:UNLock MSUS_FALSE");
        }

        public void FileSystemBackup() {
          WriteDevice("DIAGnostic:FILEsystem:BACK");
        }

        public void FileCopy(string sourceFilePath, string destFilePath) {
          WriteDevice("mem:copy '" + sourceFilePath + "', '" + destFilePath + "'");
        }

      #endregion

        public void CalArrayBackup() {
          WriteDevice("SERVice:CALibrate:BACKup");
        }

        public void CalArrayRestore() {
          //OUCH... as we are restoring the service cal data,  mCalArraysRead CACHE BECOMES STALE.  CLEAR IT.
          mCalArraysRead.Clear();
          WriteDevice("SERVice:CALibrate:RESTore");
        }

        #endregion

    #endregion
    }
}
