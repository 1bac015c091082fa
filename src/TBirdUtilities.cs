//============================================================================
// TBirdUtilities provides useful function for T-Bird operations
//============================================================================
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;

namespace Agilent.Etms.DutDrivers.SS
{
	public class TBirdUtilities 
	{
        /// <summary>
        /// All members are static, so an instance carries no state.
        /// </summary>
        public TBirdUtilities() { }             // Sets this as a utility object only - not for instantiating

        /// <summary>
        /// Card type is cached in static fields for the life of the process and shared by every
        /// dut. Once isMw or isRf has run, later calls never query the instrument again, even for a
        /// different dut.
        /// </summary>
        static bool sRfKnown = false;
        static bool sRf = false;

        static bool sMwKnown = false;
        static bool sMw = false; 

    /// Latch and Array names are defined here

    // Latches that support ALC control of rf and mw cards
    public const string AttenBypass = "RF: ATTEN BYPASS";
    public const string AttenSelectionArrayName = "RF: ATTEN SELECTION";
    public const string MWAttenSelectionArrayName = "MW: ATTEN SELECTION";
    public const string minNoiseDeltaArrayName = "RF: ALC MIN NOISE MIDV DELTA";
    public const string minNoiseDelta1eaArrayName = "RF: ALC MIN NOISE MIDV DELTA HI PWR";
    public const string RFBandCross = "RF: RF BANDCROSS";
    public const string SynthBandCross = "RF: SYNTH BANDCROSS FREQ";

    // Ref Cal Array Names
    public const string REFAbusGainCalArrayName = "REF: ABUS_GAIN";
    public const string REFAbusOffsetCalArrayName = "REF: ABUS_OFFSET";
    public const string REFAbusAdcGainCalArrayName = "REF: ADC_GAIN";
    public const string REFAbusAdcOffsetCalArrayName = "REF: ADC_OFFSET";
    public const string REFCalRevCalArrayName = "REF: CAL_REV";
    public const string REFTankTrimCalArrayName = "REF: TANK_TRIM";
    public const string REFOcxoFreqAdjustCalArrayName = "REF: OCXO_FREQ_ADJUST";
    public const string REFChargePumpCalArrayName = "REF: CHARGE_PUMP";
    public const string REFPll100MPhaseAdjustCalArrayName = "REF: PLL100M_PHASE_ADJUST";
    public const string REFAtten300MHzCalArrayName = "REF: ATTEN_300MHZ";
    public const string REFOutput300AbusTargetCalArrayName = "REF: OUTPUT_300_ABUS_TARGET";
    public const string REFMiscKvGainCalArrayName = "REF: MISC_KV_GAIN";

    // Ref Mezz Cal Array Names
    public const string REFMezzAbusGainCalArrayName = "REFM: ABUS_GAIN";
    public const string REFMezzAbusOffsetCalArrayName = "REFM: ABUS_OFFSET";
    public const string REFMezzAbusAdcGainCalArrayName = "REFM: ADC_GAIN";
    public const string REFMezzAbusAdcOffsetCalArrayName = "REFM: ADC_OFFSET";

    // DAC Cal Array Names
    public const string DACAbusGainCalArrayName = "DAC: ABUS_GAIN";
    public const string DACAbusOffsetArrayName = "DAC: ABUS_OFFSET";
    public const string DACAdcGainCalArrayName = "DAC: ADC_GAIN";
    public const string DACAdcOffsetCalArrayName = "DAC: ADC_OFFSET";

    // Latches that support level and bulk rf control
    public const string DacPredisLow1 = "RF: ALC_PREDISTORT_LOW1_DAC";
    public const string DacPredisLow2 = "RF: ALC_PREDISTORT_LOW2_DAC";
    public const string DacPredisHigh = "RF: ALC_PREDISTORT_HIGH_DAC";
    public const string DacAlcModOffset = "RF: ALC_MOD_OFFSET_DAC";
    public const string DacSpare = "RF: ALC_SPARE_DAC";
    public const string DacLin = "RF: ALC_MOD_LIN_DAC";
    public const string DacAlcModBias = "RF: ALC_MOD_GAIN_DAC";
    public const string DacAlcHighPower = "RF: ALC_BULK_R_DAC";
    public const string DacAlcLevel = "RF: ALC_REF_DAC";
    public const string MWDacAlcLevel = "MW: ALC_LVL_DAC";
    public const string MWDetOffset = "MW: DET_OFFSET_DAC";
    public const string MWBulkRDac = "MW: ALC_BULK_R_DAC";
    public const string DacAlcDetOffset = "RF: ALC_DETECTOR_OFFSET_DAC";
    public const string MWDacAlcPwrLimit = "MW: ALC_POWER_LIMIT_DAC";
    public const string DacAlcPwrLimit = "RF: ALC_POWER_LIMIT_DAC";

    // Control of tc
    public const string DacTC = "RF: ALC_TC_ADJ_DAC";

    // ALC control of rf and mw cards
    public const string LatchSpeedUp             = "RF: ALC_INT_BW_CTL";
    public const string MWLatchSpeedUp             = "MW: ALC_SPEEDUP_L";
    public const string LatchBandSel             = "RF: RF_BAND_SEL";
    public const string LatchALCOpenLoop         = "RF: ALC_OPEN_LOOP_H";
    public const string StatusLatch              = "RF: INT_CONDITION";
    public const string AttenLatch               = "RF: ATTEN";
    public const string MWAttenLatch             = "MW: ATTEN";
    /// <summary>
    /// Same latch name as LatchSpeedUp.
    /// </summary>
    public const string LatchIntBwCTL            = "RF: ALC_INT_BW_CTL";
    public const string LatchModDrvCtl           = "RF: ALC_MOD_DRV_CTL";

    // Synth latches
    public const string SynthIntCond = "RF: INT_CONDITION";                 // declared here for easier overall support
    public const string SynthSumOpenLoopL = "RF: SYNTH_SUM_OPEN_LOOP_L";
    public const string SynthOffsetCtl = "RF: SYNTH_OFFSET_CTL";
    public const string SynthOffsetDac = "RF: SYNTH_OFFSET_DAC";
    public const string SynthOffsetPtIntBypassH = "RF: SYNTH_OFFSET_PT_INT_BYPASS_H";
    public const string SynthOffsetPtWideBwH = "RF: SYNTH_OFFSET_PT_WIDE_BW_H";
    public const string SynthSumPretuneDac = "RF: SYNTH_SUM_PRETUNE_DAC";

    // Ref card latches
    public const string RefMainSwitchRp10M100M = "REF: SWITCH_RP_10_100MHZ";
    public const string RefMainRpExt10M100MAmpCtrl = "REF: RP_EXT_10_100_AMP_CTRL";
    public const string RefMainDigAtten = "REF: DIG_ATTEN";
    public const string RefMainMuatVtunePot = "REF: MUAT_VTUNE_POT";
    public const string RefMainMuatTankTrimPot = "REF: MUAT_TANK_TRIM_POT";

    // Ref Mezz latches
    public const string RefMezzAcqPllNDivFrac = "REFM: ACQ_PLL_N_DIV_FRAC";
    public const string RefMezzAcqPllNDivInt = "REFM: ACQ_PLL_N_DIV_INT";

    // IO Board Latches
    public const string InfFanPwr     = "INF: FAN_POWER";
    public const string InfP12VD      = "INF: +12VD";
    public const string InfP5V1D      = "INF: +5.1VD";
    public const string InfP5VRef     = "INF: +5V_REF";
    public const string InfP5VStby    = "INF: +5V_STBY";
    public const string InfP3V3Stby   = "INF: +3.3V_STBY";
    public const string InfP3V3D      = "INF: +3.3VD";
    public const string InfP2V5D      = "INF: +2.5VD";
    public const string InfP1V2D      = "INF: +1.2VD";
    public const string InfP1V0D      = "INF: +1.0VD";
    public const string InfDcom       = "INF: DCOM";

    // PSi Latches
    public const string PsiP32VA      = "PSI: +32VA";
    public const string PsiP15VA      = "PSI: +15VA";
    public const string PsiFanPwr     = "PSI: FAN_POWER";
    public const string PsiP12V       = "PSI: +12V";
    public const string PsiP9VA       = "PSI: +9VA";
    public const string PsiP5VA       = "PSI: +5VA";
    public const string PsiP5VRefOcxoSw = "PSI: +5V_REF_OCXO_SW";
    public const string PsiP5VStbySw  = "PSI: +5V_STBY_SW";
    public const string PsiP5VRef     = "PSI: +5V_REF";
    public const string PsiP2V5D      = "PSI: +2.5VD";
    public const string PsiP1V2D      = "PSI: +1.2VD";
    public const string PsiN7VA       = "PSI: -7VA";
    public const string PsiN15VA      = "PSI: -15VA";
    public const string PsiAmbientTemp  = "PSI: AMBIENT_TEMP";
    public const string PsiAcom         = "PSI: ACOM";

    // Ref Latches
    public const string RefMainP5VReg   = "REF: +5V_REG";
    public const string RefMainP12VF    = "REF: +12VF";
    public const string RefMainP26VF    = "REF: +26VF";
    public const string RefMainN5VReg   = "REF: -5V_REG";
    public const string RefMainP3V3Reg  = "REF: +3.3V_REG";
    public const string RefMain1GHzDet  = "REF: 1GHZ_INPUT_DET";
    public const string RefMainP3VZener = "REF: +3V_ZENER";
    public const string RefMain300MHzDet = "REF: 300MHZ_OUTPUT_DET";
    public const string RefMain100MOvenTemp = "REF: 100M_OVEN_TEMP";
    public const string RefMainPhaseDetOut  = "REF: PHASE_DET_OUTPUT";
    public const string RefMainExt1To250MHzDet = "REF: EXT_1TO250MHZ_DET";
    public const string RefMainExt10MHzDet = "REF: EXT_10MHZ_DET";
    public const string RefMainN10VZener   = "REF: -10V_ZENER";
    public const string RefMain100MHzMuat  = "REF: 100MHZ_MUAT_VTUNE";
    public const string RefMain100MHzDet   = "REF: 100MHZ_VCXO_DET";
    public const string RefMainAcom        = "REF: ACOM";
    public const string RefMainOvenTemp_C  = "REF: DEBUG_OVEN_TEMP_DEG_C";

    // Ref Mezz Latches
    public const string RefMezz300MDrvrAlc = "REFM: 300MHZ_DRVR_ALC";
    public const string RefMezz4800MDroAlc = "REFM: 4800MHZ_DRO_ALC";
    public const string RefMezz2400MRefDet = "REFM: 2400MHZ_REF_DET";
    public const string RefMezz300MDrvrDet = "REFM: 300MHZ_DRVR_DET";
    public const string RefMezz4800MDroDet = "REFM: 4800MHZ_DRO_DET";
    public const string RefMezzDroVTune    = "REFM: DRO_V_TUNE";
    public const string RefMezzDbTempSense = "REFM: DB_TEMP_SENSE";
    public const string RefMezzH4VTune    = "REFM: H4_V_TUNE";
    public const string RefMezzP3V3F      = "REFM: +3.3VF";
    public const string RefMezzN5VF       = "REFM: -5VF";
    public const string RefMezzMixerPd    = "REFM: MIXER_PD";
    public const string RefMezz1200MDet    = "REFM: 1200MHZ_DET";
    public const string RefMezz6000MDet    = "REFM: 6000MHZ_DET";
    public const string RefMezzH4TempSense = "REFM: H4_TEMP_SENSE";
    public const string RefMezzP5VRef      = "REFM: +5V_REF";
    public const string RefMezzAcom        = "REFM: ACOM";
    public const string RefMezz2400MRefAlc = "REFM: 2400MHZ_REF_ALC";
    public const string RefMezz4800MDet    = "REFM: 4800MHZ_DET";
    public const string RefMezz9600MDet    = "REFM: 9600MHZ_DET";


		// Specified Test System Boundaries 
		public const double MINRFFREQ_MHZ          =    0.1;  // lowest operating frequency
		public const double MINOPAMPBANDFREQ_MHZ   =  0.009;  // lowest operating frequency for opamp ALC
		public const double MAXOPAMPBANDFREQ_MHZ   =   20.0;  // highest operating frequency for opamp ALC

		// Operating constants
		public const double NOMREFDAC_PER_DB       =    800.0;  // nominal ALC ref dac conversion
		public const double NON1EASOFTCLAMP        =     19.0;  // non1ea software clamp

		// Measurement goal limits
		public const double RFCHAINDRIFTMARGIN     =    800.0;  // dac digits to adjust ALC ref level for 1 dB change in power

		// Default Array Content

		static double[] sCalDefaults_SynthBandcrossFreq = new double[] { 250.0E+3, 300.0E+3, 375.0E+3, 475.0E+3, 
                    600.0E+3, 750.0E+3, 950.0E+3, 1.2E+6, 1.5E+6, 1.9E+6, 2.4E+6, 3.000001E+6, 3.8E+6, 4.8E+6 } ;
        /// <summary>
        /// The getter returns the shared static array itself. Writing to an element changes the
        /// defaults every later caller sees.
        /// </summary>
        public static double[] CalDefaults_SynthBandcrossFreq
        {
            get { return sCalDefaults_SynthBandcrossFreq; }
        }

        /// <summary>
        /// The numeric values match the return codes listed for getBBGenOption.
        /// </summary>
        public enum BBGenOptionEnum : int
        {
            BBGEN_NONE = 0,
            BBGEN_651 = 1,
            BBGEN_652 = 2,
            BBGEN_654 = 3,
            BBGEN_655 = 4,
        }
        

		//---------------------------------------------------------------------------------
		//  checkLimits returns true during within-limits condition and returns false otherwise
		//---------------------------------------------------------------------------------

		public static bool checkLimits(double value, double lowerLimit, double upperLimit)
		{
			// Both limits are inclusive. A NaN value fails both comparisons and returns false.
			if (value >= lowerLimit && value <= upperLimit)
				return(true);
			else
				return(false);
		}


		//---------------------------------------------------------------------------------
		//  DownloadDefaultArray takes in a file directory path and saves the doubles saved in the csv file to the output array.
		//---------------------------------------------------------------------------------
		public static void DownloadDefaultArray(TBirdDutDriver dut, string readFileLocation, out List<double> calArray)
		{
            using FileStream fs = new FileStream(readFileLocation, FileMode.Open, FileAccess.Read);
            using StreamReader sr = new StreamReader(fs);
            calArray = new List<double>();
           
            // The do/while reads a line before testing EndOfStream, so the file must hold at least
            // one line. Each line needs at least two comma-separated fields. Only the second field
            // is kept, parsed with invariant culture so '.' is the decimal point.
            do
            {
                string temp= sr.ReadLine();
                string[] bothNumbers = temp.Split(',');
                calArray.Add(Convert.ToDouble(bothNumbers[1], CultureInfo.InvariantCulture));
            } while (sr.EndOfStream == false);
        }

		/// <summary>
		/// Writes one value per line with no leading field, so the result is not in the two-field
		/// layout DownloadDefaultArray reads.
		/// </summary>
		public static void WriteCalArrayToFile(TBirdDutDriver dut, string writeFileLocation, List<double> calArray)
		{
            StreamWriter writer = new StreamWriter(writeFileLocation);
            for (int i = 0; i < calArray.Count; i++)
            {
                writer.WriteLine(calArray[i]);
            }
            writer.Close();
        }

		//---------------------------------------------------------------------------------
		//  SetTCDac gets the appropriate atten array key and the sets the TC DAC accordingly
		//---------------------------------------------------------------------------------
		public static void SetTCDac(TBirdDutDriver dut, int freqIndex, int attenStep_dB) 
		{
			// freqIndex selects the element within the TC table chosen by attenStep_dB.
			double newDacSetting = dut.CalArrayReadElement(getTCAttenArrayName(attenStep_dB), freqIndex);
            dut.LatchWrite(DacTC, newDacSetting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("TC DAC set to: {0}", newDacSetting));
		}

        #region get N1 Keys
        
		//---------------------------------------------------------------------------------
		//  getAttenArrayName takes in an atten step index e.g. -1..27 and gives back an atten string for use with the N1
		//	AttenStep; 0 = 0 dB, 1 = 5 dB, 2 = 10 dB, ... 26 = 120 dB, 27 = 125 dB, -1 = bypass
		//---------------------------------------------------------------------------------
		public static string getAttenArrayName(TBirdDutDriver dut, int AttenStep)
		{
			string retString = "";
			if (AttenStep < 0)
			{
				// A negative step means bypass on RF, but on MW it selects the 0 dB table, since
				// the MW naming has no bypass entry.
				retString = isRf(dut) ? AttenBypass : "MW: ATTEN 0DB";
			}
			else
			{
				// The step index is multiplied by 5. Step 3 gives "RF: ATTEN 15DB", and step 27
				// gives 125 dB.
				retString = isRf(dut) ? String.Format("RF: ATTEN {0}DB", 5*AttenStep) : String.Format("MW: ATTEN {0}DB", 5*AttenStep);
			}
			return retString;
		}

		//---------------------------------------------------------------------------------
		//  getOpAmpAttenArrayName takes in an atten step in dB and gives back a string for use with the N1
        //  Today there is only a table for RF.
		//---------------------------------------------------------------------------------
        public static string getOpAmpAttenArrayName(int AttenStep_dB)
        {
            if (AttenStep_dB < 0) throw new System.ArgumentException("Op amp band attenuation step can not be less than 0!");
            return String.Format("RF: OPAMP ATTEN {0}DB", AttenStep_dB);
        }
		//---------------------------------------------------------------------------------
		//  getOpAmpAttenArrayName takes in an atten step index e.g. 0..27 and gives back a string for use with the N1
		//	AttenStep; 0 = 0 dB, 1 = 5 dB, 2 = 10 dB, ... 26 = 120 dB, 27 = 125 dB
        //  Today there is only a table for RF.
		//---------------------------------------------------------------------------------
        public static string getOpAmpAttenArrayName(TBirdDutDriver dut, int AttenStep_dB)
        {
            // This overload takes a step index and multiplies it by 5, while the overload without
            // dut takes dB as given. Step 3 gives "RF: OPAMP ATTEN 15DB" here but "RF: OPAMP ATTEN
            // 3DB" there, so the argument list decides the meaning.
            if (AttenStep_dB < 0) throw new System.ArgumentException("Op amp band attenuation step can not be less than 0!");
			string retString = String.Format("RF: OPAMP ATTEN {0}DB", 5*AttenStep_dB);
			return retString;
        }
		//---------------------------------------------------------------------------------
		//  getTCAttenArrayName takes in an atten step in dB and gives back a string for use with the Analog TC table in the N1
		//	A negative step means bypass
		//---------------------------------------------------------------------------------
		public static string getTCAttenArrayName(int AttenStep_dB)
		{
			// Unlike getAttenArrayName, this takes dB rather than a step index. 0 dB has its own
			// "ANALOG TC" name, 15 gives "RF: ATTEN 15DB TC", and any negative value means bypass.
			if (AttenStep_dB < 0)
				return "RF: ATTEN BYPASS TC";
			else
		    {
		        if (AttenStep_dB == 0)
		            return "RF: ATTEN 0DB ANALOG TC";
		        else
    				return String.Format("RF: ATTEN {0}DB TC", AttenStep_dB);
		    }
		}
        #endregion

		//---------------------------------------------------------------------------------
		//  SetAttenHold actually sets the desired amp level and ensures that the atten hold state has
		//	settled.  For bypass it sets the amp level to 10, otherwise it requests the current dut atten level.
		//	If the dut.AttenLevel_dB is higher than the required atten level, then the power
		//	setting will be increase, else it will be decreased and so forth until the request
		//	atten level and the dut.AttenLevel_dB are identical
		// SetAttenHold turns atten hold off, parks the hold at atten_dB and when finished sets atten hold to true
		//---------------------------------------------------------------------------------
		public static void SetAttenHold(TBirdDutDriver dut, int atten_dB)
		{
			// Set hold mode off
			dut.AttenHoldState = false;
    
			// A negative atten_dB means bypass. The amplitude goes straight to 10 dBm and hold is
			// left off.
			if (atten_dB < 0)
			{
				dut.Amplitude_dBm = 10.0;
			}
			else
			{
				int lastAttenLevel;
				double newPower = dut.Amplitude_dBm;
				// Each pass reads the current attenuator level and then moves power 2 dB against
				// the error. The loop ends on the pass whose reading equals atten_dB, with no
				// further change.
				do 
				{
					lastAttenLevel = dut.AttenLevel_dB;          // get what the dut attn actual is
					if (lastAttenLevel > atten_dB) dut.Amplitude_dBm = (newPower += 2.0);  // if the dut is too big want the dut power to go up
					if (lastAttenLevel < atten_dB) dut.Amplitude_dBm = (newPower -= 2.0);  // if the dut is too small, want the dut power to go down
					// The range check runs after the new amplitude has been written. Starting at 0
					// dBm, five upward steps reach 10 dBm, and a sixth would throw.
					if (newPower > 10.0 || newPower < -30.0)
						throw new Exception("Could not set power in TBirdUtilities.SetAttenHold");
				} 
				while (lastAttenLevel != atten_dB);
				// Hold is re-enabled only on the non-bypass path and only after the level matches.
				dut.AttenHoldState = true;
			}
		}


		//---------------------------------------------------------------------------------
		//  getMaxFreq asks for the max freq of the HP ESG
		//---------------------------------------------------------------------------------
		public static double getMaxFreq(TBirdDutDriver dut) 
		{
			dut.WriteDevice("FREQ:CENT? MAX");
			return Convert.ToDouble(dut.ReadDevice(), CultureInfo.InvariantCulture);
		}


		//---------------------------------------------------------------------------------
        public static void ReportSynthLockState(TBirdDutDriver dut)
        {
            // Only the low 16 bits of the status latch are used. Bit 3 is FracN lock, bits 4-5 are
            // the sum indicator and bits 6-7 are the offset indicator. For example, 0x38 gives
            // SUM=L, OFS=O, FRN=L.
            int retval = Convert.ToInt32(dut.LatchRead(StatusLatch)) & 0xFFFF;

            string Sum = IndicatorToString((retval >> 4) & 0x3);
            string Offset = IndicatorToString((retval >> 6) & 0x3);
            string Frn = (((retval >> 3) & 0x1) == 1) ? "L" : "U";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "SUM=" + Sum + " OFS=" + Offset + " FRN=" + Frn);
        }

        public static int GetSumIndicatorValue(TBirdDutDriver dut)
        {
            int retval = Convert.ToInt32(dut.LatchRead(StatusLatch)) & 0xFFFF;
            return (retval >> 4) & 0x3 ;
        }
        public static int GetOffsetIndicatorValue(TBirdDutDriver dut)
        {
            int retval = Convert.ToInt32(dut.LatchRead(StatusLatch)) & 0xFFFF;
            return (retval >> 6) & 0x3;
        }
        public static int GetFracnIndicatorValue(TBirdDutDriver dut)
        {
            int retval = Convert.ToInt32(dut.LatchRead(StatusLatch)) & 0xFFFF;
            return (retval >> 3) & 0x1;
        }
        public static string IndicatorToString(int indicator)
        {
            string state = "";
            // Bit 0 clear gives "O". Bit 0 set with bit 1 clear gives "U". Both set gives "L". So
            // 2 maps to "O", and every input yields one of the three letters.
            if ((indicator & 1) == 0)
                state = "O";
            else
                if ((indicator & 2) == 0)
                state = "U";
            else
                    if ((indicator & 3) == 3)
                state = "L";
            return state;
        }

		//---------------------------------------------------------------------------------
		//  checkInstErrors reports back if instrument reports an error.
		//---------------------------------------------------------------------------------
		public static bool checkInstErrors(TBirdDutDriver dut)
		{
			bool retval = false;
			int errorCount;
			dut.QueryDevice("SYST:ERR:COUN?", out errorCount);
			if (errorCount > 0)
			{
				retval = true;
				// The count is re-queried after every SYST:ERR? read. Under SCPI each read removes
				// the oldest queue entry, and the loop relies on that to reach zero.
				while (errorCount > 0)
				{
					dut.WriteDevice("SYST:ERR?");
					string Err_List_String = dut.ReadDevice();
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, Err_List_String);
					dut.QueryDevice("SYST:ERR:COUN?", out errorCount);
				}
			}
			else
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, "No Instrument Errors Found");
			}
			return(retval);
		}

		//---------------------------------------------------------------------------------
		//  isRf sense the type of card and return true if related to the RF card
		//---------------------------------------------------------------------------------
		public static bool isRf(TBirdDutDriver dut)
		{
		    if (!sRfKnown)
		    {
				// RF is taken as "not MW". The MW query is the only card sensing done.
				sRf = !isMw(dut);				// RF and MW are mutually exclusive
				sRfKnown = true;
		    }
			return(sRf);
		}

		//---------------------------------------------------------------------------------
		//  isMw sense the type of card and return true if related to the MW card
		//---------------------------------------------------------------------------------
		public static bool isMw(TBirdDutDriver dut)
        {
            if (!sMwKnown){
                dut.WriteDevice(":SERV:CARD:DATA? \"MW\"");
                string retString = dut.ReadDevice();
                // Only an empty reply means no MW card. Any other reply, including error text,
                // marks the card as MW.
                if (retString == "")
                    sMw = false;
                else
                    sMw = true;
		        sMwKnown = true;
            }
            return sMw;
        }

		//---------------------------------------------------------------------------------
		//  getHwId asks for the hw_id
		//---------------------------------------------------------------------------------
		public static int getHwId(TBirdDutDriver dut, string boardName)
		{
			dut.WriteDevice(":SERV:CARD:DATA? \"" + boardName + "\"");
			string serVal = dut.ReadDevice();

			string[] words = null;
			words = serVal.Split(',');
			// The card data reply must split into exactly 8 comma fields. Field 0 is the hardware
			// id, and a non-numeric field 0 makes Convert.ToInt32 throw. Any other field count
			// returns -1.
			if (words.Length == 8)
				return(Convert.ToInt32(words[0]));
			else
				return(-1);
		}

		public static string getBoardSerialNumber(TBirdDutDriver dut, string boardName)
		{
			dut.WriteDevice(":SERV:CARD:DATA? \"" + boardName + "\"");
			string serVal = dut.ReadDevice();

			string[] words = null;
			words = serVal.Split(',');
			// Field 2 of the 8-field reply is the serial number. Any other field count returns an
			// empty string.
			if (words.Length == 8)
				return(words[2]);
			else
				return("");
		}			

		//---------------------------------------------------------------------------------
		//  attenControl is the base interface to both rfAttenControl and mwAttenControl below
		//---------------------------------------------------------------------------------
		public static bool attenControl(TBirdDutDriver dut, int attenuation)
		{
			// Attenuation is in dB, not a step index. MW accepts 0..115 and RF accepts -1 (bypass)
			// and 0..130, all in 5 dB steps.
			if (isMw(dut))
			{
				return  mwAttenControl(dut, attenuation);
			}
			else
			{
				return  rfAttenControl(dut, attenuation);
			}
		}

		//---------------------------------------------------------------------------------
		//  rfAttenControl controls the rf attenuator and finds the attenuator value in the lookup table
		//---------------------------------------------------------------------------------
		public static bool rfAttenControl(TBirdDutDriver dut, int attenuation)
		{
			String funcName			= "TBirdUtilities.rfAttenControl";
			
			//Latch string that needs to be written to in order to control the RF attenuator
			String attenControlReg	= AttenLatch;

			//Error string that will be printed when attenuation does not fit within our values
			String attenError		= "";			
			
			//Boolean to return that signifies whether the atten command was sent
			bool cmdSent	= false;
			
			//Boolean for error checking of the atten value.If attenuation does not equal valules form -1 to 130, then set attenOK to false
			bool attenOK	= true;

			//Int which should be returned for the inputted attenuation
			int retAtten	= -1;

			// Each case maps a dB value to the raw latch code for that setting. The codes are not
			// monotonic, so a new entry must come from the hardware table, not arithmetic.
			switch (attenuation)
			{
				case -1:	retAtten=254;	break; //A value of -1 means that attenuation can be bypassed (BYPASS State)
				case 0:		retAtten=255;	break;
				case 5:		retAtten=253; 	break;
				case 10:	retAtten=125;	break;
				case 15:	retAtten=249;	break;
				case 20:	retAtten=121;	break;
				case 25:	retAtten=185;	break;
				case 30:	retAtten=57;	break;
				case 35:	retAtten=233;	break;
				case 40:	retAtten=105;	break;
				case 45:	retAtten=169;	break;
				case 50:	retAtten=41;	break;
				case 55:	retAtten=217;	break;
				case 60:	retAtten=89;	break;
				case 65:	retAtten=153;	break;
				case 70:	retAtten=25;	break;
				case 75:	retAtten=201;	break;
				case 80:	retAtten=73;	break;
				case 85:	retAtten=137;	break;
				case 90:	retAtten=9;		break;
				case 95:	retAtten=209;	break;
				case 100:	retAtten=81;	break;
				case 105:	retAtten=145;	break;
				case 110:	retAtten=17;	break;
				case 115:	retAtten=193;	break;
				case 120:	retAtten=65;	break;
				case 125:	retAtten=129;	break;
				case 130:	retAtten=1;		break;
        
				default:	attenOK = false;
				attenError = String.Format("Invalid Attenuator value: {0,5:d}",attenuation);
				LoggingUtils.logErrorMessage(funcName, attenError);
				break;
			}

			// A value outside the table logs two error lines and returns false without any latch
			// write. True means the write was issued, and nothing is read back.
			if (attenOK)
			{
				dut.LatchWrite(attenControlReg, retAtten);
				cmdSent=true;
			}
			else
			{
				attenError = String.Format("Communication problem setting Attenuator: {0,5:d}",attenuation);
				LoggingUtils.logErrorMessage(funcName, attenError);
			}

			return cmdSent;
		}

		//---------------------------------------------------------------------------------
		//  mwAttenControl in the mw environment,  controls the rf attenuator and finds the attenuator value in the lookup table
		//---------------------------------------------------------------------------------
		public static bool mwAttenControl(TBirdDutDriver dut, int attenuation)
		{
			String funcName			= "TBirdUtilities.mwAttenControl";
			
			//Latch string that needs to be written to in order to control the RF attenuator
			String attenControlReg	= MWAttenLatch;

			//Error string that will be printed when attenuation does not fit within our values
			String attenError		= "";			
			
			//Boolean to return that signifies whether the atten command was sent
			bool cmdSent	= false;
			
			//Boolean for error checking of the atten value.If attenuation does not equal valules form 0 to 115, then set attenOK to false
			bool attenOK	= true;

			//Int which should be returned for the inputted attenuation
			int retAtten	= -1;

			// Codes 8-15 are skipped, so 35 dB is 7 and 40 dB is 16. Values above 115 dB are
			// rejected.
			switch (attenuation)
			{
				case 0:		retAtten = 0; break;
				case 5:		retAtten = 1; break;
				case 10:	retAtten = 2; break;
				case 15:	retAtten = 3; break;
				case 20:	retAtten = 4; break;
				case 25:	retAtten = 5; break;
				case 30:	retAtten = 6; break;
				case 35:	retAtten = 7; break;
				case 40:	retAtten = 16;break;
				case 45:	retAtten = 17; break;
				case 50:	retAtten = 18; break;
				case 55:	retAtten = 19; break;
				case 60:	retAtten = 20; break;
				case 65:	retAtten = 21; break;
				case 70:	retAtten = 22; break;
				case 75:	retAtten = 23; break;
				case 80:	retAtten = 24; break;
				case 85:	retAtten = 25; break;
				case 90:	retAtten = 26; break;
				case 95:	retAtten = 27; break;
				case 100:	retAtten = 28; break;
				case 105:	retAtten = 29; break;
				case 110:	retAtten = 30; break;
				case 115:	retAtten = 31; break;
				default:	attenOK = false;
						attenError = String.Format("Invalid Attenuator value: {0,5:d}",attenuation);
						LoggingUtils.logErrorMessage(funcName, attenError);
						break;
			}

			if (attenOK)
			{
				dut.LatchWrite(attenControlReg, retAtten);
				cmdSent=true;
			}
			else
			{
				attenError = String.Format("Communication problem setting Attenuator: {0,5:d}",attenuation);
				LoggingUtils.logErrorMessage(funcName, attenError);
			}

			return cmdSent;
		}


		public static bool setSynthFreq(TBirdDutDriver instrument, double freq_Hz, bool hetband)
		{
			bool retval = false;
			string cmd;
			string value = "";
			double freqToTbird = 0.0;

			// The 1 GHz het offset is added before the limit check. A 5 GHz request becomes 6 GHz
			// and must stay strictly below the instrument maximum.
			if (hetband)
				freq_Hz = freq_Hz + 1.0E+9;

			// Every call queries the maximum from the instrument. An out-of-range frequency
			// returns false and nothing is sent.
			if (freq_Hz < getMaxFreq(instrument))
			{
				freqToTbird = freq_Hz;
				value = freqToTbird.ToString();
				cmd = "DIAG:SYNT:FREQ " + value ;
				instrument.WriteDevice(cmd);
				retval= true;
			}
			return (retval);
		}

		//---------------------------------------------------------------------------------
		// initList is a utility to clear out the list and then load it
		//---------------------------------------------------------------------------------
		public static void initList(List<double> array, int numberOfElements, double value)
		{
			int i = 0, count = 0;
			count = array.Count;
			// Overwrites the first numberOfElements entries and appends when the list is shorter.
			// Entries past numberOfElements are kept, so a 5-element list with n = 3 keeps its
			// last two values.
			for (i = 0; i < numberOfElements; i++)
			{
				if (i >= count)
					array.Add(value);
				else
					array[i] = value;
			}
		}

		//---------------------------------------------------------------------------------
		//  initArray is a utility to clear out the array and then load it
		//---------------------------------------------------------------------------------
		public static void initArray(List<double> array, int numberOfElements, double value)
		{
			int i = 0;
			// Only appends and never clears. A 2-element list with n = 3 ends with 5 elements.
			for (i = 0; i < numberOfElements; i++)
			{
				array.Add(value);
			}
		}

		public static void initArray(double[] array, int numberOfElements, double value)
		{
			int i = 0;
			// numberOfElements must not exceed array.Length, otherwise the indexer throws.
			for (i = 0; i < numberOfElements; i++)
			{
				array[i] = value;
			}
		}

		public static void SlewLatch(TBirdDutDriver dut, string latch, int startValue, int stopValue, int step, int dwellMs)
		{ 
			bool done = false;
			int newValue = startValue;

			// Initalize the control with the starting value
			dut.LatchWrite(latch, newValue);
			MiscUtils.sleep(dwellMs);

			// The first step is added before the stop test, and the last write is clamped to
			// stopValue. Start 0, stop 10, step 4 writes 0, 4, 8, 10. Step must be non-zero for
			// the loop to end. A step pointing away from stop jumps to stopValue on the first
			// pass.
			while (!done)
			{
				newValue = newValue + step;
				if ((step > 0 && newValue >= stopValue) || (step < 0 && newValue <= stopValue))
				{
					newValue = stopValue; 
					done = true;
				}
				dut.LatchWrite(latch, newValue);
				MiscUtils.sleep(dwellMs);
			}
			return;
		}




		//---------------------------------------------------------------------------------
		// IqCirclePoint writes the appropriate I and Q latch values to the instrument to set the I/Q
		// vector to one of 8 locations. The parameter scaleFactor is used to limit the amount of voltage
		// used on the DPT and thus effectively scales the IQ diameter down from full-scale Note: only
		// values between 0 and +1 are legal  If the parameter delayTimeMsec has a non-zero value the 
		// operation will cause a delay for delayTimeMsec before returning to the caller.
		//
		//                0   (.707,.707)   pi/4 
		//
		//         pi/2   1
		//                                7           45  
		//       270       8            (.707,-.707)
	    //                                6
		//                2
		//                                5
		//                3                    
		//              (.707,-.707) 
		//                                            225
		//                4
		//              pi  or -pi  -pi/2   or 270 deg           
		//
		//---------------------------------------------------------------------------------
		public static void IqCirclePoint(TBirdDutDriver instrument, int iqPosition, int delayTimeMsec, double scaleFactor)
		{
			string functionName     = "TBirdUtils.IqCirclePoint";
			string iAdjOriginalReg  = "BB: ARB_I_DATA";
			string qAdjOriginalReg  = "BB: ARB_Q_DATA";
			int postAdjustI         = 0;
			int postAdjustQ         = 0;
			double calculatePostAdjustI = 0.0;
			double calculatePostAdjustQ = 0.0;
			double hold                 = 0.0;
			double IqCenterPoint        = 0.0;                           
			double root2By2             = Math.Sqrt(2.0) / 2.0;           
			double IqScaleFactor        = 1.000;             
			double scaleFactorLimitLow  = 0.01;
			double scaleFactorLimitHigh = 1.0;                          
			double amplitude            = 0.0;
			int    fsValue              = 32767;
			int    maskToInt            = 65535;
			bool   fsMath               = true;
			bool   unsignedMath         = true;

			// The scale is clipped to 0.01..1.0 after an error is logged, so out-of-range input
			// still writes a point.
			IqScaleFactor *= scaleFactor;                                // scale the full IQ diameter circle
			if ((IqScaleFactor < scaleFactorLimitLow) || (IqScaleFactor > scaleFactorLimitHigh))
			{
				LoggingUtils.logErrorMessage(functionName, "IQ circle scale factor out of range.");
				IqScaleFactor = MiscUtils.clip(IqScaleFactor, scaleFactorLimitLow, scaleFactorLimitHigh);
			}

			// With the centre at 0 and full scale 32767, a scale of 0.5 gives an amplitude of
			// 16383.5.
			amplitude = (fsValue - IqCenterPoint) * IqScaleFactor;
      
			switch(iqPosition)
			{
				case 0:                                                  
					calculatePostAdjustI = IqCenterPoint + amplitude;            
					calculatePostAdjustQ = IqCenterPoint;                      
					fsMath = false;								 
					break;
				case 1:							
					calculatePostAdjustI = IqCenterPoint + amplitude * root2By2;  
					calculatePostAdjustQ = calculatePostAdjustI;                          
					break;
				case 2:							
					calculatePostAdjustI = IqCenterPoint;	
					calculatePostAdjustQ = IqCenterPoint + amplitude;          
					break;
				case 3:
					calculatePostAdjustI = IqCenterPoint - amplitude * root2By2;
					calculatePostAdjustQ = IqCenterPoint + amplitude * root2By2; 
					fsMath = false;						
					break;
				case 4:						
					calculatePostAdjustI = IqCenterPoint - amplitude;
					calculatePostAdjustQ = IqCenterPoint;
					fsMath = false;						
					break;
				case 5:						
					calculatePostAdjustI = IqCenterPoint - amplitude * root2By2;	
					calculatePostAdjustQ = calculatePostAdjustI;
					break;
				case 6:						
					calculatePostAdjustI = IqCenterPoint; 
					calculatePostAdjustQ = IqCenterPoint - amplitude;
					break;
				case 7:						
					calculatePostAdjustI = IqCenterPoint + amplitude * root2By2; 
					calculatePostAdjustQ = IqCenterPoint - amplitude * root2By2;
					fsMath = false;						
					break;
				case 8:						
					calculatePostAdjustI = IqCenterPoint;		
					calculatePostAdjustQ = IqCenterPoint;
					break;
				case 9:						
					calculatePostAdjustI = IqCenterPoint + amplitude*0.3162;		
					calculatePostAdjustQ = IqCenterPoint;
					break;
				default:
					throw new Exception("Invalid point passed into TBirdUtilities.IqCirclePoint Algorithm");
			}
			// Math.Round with no mode rounds halves to even. For example, position 1 at full scale
			// gives 32767 * 0.70711 = 23169.8, which becomes 23170.
			hold = Math.Round(calculatePostAdjustI, 0);
			postAdjustI = Convert.ToInt32(hold);
			hold = Math.Round(calculatePostAdjustQ, 0);
			postAdjustQ = Convert.ToInt32(hold);
    
			if (unsignedMath)
			{
				if (postAdjustI < 0)
				{
					postAdjustI += maskToInt + 1;
				}    
				if (postAdjustQ < 0)
				{
					postAdjustQ += maskToInt + 1;
				}
				postAdjustI = MiscUtils.clip(postAdjustI, 0, maskToInt);
				postAdjustQ = MiscUtils.clip(postAdjustQ, 0, maskToInt);
			}
			else
			{
				postAdjustI += fsValue;
				postAdjustQ += fsValue; 
				postAdjustI = MiscUtils.clip(postAdjustI, -fsValue, fsValue);
				postAdjustQ = MiscUtils.clip(postAdjustQ, -fsValue, fsValue);
			}

			// Load the points out to the latches
			 if (fsMath)
			 {
				 instrument.LatchWrite(iAdjOriginalReg, postAdjustI);
				 instrument.LatchWrite(qAdjOriginalReg, postAdjustQ);
			 }
			 else 
			 {
				 instrument.LatchWrite(qAdjOriginalReg, postAdjustQ);
				 instrument.LatchWrite(iAdjOriginalReg, postAdjustI);
			 }

			if (delayTimeMsec > 0)
			{
				MiscUtils.sleep(delayTimeMsec);
			}

			return;
		}

		//---------------------------------------------------------------------------------
		// IqGainImbDeltaMeas returns the difference between the power meas at the 45 degree vectors 
		// and the power measured at the 0 degree vectors
		//---------------------------------------------------------------------------------
		public static double IqGainImbDeltaMeas(TBirdDutDriver instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor)
		{
			double point_1pwr = 0.0;
			double point_3pwr = 0.0;
			double point_5pwr = 0.0;    
			double point_7pwr = 0.0;   
			double output = 0.0;


			// The gate hold latch is driven to 0 while the vector moves and back to 1 before each
			// measurement. Every move in these delta measurements follows this order.
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 0, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_1pwr = measObj.MakeMeas();

			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			// Positions 1 then 2 are written in turn so the vector steps through the neighbouring
			// point on its way to 2. The same stepping is used for 3→4 and 5→6.
			IqCirclePoint(instrument, 1, 0, scaleFactor);
			IqCirclePoint(instrument, 2, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_3pwr = measObj.MakeMeas();

			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 3, 0, scaleFactor);
			IqCirclePoint(instrument, 4, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_5pwr = measObj.MakeMeas();

			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 5, 0, scaleFactor);
			IqCirclePoint(instrument, 6, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_7pwr = measObj.MakeMeas();

			// The final move leaves the vector at position 7 with the gate hold at 1. No
			// measurement is taken there.
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 7, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);


			if ( !checkLimits(point_1pwr, measMinLimit, measMaxLimit) || !checkLimits(point_3pwr, measMinLimit, measMaxLimit) 
				|| !checkLimits(point_5pwr, measMinLimit, measMaxLimit) || !checkLimits(point_7pwr, measMinLimit, measMaxLimit) )
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, "Measurement range violation.");
			}

			// The measurements come from positions 0, 2, 4 and 6, so the result is (Q+ plus Q-)
			// minus (I+ plus I-).
			output = point_3pwr + point_7pwr - (point_1pwr + point_5pwr);

			return output;
		}


		//---------------------------------------------------------------------------------
		// IqQuadImbDeltaMeas returns the difference between the power measured at the
		// 1 and 5 vectors and the power measured at the 3 and 7 vectors
		//---------------------------------------------------------------------------------
		public static double IqQuadImbDeltaMeas(TBirdDutDriver instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor)
		{
			double point_2pwr = 0.0;
			double point_4pwr = 0.0;
			double point_6pwr = 0.0;    
			double point_8pwr = 0.0;   
			double output = 0.0;


			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 1, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_2pwr = measObj.MakeMeas();

			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 3, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_4pwr = measObj.MakeMeas();

			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 5, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_6pwr = measObj.MakeMeas();

			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
			IqCirclePoint(instrument, 7, 0, scaleFactor);
			instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			point_8pwr = measObj.MakeMeas();

			if ( !checkLimits(point_2pwr, measMinLimit, measMaxLimit) || !checkLimits(point_4pwr, measMinLimit, measMaxLimit) 
					|| !checkLimits(point_6pwr, measMinLimit, measMaxLimit) || !checkLimits(point_8pwr, measMinLimit, measMaxLimit))
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, "Measurement range violation.");
			}

			// Points 2, 4, 6 and 8 are measured at positions 1, 3, 5 and 7. The result is
			// (positions 1 + 5) minus (positions 3 + 7).
			output = point_2pwr + point_6pwr - (point_4pwr + point_8pwr);

			return output;
		}

		//---------------------------------------------------------------------------------
		// iqIOffsetDeltaMeas computes the difference between the +I vector power
		// and the -I vector power measurement
		//---------------------------------------------------------------------------------
		public static double iqIOffsetDeltaMeas(TBirdDutDriver instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor, bool baseband)
		{
			double plusOneMeas = 0.0;
			double minusOneMeas = 0.0;
			double output = 0.0;

			if (baseband)
			{
				TBirdUtilities.IqCirclePoint(instrument, 0, 0, scaleFactor);
				plusOneMeas = measObj.MakeMeas();
				TBirdUtilities.IqCirclePoint(instrument, 4, 0, scaleFactor);
				minusOneMeas = measObj.MakeMeas();
			}
			else
			{
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
				TBirdUtilities.IqCirclePoint(instrument, 0, 0, scaleFactor);
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
				plusOneMeas = measObj.MakeMeas();

				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
				// The vector steps 0→1→3→4 before the -I reading, then parks via 5 and 7. Only
				// positions 0 and 4 are measured.
				TBirdUtilities.IqCirclePoint(instrument, 1, 0, scaleFactor);
				TBirdUtilities.IqCirclePoint(instrument, 3, 0, scaleFactor);
				TBirdUtilities.IqCirclePoint(instrument, 4, 0, scaleFactor);
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
				minusOneMeas = measObj.MakeMeas();

				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
				TBirdUtilities.IqCirclePoint(instrument, 5, 0, scaleFactor);
				TBirdUtilities.IqCirclePoint(instrument, 7, 0, scaleFactor);
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			}

			// An out-of-range reading is only logged, and the delta is still computed and
			// returned.
			if ( !checkLimits(plusOneMeas, measMinLimit, measMaxLimit) || !checkLimits(minusOneMeas, measMinLimit, measMaxLimit) )
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, "Measurement range violation.");
			}

			// In baseband the minus reading is negated before the subtraction, so the result is
			// plus + minus. Readings of 0.2 and -0.1 give 0.1. Outside baseband the result is the
			// plain difference.
			if (baseband)
			{
				minusOneMeas = -minusOneMeas;
			}

			output = plusOneMeas - minusOneMeas;    
	    
			return output;
		}

		//---------------------------------------------------------------------------------
		// iqQOffsetDeltaMeas computes the delta of the Q vector D.C. offsets from the nominal;
		// Returns the difference between the +Q vector and the -Q vector
		//---------------------------------------------------------------------------------
		public static double iqQOffsetDeltaMeas(TBirdDutDriver instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor, bool baseband)
		{
			double plusOneMeas = 0.0;
			double minusOneMeas = 0.0;
			double output;

			if (baseband)
			{
				TBirdUtilities.IqCirclePoint(instrument, 2, 0, scaleFactor);
				plusOneMeas = measObj.MakeMeas();
				TBirdUtilities.IqCirclePoint(instrument, 6, 0, scaleFactor);
				minusOneMeas = measObj.MakeMeas();
			}
			else
			{
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
				TBirdUtilities.IqCirclePoint(instrument, 2, 0, scaleFactor);
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
				plusOneMeas = measObj.MakeMeas();

				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
				// The vector steps 2→3→5→6 before the -Q reading, then parks at 7.
				TBirdUtilities.IqCirclePoint(instrument, 3, 0, scaleFactor);
				TBirdUtilities.IqCirclePoint(instrument, 5, 0, scaleFactor);
				TBirdUtilities.IqCirclePoint(instrument, 6, 0, scaleFactor);
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
				minusOneMeas = measObj.MakeMeas();

				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 0);
				TBirdUtilities.IqCirclePoint(instrument, 7, 0, scaleFactor);
				instrument.LatchWrite("RF: ALC_INT_GATE_HOLD_L", 1);
			}

			if ( !checkLimits(plusOneMeas, measMinLimit, measMaxLimit) || !checkLimits(minusOneMeas, measMinLimit, measMaxLimit) )
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, "Measurement range violation.");
			}

			if (baseband)
			{
				minusOneMeas = -minusOneMeas;
			}

			output = plusOneMeas - minusOneMeas;    
	    
			return output;
		}



		//---------------------------------------------------------------------------------
		// iqDcBiasSetup sets up the bias state conditions for iq DC measurements
		// If turnIqOn is true iq gets turned on, else it is required that iq be turned on 
		//---------------------------------------------------------------------------------
		public static bool iqDcBiasSetup(TBirdDutDriver instrument, bool turnIqOn, double runtimeScaling)
		{
			bool retval = false;
			string instStr = "";
			TBirdUtilities.BBGenOptionEnum thisBBOption = TBirdUtilities.BBGenOptionEnum.BBGEN_NONE;
	    
			// Without a BB gen option, DM is turned on and the ARB path is enabled. With one, a
			// sine waveform is loaded and its phase reset. runtimeScaling is used only on that
			// path.
			if (turnIqOn)
			{
				thisBBOption = TBirdUtilities.getBBGenOption(instrument);
				if (thisBBOption == TBirdUtilities.BBGenOptionEnum.BBGEN_NONE)
				{
					instStr = "DM:STATE ON";
					instrument.WriteDevice(instStr);
					instrument.LatchWrite("BB: IQ_EXT_IN_MOD_DISABLE", 1);
					instrument.LatchWrite("BB: IQ_ARB_MOD_DISABLE", 0);
				}
				else
				{
					instrument.WriteDevice("RAD:ARB:WAV 'WFM1:SINE_TEST_WFM'");
					instrument.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:PHASE:RES");
					instrument.ArbRunTimeScalingPercent = runtimeScaling; 
				}
				// The bias search is turned on in both branches. The return value is always false.
				instStr = "DIAG:POW:ALC:SEARCH:BIAS ON";
				instrument.WriteDevice(instStr);
			}
			else
			{
				instStr = "DIAG:POW:ALC:SEARCH:BIAS ON";
				instrument.WriteDevice(instStr);
			}

			return (retval);
		}

		//---------------------------------------------------------------------------------
		// iqDcBiasCleanup restores the bias state conditions after iq DC measurements
		// If turnIqOff is true iq gets turned off,
		//---------------------------------------------------------------------------------
		public static bool iqDcBiasCleanup(TBirdDutDriver instrument, bool turnIqOff)
		{
			bool retval = false;
			string instStr = "";
			TBirdUtilities.BBGenOptionEnum thisBBOption = TBirdUtilities.BBGenOptionEnum.BBGEN_NONE;
	    
			// This mirrors iqDcBiasSetup. With a BB gen option only the bias search is turned off,
			// and the return value is always false.
			if (turnIqOff)
			{
				thisBBOption = TBirdUtilities.getBBGenOption(instrument);
				if (thisBBOption == TBirdUtilities.BBGenOptionEnum.BBGEN_NONE)
				{
					instStr = "DM:STATE OFF";
					instrument.WriteDevice(instStr);
					instrument.LatchWrite("BB: IQ_EXT_IN_MOD_DISABLE", 0);
					instrument.LatchWrite("BB: IQ_ARB_MOD_DISABLE", 1);
				}
				else
				{
					;
				} 
				instStr = "DIAG:POW:ALC:SEARCH:BIAS OFF";
				instrument.WriteDevice(instStr);
			}
			else
			{
				instStr = "DIAG:POW:ALC:SEARCH:BIAS OFF";
				instrument.WriteDevice(instStr);
			}
			return retval;
		}


		//---------------------------------------------------------------------------------
		// SettingDeltaMeas returns a computed value which is the difference between the meas
		// and the measWithSettingDelta. 
		//---------------------------------------------------------------------------------
		public static double SettingDeltaMeas(Meas measObj, Setting settingObj, double settingDelta)
		{
			string funcName  = "TBirdUtils.DacSettingDeltaMeas";
			double dacZeroDm = 0.0;
			double dacChangeDm = 0.0;
			double output = 0.0;

			// Measures at the current setting and at setting minus settingDelta, then writes the
			// original back. For a setting of 1000 and a delta of 50, it measures at 1000 and 950
			// and returns m(1000) - m(950).
			double SettingCacheHold = settingObj.ReadSetting();
			dacZeroDm = measObj.MakeMeas();
			double newSetting = SettingCacheHold - settingDelta;
			settingObj.ApplySetting(newSetting);       
			dacChangeDm = measObj.MakeMeas();     
			settingObj.ApplySetting(SettingCacheHold);
			output = dacZeroDm - dacChangeDm;
			return output;
		}


		//---------------------------------------------------------------------------------
		// getBBGenOption asks the instrument to determine what BB Gen option is installed
		// Returns  1 if OPT651 installed (implicitly OPT652)
		//			2 if OPT652 installed
		//			3 if OPT654 installed
		//			4 if OPT655 installed
		//			0 if nothing is installed
		//---------------------------------------------------------------------------------
		public static BBGenOptionEnum getBBGenOption(TBirdDutDriver instrument)
		{
			bool cardInfoAlreadyRead = false;
			BBGenOptionEnum retVal = BBGenOptionEnum.BBGEN_NONE;

			if (!cardInfoAlreadyRead)
			{
				// Figure out whether BBGen card or is installed or not
				if (instrument.OptionPresent("655"))
					retVal =  BBGenOptionEnum.BBGEN_655;
				else if (instrument.OptionPresent("654")) 
					retVal = BBGenOptionEnum.BBGEN_654;
				else if (instrument.OptionPresent("652"))
					retVal =  BBGenOptionEnum.BBGEN_652;     
				else if (instrument.OptionPresent("651"))
					retVal =  BBGenOptionEnum.BBGEN_651;   
				else 
					retVal =  BBGenOptionEnum.BBGEN_NONE;   

				cardInfoAlreadyRead = true;  
			}
			return retVal;
		}

		//--------------------------------------------------------------------------------------------
        /// Called from main test code for production formatted boxes (6-points on line). 
		public static bool writeArrayToFile(string arrayName, List<double> array)
		{
			string outputMsg;
			bool outputStatus = false;
			double testForSmall = -999999.0;
        
			outputMsg = String.Format("\nArray: {0}", arrayName);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, outputMsg);

			int i = 0;
			// Nothing goes to a file. Output goes only to the log, and true is always returned.
			for (i = 0; i < array.Count; i++)
			{
				if (array[i] > testForSmall)
					testForSmall = array[i];
			}
			for (i = 0; i < array.Count; i++)
			{
				// The largest element picks the format. At or below 999999 it uses g6, above that
				// e6. The max is seeded at -999999, so an array lying wholly below that seed still
				// uses g6.
				if (testForSmall <= 999999.0)
					outputMsg = String.Format("{0}{1,3:d}{2}{3,6:g6}","Element ",i,":    ",array[i]);
				else
					outputMsg = String.Format("{0}{1,3:d}{2}{3,6:e6}","Element ",i,":    ",array[i]);

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, outputMsg);
			}
			outputStatus = true;
			return (outputStatus);
		}

		//---------------------------------------------------------------------------------
		// Returns true if the array is able to be written successfully, else returns false;
		// Called from main test code for production formatted boxes (6-points on line). 
		//---------------------------------------------------------------------------------
		public static bool writeArrayToFile(string arrayName1, string arrayName2, List<double> array1, List<double> array2, bool delimited)
		{
			string outputMsg = "";
			bool outputStatus = false;
			double testForSmall = -999999.0;
        
			outputMsg = String.Format("\n{0}{1}{2}{3}{4}", "Array Element; ",arrayName1,"; ",arrayName2,"; ");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, outputMsg);

			int i = 0;
			for (i = 0; i < array1.Count; i++)
			{
				if (array1[i] > testForSmall)
				{
					testForSmall = array1[i];
				}
			}


			for  (i = 0; i < array1.Count; i++)
			{
				// The format follows array1's largest value only, and array2 is always g6. array2
				// needs at least array1.Count elements.
				if (testForSmall <= 999999.0)
				{
					// delimited only swaps the ':' after the index for ';'.
					if (delimited)
					{
						outputMsg = String.Format("{0}{1,3:d}{2}{3,6:g6}{4}{5,6:g6}","Element ",i,";    ", array1[i]," ; ", array2[i]);
					}
					else
					{
						outputMsg = String.Format("{0}{1,3:d}{2}{3,6:g6}{4}{5,6:g6}","Element ",i,":    ",array1[i]," ; ", array2[i]);
					}
				}
				else
				{
					if (delimited)
					{
						outputMsg = String.Format("{0}{1,3:d}{2}{3,6:e6}{4}{5,6:g6}","Element ",i,";    ",array1[i]," ; ", array2[i]);
					}
					else
					{
						outputMsg = String.Format("{0}{1,3:d}{2}{3,6:e6}{4}{5,6:g6}","Element ",i,":    ",array1[i]," ; ", array2[i]);
					}
				}
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORSONLY, outputMsg);
			}
			outputStatus = true;
			return (outputStatus);
		}

		//---------------------------------------------------------------------------------
		// Returns true if the array is able to be written successfully, else returns false;
		// This is called from the main test code for development formatted boxes (15-points on a line). 
		//---------------------------------------------------------------------------------
		public static bool writeArrayToFile(string arrayName1, string arrayName2, string arrayName3, string arrayName4, string arrayName5,
			List<double> array1, List<double> array2, List<double> array3, List<double> array4, List<double> array5, int numerOfElements, string titleLine)
		{
			string outputMsg;
			bool outputStatus = false;
        
			outputMsg = " ";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, outputMsg);
			outputMsg = titleLine;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, outputMsg);
			outputMsg = " #,  " + arrayName1 + ",  " + arrayName2 + ",  " + arrayName3 + ",  " + arrayName4 + ",  " + arrayName5;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, outputMsg);

			// numerOfElements must not exceed the count of any of the five lists. Output is at
			// NORMAL verbosity, unlike the other overloads.
			for  (int i = 0; i < numerOfElements; i++)
			{
				outputMsg = String.Format("  {0,-8:g4}, {1,-14:g7}, {2,-14:g7}, {3,-14:g7}, {4,-14:g7}, {5,-14:g7}", 
					i, array1[i], array2[i], array3[i], array4[i], array5[i]);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, outputMsg);
			}
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "\n\n");
			outputStatus = true;

			return (outputStatus);
		}
	}
}
