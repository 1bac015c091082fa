using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.DutDrivers.SS
{
	/// <summary>
	/// MXG DUT driver simulation.
	/// </summary>
	public class MxgDutDriver : EsgCompatibleDutBase
	{
		//Last values written to the instrument, used to skip writes that would not change anything.
		//These are cleared on preset.
        private string mChannCorrState = "";
        private string mAlcState = "";
        private string mCorrOptState = "";
        private string mDMSourceState = "";

		List<double> mMidVernierPower_dBm;
		List<double> mMidVernierFrequencyIndex_kHz;
		List<double> mAttenTrip_dBm;
		List<double> mAlcVmin_dB;
		List<double> mAlcAMMidvDelta_dB;
		List<double> mAlcDigitalMidvDelta_dB;

        public string mDigitalModulationSource = "";

		public override double Vernier_dBm(string vernier, Dictionary<string, string> instrumentState, double frequency)
		{
			// The state dictionary and frequency argument are ignored; the lookup uses
			// Frequency_MHz.
			return Vernier_dBm(vernier);
		}

		/// <summary>
		/// Gets the power level (dBm) for a given hardware vernier mode.
		/// </summary>
		/// <param name="vernier">Vernier level.</param>
		/// <returns>Vernier power (dBm)</returns>
		public override double Vernier_dBm(string vernier)
		{
			// Check in case this was a Number
			double vernier_dBm = 0;
			double modulationDelta_dB = 0;

			string modulePrefix = "";
			if (IsMicrowaveDut == true)
			{
				modulePrefix = "MW: ";
			}
			else
			{
				modulePrefix = "RF: ";
			}

			// Text such as "-10dBm" is cut at the first "DB" in any case and parsed as -10. A
			// prefix that is not a number throws FormatException.
			if (vernier.ToUpper().Contains("DB"))
			{
				string myString = vernier.Substring(0, vernier.ToUpper().IndexOf("DB"));
				// Invariant culture keeps "1.5dB" parsing the same in every locale.
				vernier_dBm = System.Convert.ToDouble(myString, System.Globalization.CultureInfo.InvariantCulture);
			}
				// Double.TryParse does not allow you to specify a "DB"
			else if (!Double.TryParse(vernier, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out vernier_dBm)) //vernier only becomes part of the number if the string is in the format exactly the way .net likes it
			{
				// Get Cal Data if we do not have it yet
				if (mMidVernierFrequencyIndex_kHz == null) { mMidVernierFrequencyIndex_kHz = CalArrayRead(modulePrefix + "RF CHAIN INDEX"); }
				// The calibration arrays are read on first use and kept. ClearLocalCachedVariables
				// does not touch them, so they survive a preset.
				if (mMidVernierPower_dBm == null) { mMidVernierPower_dBm = CalArrayRead(modulePrefix + "ALC REF DAC MIDV POWER"); }
				if (mAlcVmin_dB == null) { mAlcVmin_dB = CalArrayRead(modulePrefix + "ALC VMIN"); }

				if (AMStateGet() == true)
				{
					if (mAlcAMMidvDelta_dB == null) { mAlcAMMidvDelta_dB = CalArrayRead(modulePrefix + "ALC AM MIDV DELTA"); }
					// Frequency is converted to kHz to match the index array; 2400 MHz looks up
					// 2400000.
					modulationDelta_dB = MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mAlcAMMidvDelta_dB, mMidVernierFrequencyIndex_kHz, true);
				}
				// When AM and digital modulation are both on, the digital delta replaces the AM
				// delta rather than adding to it.
				if (IsDigitalDut == true)
				{
					if (DMState == true)
					{
						if (mAlcDigitalMidvDelta_dB == null) { mAlcDigitalMidvDelta_dB = CalArrayRead(modulePrefix + "ALC DIGITAL MIDV DELTA"); }
						modulationDelta_dB = MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mAlcDigitalMidvDelta_dB, mMidVernierFrequencyIndex_kHz, true);
					}
				}
				
				// Names are matched exactly and case-sensitively, so "low" throws. "Low" takes
				// AttenTripPoint_dBm, which already carries its own modulation delta.
				switch (vernier)
				{
					case "Low":
						vernier_dBm = AttenTripPoint_dBm  ;
						break;
					case "Mid":
						vernier_dBm = MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mMidVernierPower_dBm, mMidVernierFrequencyIndex_kHz, true) + modulationDelta_dB ;
						break;
					case "Hi":
						// "Hi" is midv power minus vmin, while the trip point is midv plus vmin.
						// With midv at 5 dBm and vmin at -8 dB, "Hi" is 13 dBm and "Low" is -3
						// dBm.
						vernier_dBm = MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mMidVernierPower_dBm, mMidVernierFrequencyIndex_kHz, true)  - MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mAlcVmin_dB, mMidVernierFrequencyIndex_kHz, true) + modulationDelta_dB ;
						break;
					case "LowMinus5":
						vernier_dBm = AttenTripPoint_dBm  - 5;
						break;
					case "LowMinus10":
						vernier_dBm = AttenTripPoint_dBm  - 10;
						break;
					case "MaxSpec":
						vernier_dBm = AmplitudeMaxSpecPower_dBm(Frequency_MHz);
						break;
					case "XCalRef": // Usually Min ALC Levelling
						vernier_dBm = -15;
						break;
					case "Max":
						vernier_dBm = 30;
						break;
					default:
						throw new NotImplementedException("This vernier level not implimented");
				}

				// This limiting applies to every named vernier, including "Max" and "XCalRef".
				// Numeric inputs return before this block and are never limited.
				if (AMStateGet() == true)
				{
					// AM depth is in percent. At 50 % the trough is 20*log10(0.5) = -6.02 dB and
					// the peak is 20*log10(1.5) = +3.52 dB. At 100 % the log of zero is negative
					// infinity, so the trough is floored at -15 dB.
					double troughDeviation_dB = Math.Max(-15, 20 * Math.Log10(1 - (AMDepthGet() / 100)));
					double peakDeviation_dB = 20 * Math.Log10(1 + (AMDepthGet() / 100));
					double MaxSpec = AmplitudeMaxSpecPower_dBm(Frequency_MHz);
					// Only one limit is applied. The peak check wins, and the trough is tested
					// only when the peak already fits under the spec maximum.
					if ((vernier_dBm + peakDeviation_dB) > MaxSpec)
					{ vernier_dBm = MaxSpec - peakDeviation_dB; }
					else if ((vernier_dBm + troughDeviation_dB) < AlcMin_dBm())
					{ vernier_dBm = AlcMin_dBm() - troughDeviation_dB; }
				}
			}
			return vernier_dBm;
		}

		private double AlcMin_dBm ()
		{
			double alcMin_dBm = -15;

			// Options 532 or 540 lower the ALC floor from -15 to -20 dBm.
			if(OptionPresent ("532")|| OptionPresent ("540")) alcMin_dBm = -20;

			return alcMin_dBm;
		}

		/// <summary>
		/// Gets the power level (dBm) for the Atten Trip Point.
		/// </summary>
		/// <value>Atten Trip Point level (dBm)</value>
		public override double AttenTripPoint_dBm
		{
			get
			{
				double modulationDelta_dB= 0;

				string modulePrefix = "";
				if (IsMicrowaveDut == true)
				{
					modulePrefix = "MW: ";
				}
				else
				{
					modulePrefix = "RF: ";
				}

				if (mMidVernierFrequencyIndex_kHz == null) { mMidVernierFrequencyIndex_kHz = CalArrayRead(modulePrefix + "RF CHAIN INDEX"); }

				if (AMStateGet() == true)
				{
					if (mAlcAMMidvDelta_dB == null) { mAlcAMMidvDelta_dB = CalArrayRead(modulePrefix + "ALC AM MIDV DELTA"); }
					modulationDelta_dB = MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mAlcAMMidvDelta_dB, mMidVernierFrequencyIndex_kHz, true);
				}
				if (IsDigitalDut == true)
				{
					if (DMState == true)
					{
						if (mAlcDigitalMidvDelta_dB == null) { mAlcDigitalMidvDelta_dB = CalArrayRead(modulePrefix + "ALC DIGITAL MIDV DELTA"); }
						modulationDelta_dB = MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mAlcDigitalMidvDelta_dB, mMidVernierFrequencyIndex_kHz, true);
					}
				}

				// The trip list is built once as midv power plus vmin, element by element, so the
				// vmin array needs at least as many entries as the midv array. The modulation
				// delta is added on each read, so AM or DM changes still count.
				if (mAttenTrip_dBm == null)
				{
					// Get Cal Data if we do not have it yet
					if (mMidVernierPower_dBm == null) { mMidVernierPower_dBm = CalArrayRead(modulePrefix + "ALC REF DAC MIDV POWER"); }
					if (mAlcVmin_dB == null) { mAlcVmin_dB = CalArrayRead(modulePrefix + "ALC VMIN"); }

					mAttenTrip_dBm = new List<double>();
					for (int l = 0; l < mMidVernierPower_dBm.Count; ++l)
					{
						mAttenTrip_dBm.Add(mMidVernierPower_dBm[l] + mAlcVmin_dB[l]);
					}
				}

				return MiscUtils.getCalArrayElementUsingIndex(Frequency_MHz * 1000, mAttenTrip_dBm, mMidVernierFrequencyIndex_kHz, true) + modulationDelta_dB;
			}
		}

		/// <summary>
		/// Determines if AM is applied in the RF path.
		/// </summary>
		protected override bool AMStateGet()
		{
			bool boolVal = false;
				// AM is reported only with option UNT; without it this is always false. A model
				// number containing "B" anywhere uses the base query.
				if (OptionPresent("UNT") == true)
				{
					if (ModelNumber.ToUpper().Contains("B") == true)
					{
						boolVal = base.AMStateGet();
					}
					else
					{
						boolVal = QueryDevice(":SOUR:AM:STAT?") == "1";
					}
				}
			return boolVal;
		}

		/// <summary>
		/// Gets the maximum settable power level for VendiMaster.
		/// </summary>
		public override double AmplitudeMaxSettablePower_dBm()
		{
			return 30;
		}

		/// <summary>
		/// Gets the maximum power level for the given frequency.
		/// </summary>
		/// <remarks>
		/// Spec power levels are different from settable levels.  Settable levels are higher to accomodate
		/// automatic corrections.
		/// </remarks>
		/// <param name="freq_MHz">Signal frequency in MHz.</param>
		/// <returns>Max spec power level for given frequency.</returns>
		public override double AmplitudeMaxSpecPower_dBm(double freq_MHz)
		{
			// Models are matched by substring, and "83B"/"73B" are tested before "83A". Any
			// unmatched model returns 0. Band limits use a strict less-than, so exactly 3200 MHz
			// falls in the upper band.
			double maxSpecPower_dBm = 0;

			#region MXG Max Spec Power levels

			// MICROWAVE models
			if (ModelNumber.Contains("83B") || ModelNumber.Contains("73B"))
			{
				if (OptionPresent("1EA"))
				{
					if (OptionPresent("540") || OptionPresent("532"))
					{
						// High-spec opt 1EA 183B/193B $149M Option 540 or 532.
						if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 21; }
						else if (freq_MHz < 17000) //3200 MHz to 17000 MHz
						{ maxSpecPower_dBm = 17; }
						else if (freq_MHz < 31000) //17000 MHz to 31000 MHz
						{ maxSpecPower_dBm = 16; }
						else	//31000 MHz and above
						{ maxSpecPower_dBm = 15; }
					}
					else
					{
						// High-spec opt 1EA 183B/193B $149M 
						if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 23; }
						else if (freq_MHz < 13000) //3200 MHz to 13000
						{ maxSpecPower_dBm = 20; }
						else //13000 MHz to 20000 MHz
						{ maxSpecPower_dBm = 20; }
					}
				}
				else
				{
					// MICROWAVE models
					if (OptionPresent("540") || OptionPresent("532"))
					{
						// Base-spec 183B/193B $92M 
						if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 14; }
						else if (freq_MHz < 17000) //3200 MHz to 17000 MHz
						{ maxSpecPower_dBm = 14; }
						else if (freq_MHz < 31000) //17000 MHz to 31000 MHz
						{ maxSpecPower_dBm = 13; }
						else	//31000 MHz and above
						{ maxSpecPower_dBm = 11; }
					}
					else
					{
						// Base-spec 183B/193B $92M 
						if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 18; }
						else if (freq_MHz < 13000) //3200 MHz to 13000
						{ maxSpecPower_dBm = 18; }
						else //13000 MHz to 20000 MHz
						{ maxSpecPower_dBm = 15; }
					}
				}
			}
			else if (ModelNumber.Contains("83A"))
			{
				if (OptionPresent("1EA"))
				{
					// This branch alone uses an inclusive 31800 MHz edge.
					if (OptionPresent("540") || OptionPresent("532"))
					{
						// High-spec opt 1EA 183A/193A $69M
						if (freq_MHz < 0.25)
						{ maxSpecPower_dBm = 14; }
						else if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 17; }
						else if (freq_MHz < 17000) //3200 MHz to 17000 MHz
						{ maxSpecPower_dBm = 15; }
						else if (freq_MHz <= 31800) //17000 MHz to 31800 MHz
						{ maxSpecPower_dBm = 13; }
						else	//if above 31800, use last spec point
						{ maxSpecPower_dBm = 12; }
					}
					else
					{
						// High-spec opt 1EA 183A/193A $69M
						if (freq_MHz < 0.25)
						{ maxSpecPower_dBm = 14; }
						else if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 18; }
						else if (freq_MHz < 13000) //3200 MHz to 13000
						{ maxSpecPower_dBm = 19; }
						else //13000 MHz to 20000 MHz
						{ maxSpecPower_dBm = 19; }
					}
				}
				else
				{
					// Base-spec 183A/193A $43M
					if (OptionPresent("540") || OptionPresent("532"))
					{
						if (freq_MHz < 0.25)
						{ maxSpecPower_dBm = 11; }
						else if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 7; }
						else if (freq_MHz < 17000) //3200 MHz to 17000 MHz
						{ maxSpecPower_dBm = 7; }
						else if (freq_MHz < 31000) //17000 MHz to 31000 MHz
						{ maxSpecPower_dBm = 7; }
						else	//31000 MHz and above
						{ maxSpecPower_dBm = 7; }
					}
					else
					{
						// Base-spec 183A/193A $43M
						if (freq_MHz < 3200)
						{ maxSpecPower_dBm = 11; }
						else if (freq_MHz < 13000) //3200 MHz to 13000
						{ maxSpecPower_dBm = 11; }
						else //13000 MHz to 20000 MHz
						{ maxSpecPower_dBm = 11; }
					}
				}
			}
			else if (ModelNumber.Contains("81B") || ModelNumber.Contains("82B") 
				|| ModelNumber.Contains("71B") || ModelNumber.Contains("72B"))
			{
				// High-spec opt 1EA 181A/182A $49M
				if (OptionPresent("1EA"))
				{
					if (freq_MHz < 10)
					{ maxSpecPower_dBm = 17; }
					else if (freq_MHz < 3000)
					{ maxSpecPower_dBm = 24; }
					else if (freq_MHz < 5000) //3000 MHz to 5000 MHz
					{ maxSpecPower_dBm = 19; }
					else //5000 MHz to 6000 MHz
					{ maxSpecPower_dBm = 18; }
				}
				else
				{
					// Base-spec 181A/182A $36M
					if (freq_MHz < 10)
					{ maxSpecPower_dBm = 13; }
					else if (freq_MHz < 3000)
					{ maxSpecPower_dBm = 18; }
					else if (freq_MHz < 5000) //3000 MHz to 5000 MHz
					{ maxSpecPower_dBm = 16; }
					else //5000 MHz to 6000 MHz
					{ maxSpecPower_dBm = 16; }
				}
			}
			else if (ModelNumber.Contains("81A") || ModelNumber.Contains("82A"))
			{
				if (OptionPresent("1EA"))
				{
					if (freq_MHz < 50)
					{ maxSpecPower_dBm = 15; }
					else if (freq_MHz < 3000)
					{ maxSpecPower_dBm = 23; }
					else if (freq_MHz < 5000) //3000 MHz to 5000 MHz
					{ maxSpecPower_dBm = 17; }
					else //5000 MHz to 6000 MHz
					{ maxSpecPower_dBm = 16; }
				}
				else
				{
					// Base-spec 181A/182A $36M
					if (freq_MHz < 10)
					{ maxSpecPower_dBm = 13; }
					else if (freq_MHz < 3000)
					{ maxSpecPower_dBm = 13; }
					else if (freq_MHz < 5000) //3000 MHz to 5000 MHz
					{ maxSpecPower_dBm = 13; }
					else //5000 MHz to 6000 MHz
					{ maxSpecPower_dBm = 11; }
				}
			}
			#endregion

			return maxSpecPower_dBm;
		}

		public override void AlcBandwidthSetMinimum()
		{
			// The minimum ALC bandwidth is 200 Hz.
			AlcBandwidth_Hz = 200;
		}

		#region Preset
		/// <summary>
		/// Preset instrument at Power-On.
		/// </summary>
		public override void PowerOnPreset()
		{
			base.PowerOnPreset();
			// Clearing after the base preset makes the next ApplyDutState write every setting
			// again.
			ClearLocalCachedVariables();
		}

		/// <summary>
		/// Preset instrument.
		/// </summary>
		public override void Preset()
		{
			base.Preset();
			// Same as at power-on: all remembered states are forgotten after the base preset.
			ClearLocalCachedVariables();
		}

		#endregion

		public override bool AlcOpenState
		{
			get
			{
				return base.AlcOpenState;
			}
			set
			{
				// Opening the ALC loop is cached as ALC "False", the same form AlcState uses, so
				// ApplyDutState compares both alike.
				base.AlcOpenState = value;
				if (value == true)
				{ mAlcState = "False"; }
				else
				{ mAlcState = "True"; }
			}
		}

		public override bool AlcState
		{
			get
			{
				return base.AlcState;
			}
			set
			{
				base.AlcState = value;
				if (value == true)
				{ mAlcState = "True"; }
				else
				{ mAlcState = "False"; }
			}
		}

		/// <summary>
		/// Forgets the last written state values.
		/// </summary>
		private void ClearLocalCachedVariables()
		{
			mChannCorrState = "";
			mAlcState = "";
			mCorrOptState = "";
			mDMSourceState = "";
		}

		/// <summary>
		/// Applies the requested DUT state.  Settings handled here are removed from the dictionary and
		/// only written when they differ from the last written value.
		/// </summary>
		/// <param name="state">State settings by name.</param>
		public override void ApplyDutState(Dictionary<string, string> state)
		{
			try
			{
				string channCorr;
				// "ChannelCorr" takes precedence over "ChannelCorrState". When both are given,
				// only the first is removed and the other stays in the dictionary. Any value other
				// than ON or TRUE turns the setting off.
				if (state.TryGetValue("ChannelCorr", out channCorr) || state.TryGetValue("ChannelCorrState", out channCorr))
				{
					if (state.ContainsKey("ChannelCorr"))
					{ state.Remove("ChannelCorr"); }
					else
					{ state.Remove("ChannelCorrState"); }

					if (mChannCorrState != channCorr)
					{
						if (channCorr.ToUpper() == "ON" || channCorr.ToUpper() == "TRUE")
						{ ChannelCorrState = true; }
						else
						{ ChannelCorrState = false; }
					}
				}

				string alc;
				if (state.TryGetValue("Alc", out alc) || state.TryGetValue("AlcState", out alc))
				{
					if (state.ContainsKey("Alc"))
					{ state.Remove("Alc"); }
					else
					{ state.Remove("AlcState"); }

					// The cache holds "True" or "False", so requests written as "ON", "OFF" or
					// "true" never match it and are always written.
					if (mAlcState != alc)
					{
						if (alc.ToUpper() == "ON" || alc.ToUpper() == "TRUE")
						{ AlcState = true; }
						else
						{ AlcState = false; }
					}
				}

				string corrOpt;
				if (state.TryGetValue("CorrOpt", out corrOpt) || state.TryGetValue("CorrOptState", out corrOpt))
				{
					if (state.ContainsKey("CorrOpt"))
					{ state.Remove("CorrOpt"); }
					else
					{ state.Remove("CorrOptState"); }

					if (mCorrOptState != corrOpt)
					{
						// Only RFO or EXT, in any case, are accepted. Anything else throws, and
						// the outer catch wraps it.
						if (corrOpt.ToUpper() == "RFO" || corrOpt.ToUpper() == "EXT")
						{ CorrOpt = corrOpt; }
						else
						{ throw (new Exception("Could not parse the Correction Optimization value.")); }
					}
				}

				string dmSource;
				// The value is written as given, with no validation.
				if (state.TryGetValue("DMSouceState", out dmSource))
				{
					state.Remove("DMSouceState");
					if (mDMSourceState != dmSource)
					{
						DMSource = dmSource;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Any failure, including a device write error, is rethrown with the original as
				// the inner exception. Keys removed before the failure stay removed.
				throw new Exception("Could not parse the DUT state.", ex);
			}
		}

		public bool ChannelCorrState
		{
			get
			{
				return QueryDevice(":DM:INT:CHAN:CORR:STATE?") == "1";
			}
			set 
			{
				// The instrument takes 1 or 0, and the cache records "True" or "False".
				WriteDevice(string.Format(":DM:INT:CHAN:CORR:STATE {0}", (value == true ? 1 : 0)));
				if (value == true)
				{ mChannCorrState = "True"; }
				else
				{ mChannCorrState = "False"; }
			}
		}

		public string CorrOpt
		{
			get
			{
				return QueryDevice(":DM:CORR:OPT?");
			}
			set
			{
				if ((value.ToUpper() == "EXT") || (value.ToUpper() == "RFO"))
				{
					// The instrument gets upper case, but the cache keeps the caller's text so it
					// matches the comparison in ApplyDutState.
					WriteDevice(string.Format(":DM:CORR:OPT {0}", value.ToUpper()));
					mCorrOptState = value;
				}
				else
					throw (new Exception("bad atten value in MxgAdjustmentDriver.CorrOpt"));
			}
		}


		/// <summary>
		/// Executes the User IQ calibration protocol.
		/// </summary>
		public override bool IQCalUser(double startFrequency, double stopFreqeuncy)
		{
			// 300000 / 120000 = 2.5, and Math.Round rounds halves to even by default, so this loop
			// runs twice: a fixed 240 s wait that never ends early when the calibration finishes.
			int timeout_ms = 300000;
			double loopInterval_ms = 120000;
			bool res = true;
			string errStr = "";

			try
			{
				WriteDevice("cal:iq:start " + startFrequency);
				WriteDevice("cal:iq:stop " + stopFreqeuncy);
				WriteDevice("cal:iq:user");

				// wait until completed, or until we time out.
				for (int i = 0; i < System.Math.Round(timeout_ms / loopInterval_ms, 0); i++)
				{
					mCommonLib.LogInfo(LogVerbosityEnum.RESULT, "*Executing User IQ Calibration ...", loopInterval_ms);
					MiscUtils.sleep((int)loopInterval_ms);
				}

				// Check the operation complete status to make sure we didn't timeout.
				if (OperationComplete() == false)
				{
					// Integer division: 300000 / 1000 / 60 reports 5 minutes.
					throw new Exception("User IQ Calibration timed out after " + ((timeout_ms / 1000) / 60) + " minutes!");
				}
			}
			catch (System.Exception ex)
			{
				res = false;
				mCommonLib.LogInfo(LogVerbosityEnum.FAIL, ex.Message);
			}
			finally
			{
				mCommonLib.LogInfo(LogVerbosityEnum.RESULT, "User IQ Calibration Complete.");
				// The error queue is read even after an exception. An error containing "517"
				// forces a false result, and any other error text is logged.
				errStr = GetError();
				if (errStr.Contains("517"))
				{
					mCommonLib.LogInfo(LogVerbosityEnum.FAIL, String.Format("The User IQ Calibration failed." + Environment.NewLine +
						"In class: {0} method: {1}", GetType().Name, "IqCalUser"));
					res = false;
				}
				else
				{
					mCommonLib.LogInfo(LogVerbosityEnum.FAIL, errStr);
				}
			}

			return res;
		}

		/// <summary>
		/// Executes the Factory IQ calibration protocol.
		/// </summary>
		public override bool IQCalFactory()
		{
			int timeout_ms = 300000;
			double loopInterval_ms = 120000;
			bool res = true;
			string errStr = "";

			try
			{
				// The status is cleared first so the error read afterwards belongs to this run.
				// Calibration arrays are restored before the full calibration and backed up only
				// when it succeeds.
				WriteDevice("*CLS");
				CalArrayRestore();
				WriteDevice("cal:iq:full");

				// wait until completed, or until we time out.
				for (int i = 0; i < System.Math.Round(timeout_ms / loopInterval_ms, 0); i++)
				{
					mCommonLib.LogInfo(LogVerbosityEnum.RESULT, "*Executing Factory IQ Calibration ...", loopInterval_ms);
					MiscUtils.sleep((int)loopInterval_ms);
				}

				// Check the operation complete status to make sure we didn't timeout.
				if (OperationComplete() == false)
				{
					throw new Exception("Factory IQ Calibration timed out after " + ((timeout_ms / 1000) / 60) + " minutes!");
				}
			}
			catch (System.Exception ex)
			{
				res = false;
				mCommonLib.LogInfo(LogVerbosityEnum.FAIL, ex.Message);
			}
			finally
			{
				mCommonLib.LogInfo(LogVerbosityEnum.RESULT, "Factory IQ Calibration Complete.");
				errStr = GetError();
				if (errStr.Contains("517"))
				{
					mCommonLib.LogInfo(LogVerbosityEnum.FAIL, String.Format("The Factory IQ Calibration failed." + Environment.NewLine +
						"In class: {0} method: {1}", GetType().Name, "IqCalFactory"));
					res = false;
				}
				else
				{
					mCommonLib.LogInfo(LogVerbosityEnum.FAIL, errStr);
				}
			}

			// The backup runs only after a successful calibration, so a failed run leaves the
			// saved arrays untouched.
			if (res)
			{
				CalArrayBackup();
			}

			return res;
		}

		public override void AbusZeroNode()
		{
			WriteDevice(string.Format("diag:bloc:abus \"{0}\";", "RF: REF_GND"));
		}

		public bool Armada
		{
			get
			{
				bool isArmada = false;
				if (ModelNumber == "N5171B" || ModelNumber == "N5172B"
					|| ModelNumber == "N5181B" || ModelNumber == "N5182B")
					isArmada = true;
				return isArmada;
			}
		}

		public override void PMCoupling(string pmPath, string analogModulationSource, string coupling)
		{
			//in new firmware the MXG options for coupling are AC,DC,UNCalibrated
			//this hack allows the NDD tests to still function
			string modSource = "";
			// An external source name is sent as plain "EXT" except on the four Armada models,
			// which get the name unchanged.
			if (analogModulationSource.ToUpper().Contains("EXT") && !Armada)
				modSource = "EXT";
			else
				modSource = analogModulationSource;
			WriteDevice(string.Format("{0}:{1}:COUP {2}", pmPath, modSource, coupling));
		}

		public override void FMCoupling (string fmPath, string analogModulationSource, string coupling)
		{
			//in new firmware the MXG options for coupling are AC,DC,UNCalibrated
			//this hack allows the NDD tests to still function
			string modSource = "";
			if (analogModulationSource.ToUpper().Contains("EXT") && !Armada)
				modSource = "EXT";
			else
				modSource = analogModulationSource;
			WriteDevice(string.Format("{0}:{1}:COUP {2}", fmPath, modSource, coupling));
		}

		public override int AttenLevel_dB
		{
			get
			{
				return base.AttenLevel_dB;
			}
			set
			{
				// On non-microwave models the bypass-off write always comes before the level
				// write.
				if (IsMicrowaveDut == false)
				{
					AttenBypassState = false;
				}
				base.AttenLevel_dB = value;
			}
		}

		public bool AttenBypassState
		{
			get
			{
				return QueryDevice("pow:att:bypass?") == "1";
			}
			set
			{
				WriteDevice(string.Format("pow:att:bypass {0}", value == true ? 1 : 0));
			}
		}

		public override bool IsDigitalDut
		{
			get
			{
				// Exact model matches here, unlike the substring checks in
				// AmplitudeMaxSpecPower_dBm.
				return (ModelNumber == "N5182A" || ModelNumber == "N5162A" || ModelNumber == "N5182B" || ModelNumber == "N5172B");
			}
		}

		public bool  IsMicrowaveDut
		{
			get
			{
				// Also exact: only these three model strings count as microwave.
				return (ModelNumber == "N5183A" || ModelNumber == "N5183B" || ModelNumber=="N5173B");
			}
		}

		public override string DMSource
		{
			get
			{
				// Returns the last value set, not a device query, and stays empty until set.
				return mDigitalModulationSource;
			}
			set
			{
				mDigitalModulationSource = value;
				WriteDevice("source:dm:source " + value);
				mDMSourceState = value;
			}
		}

		public override void CalStoreToEeprom()
		{
			WriteDevice("SERVice:CALibrate:FLUS\n");
		}

		public bool AlcSpeedUpState
		{
			set
			{
				if (value == true)
				{
					// Only the bandwidth latch changes. The drive latch gets the same value in
					// both states.
					LatchWrite("RF: ALC_INT_BW_CTL", 1);
					LatchWrite("RF: ALC_MOD_DRV_CTL", 65);
				}
				else
				{
					LatchWrite("RF: ALC_INT_BW_CTL", 0);
					LatchWrite("RF: ALC_MOD_DRV_CTL", 65);
				}
			}
		}


		/// <summary>
		/// Set the attenuation in dB.
		/// </summary>
		/// <param name="atten_dB">Attenuator level (dB)</param>
		/// <remarks>
		/// Only valid for instruments with step attenuators.
		/// </remarks>
		public virtual void SetAtten(int atten_dB)
		{
			double val;

			// Only 5 dB steps are accepted: 0 to 115 on microwave models and 0 to 130 on others. A
			// negative value is accepted only on non-microwave models.
			if (IsMicrowaveDut == true)
			{
				switch (atten_dB)
				{
					case 0: val = 0; break;
					case 5: val = 1; break;
					case 10: val = 2; break;
					case 15: val = 3; break;
					case 20: val = 4; break;
					case 25: val = 5; break;
					case 30: val = 6; break;
					case 35: val = 7; break;
					case 40: val = 16; break;
					case 45: val = 17; break;
					case 50: val = 18; break;
					case 55: val = 19; break;
					case 60: val = 20; break;
					case 65: val = 21; break;
					case 70: val = 22; break;
					case 75: val = 23; break;
					case 80: val = 24; break;
					case 85: val = 25; break;
					case 90: val = 26; break;
					case 95: val = 27; break;
					case 100: val = 28; break;
					case 105: val = 29; break;
					case 110: val = 30; break;
					case 115: val = 31; break;
					default:
						throw (new Exception("bad atten value in MxgAdjustmentDriver.SetAtten"));
				}
			}
			else
			{
				switch (atten_dB)
				{
					case 0: val = 0xFF; break;
					case 5: val = 0xFD; break;
					case 10: val = 0x7D; break;
					case 15: val = 0xF9; break;
					case 20: val = 0x79; break;
					case 25: val = 0xB9; break;
					case 30: val = 0x39; break;
					case 35: val = 0xE9; break;
					case 40: val = 0x69; break;
					case 45: val = 0xA9; break;
					case 50: val = 0x29; break;
					case 55: val = 0xD9; break;
					case 60: val = 0x59; break;
					case 65: val = 0x99; break;
					case 70: val = 0x19; break;
					case 75: val = 0xC9; break;
					case 80: val = 0x49; break;
					case 85: val = 0x89; break;
					case 90: val = 0x09; break;
					case 95: val = 0xD1; break;
					case 100: val = 0x51; break;
					case 105: val = 0x91; break;
					case 110: val = 0x11; break;
					case 115: val = 0xC1; break;
					case 120: val = 0x41; break;
					case 125: val = 0x81; break;
					case 130: val = 0x01; break;
					default:
						if (atten_dB < 0)
						{ val = 0xFE; }
						else
						{ throw (new Exception("bad atten value in MxgAdjustmentDriver.SetAtten")); }
						break;
				}
			}
			LatchWrite("RF: ATTEN", val);
		}

		/// <summary>
		/// Reconfigures and restarts the instrument after a firmware change.
		/// </summary>
		/// <param name="standardType">The standard type (Edge, Gsm, or Wcdma).</param>
		protected override void SetupAppsRtPersonality(string standardType)
		{
			// The name is trimmed but matched case-sensitively. An unknown standard is logged, not
			// thrown, and OperationComplete still runs.
			switch (standardType.Trim())
			{
				// Both Edge and Gsm use the EDGE preset command, with different arguments.
				case "Edge":
					WriteDevice(":RADio:EDGE:PRESet:DEF EDGE");
					WriteDevice(":RADio:EDGE:BURSt:STATe ON");
					WriteDevice(":RADio:EDGE:STATe ON");
					break;
				case "Gsm":
					WriteDevice(":RADio:EDGE:PRESet:DEF GSM");
					WriteDevice(":RADio:GSM:BURSt:STATe ON");
					WriteDevice(":RADio:GSM:STATe ON");
					break;
				case "Wcdma":
					WriteDevice(":RADio:WCDMa:TGPP:DEFault TGPP");
					WriteDevice(":RADio:WCDMa:TGPP:ULINk:DPCCh ON");
					WriteDevice(":RADio:WCDMa:TGPP:ULINk:DPDCh OFF");
					WriteDevice(":RADio:WCDMa:TGPP:STATe ON");
					break;
				default:
					mCommonLib.LogInfo(LogVerbosityEnum.FAIL, string.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
									GetType().Name, "SetupAppsRtPersonality"));
					break;
			}
			OperationComplete();
		}

		public override void IQModulatorBiasOn()
		{
			WriteDevice(string.Format("DIAG:POW:ALC:SEARCH:BIAS {0}", 1));
		}

		public override double ArbBasebandFreqOffset_Hz
		{
			get
			{
				return System.Convert.ToDouble(QueryDevice(":RAD:ARB:BAS:FREQ:OFFSET?"), System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				WriteDevice(":RAD:ARB:BAS:FREQ:OFFSET " + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "HZ");
			}
		}

		[Obsolete("Use 'ModuleHWID' method for MXG.  VUF does not exist with updated header description.")]
		public string ModuleVuf(string moduleName)
		{
			return ModuleHWID(moduleName);
		}

		public abstract class ModuleName
		{
			protected ModuleName() { }
			public const string RF = "RF";
			public const string BB = "BB";
			public const string MW = "MW";
		}

		public MxgDutDriver(IDirectIO directIO) : base(directIO) { }
    }
}
