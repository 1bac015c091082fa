/*
 * Drives the instrument under test through text commands and raw byte blocks sent over the base
 * class's DirectIO channel. It covers presets, latch access, calibration arrays, attenuator and
 * frequency-path state, list sweeps, triggers, error checks and programmable-part loading.
 * Calibration arrays travel as length-prefixed binary blocks of 8-byte doubles, and most of the
 * planning code starts from them. GetCalFrequenciesByHwc and
 * GetCalFrequenciesByOutputAttenuatorBand turn band edges and mode tables into frequency grids,
 * and loadVminArrays combines those grids with attenuation corrections into per-band vernier limit
 * curves. Those curves are built on the first named Vernier_dBm request and then kept in fields
 * for the life of the object. ApplyDutState maps state keys onto the individual setters, so the
 * order of its keys matters where two setters write the same instrument setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using ArrayMath = Agilent.Apa.ArrayMath;
using ApaMath = Agilent.Apa.Math;

namespace Agilent.Etms.DutDrivers.SS
{

    public class TBirdDutDriver : EsgCompatibleDutBase, ITBirdAdjustment
    {

        /// <summary>
        /// Holds "OFF" until DitherModeSet first receives a numeric scale, then "ON". DitherModeSet
        /// uses it to write the three dither setup latches only on the OFF-to-on transition, and
        /// writes only the scale latch on later numeric calls.
        /// </summary>
        private string mDitherMode = "OFF";
        /// <summary>
        /// Command prefix that ExternalFirmwareTrigger and OpenFirmwareTrigger prepend to each
        /// trigger subcommand. Because it is public and not readonly, callers can retarget both
        /// methods to another command tree.
        /// </summary>
        public string firmwareTrigHeader = "DIAG:PROD:CONT:ENG:TRIG:";

        /// <summary>
        /// key: Hwc(0-15), value: list of frequency modes associated with the key hwc
        /// </summary>
        private Dictionary<int, List<int>> mFrequencyModesByHwc;
        /// <summary>
        /// Key: Hwc(0-15), value: a list of frequency bands associated with the key Hwc
        /// </summary>
        private Dictionary<int, List<int>> mFrequencyBandsByHwc;
        /// <summary>
        /// Key1: FreqMode(0-6), value: a Key2: Freq Band(0-355) and value Hwc(0-15)
        /// </summary>
        private Dictionary<int, Dictionary<int, int>> mHwcByFrequencyModeAndBand;
        /// <summary>
        /// Key1: Hwc(0-15), value: a list of calculated frequencies for the key HWC
        /// </summary>
        private Dictionary<int, List<double>> mCalFreqsByHwc;
        /// <summary>
        /// Key1: Hwc(0-15), value: a list of result frequencies for the key HWC  
        /// </summary>
        private Dictionary<int, List<double>> mResultFreqsByHwc;
        /// <summary>
        /// count the number of frequencies, where each is a combination of cal and result frequency
        /// </summary>
        private int mTotalPathCalFrequencies;
        /// <summary>
        /// Key 1: Attenuator band(0-11), value: a list of Hwc
        /// </summary>
        private Dictionary<int, List<int>> mHwcByAttenBand;
        /// <summary>
        /// Key 1: Attenuator Band(0-11), value:a list of calculated frequencies for the attenuator band
        /// </summary>
        private Dictionary<int, List<double>> mAttenCalFreqs;
        /// <summary>
        /// Key 1: Attenuator Band(0-11), value:a list of result frequencies for the HWC band
        /// </summary>
        private Dictionary<int, List<double>> mAttenResultFreqs;
        /// <summary>
        /// count the number of frequencies, where each is a combination of cal and result frequency
        /// </summary>
        private int mTotalAttenFreqs;

        /// <summary>
        /// Raw first element of "MID: ATTEN_TRIP", kept unscaled. loadVminArrays multiplies
        /// differences against it by 0.001, which matches the /1000 - 5 scaling used in
        /// AttenTripPoint_dBm.
        /// </summary>
        private double mAttenTrip;
        /// <summary>
        /// First element of the single cal array whose name contains ELEC_ATTEN_THRESHOLD. It is
        /// used only in the extra headroom given to electronic step 1 when the Vmax curves are
        /// built.
        /// </summary>
        private double mElecAttenThreshold;
        /// <summary>
        /// Number of ELEC_ATTEN_VALS entries as read, counted before loadVminArrays appends a
        /// trailing 0. The index equal to this count therefore addresses that appended 0.
        /// </summary>
        private int mNumElecAttenSteps;
        /// <summary>
        /// Number of MECH_ATTEN_VALS entries as read, before the appended 0. The mechanical sweep
        /// in loadVminArrays visits steps 0 through this count minus 2.
        /// </summary>
        private int mNumMechAttenSteps;
        private List<double> mElecAttenLookup;

        private bool mRetrievedBandInformation = false;

        private Dictionary<int, List<double>> mAttenBandVminDictionary = new Dictionary<int, List<double>>();
        /// <summary>
        /// Amplitude correction by attenuator band for electronic step 1 with mechanical step 0.
        /// loadVminArrays replaces the empty starting dictionary through GetOutputAttenCorrection.
        /// The vernier helpers add its interpolated value, scaled by /1000 - 5, when
        /// withElecin0dBStep is set.
        /// </summary>
        private Dictionary<int, List<double>> mElecAttenZerodBCorrection = new Dictionary<int, List<double>>();

        /// <summary>
        /// Upper level returned by AmplitudeMaxSpecPower_dBm for every frequency and by the
        /// "MaxSpec" vernier name. Under AM, Vernier_dBm keeps the level plus the positive swing at
        /// or below it.
        /// </summary>
        private double mMaxSpecPower_dBm = 10;

        /// <summary>
        /// No band or vernier tables are loaded here. They are read from the instrument on the
        /// first named vernier request.
        /// </summary>
        public TBirdDutDriver(IDirectIO directIO) : base(directIO)
        {
        }

        /// <summary>
        /// The base preset runs first, then the service-level preset, then a wait for completion
        /// and a fixed 2 s sleep before the revision readout. Preset therefore takes at least 2 s.
        /// </summary>
        public override void Preset()
        {
            base.Preset();
            // Put a preset for Tbird here that stops the RF.
            this.WriteDevice(":SERV:PRES");
            this.OperationComplete();
            MiscUtils.sleep(2000);
            // Revision logging reads several latches, and most of those reads are not guarded. A
            // missing latch makes Preset throw even though the preset commands have already been
            // sent.
            DisplayInstrumentInfo();
        }

        /// <summary>
        /// Reset is the same as Preset, including the 2 s sleep and the revision logging.
        /// </summary>
        public override void Reset()
        {
            this.Preset();
        }

        /// <summary>
        /// Reads the value of the given latch.
        /// </summary>
        public override double LatchRead(string latchName)
        {
            // Latch selection and the value query go in one semicolon-joined command, so the reply
            // read next belongs to the named latch.
            this.WriteDevice(string.Format(":diag:latch:sel \"{0}\"; :diag:latch:val?", latchName));
            return Convert.ToDouble(this.ReadDevice());
        }

        /// <summary>
        /// Writes the given value to the given latch.
        /// </summary>
        public override void LatchWrite(string latchName, double value)
        {
            this.WriteDevice(string.Format(":diag:latch:sel \"{0}\"; :diag:latch:val {1}", latchName, value));
        }

        /// <summary>
        /// Examines the rev for the module, given by a string (e.g. "MID")
        /// Example Usage: MFG, 99, DUT, SET, #6037[REQ_rev_MID,1]a
        /// </summary>
        /// <param name="module">Module Name (e.g. "MID")</param>
        /// <param name="hwid">Hardware ID Number (e.g. "1" for MID)</param>
        /// <param name="ofRev">Rev compared to (e.g. "a" for MID)</param>
        /// <returns>True if the module rev is greater than or equal to the given rev</returns>
        public bool ModuleRevIsGreaterThanOrEqual(string module, int hwid, char ofRev)
        {
            // The hardware ID decides first. Only when the IDs are equal does the first character
            // of the rev string decide, compared by character code. Example: module ID 2 against
            // (1, 'c') gives true whatever its rev, while ID 1 rev 'b' against (1, 'c') gives
            // false. Upper-case revs sort below lower-case ones ('B' is 66, 'a' is 97).
            bool isGreaterThanOrEqual = false;
            int moduleHwid = Convert.ToInt16(ModuleHWID(module));
            // An empty rev string makes the [0] index throw IndexOutOfRangeException, and a
            // non-numeric ID makes the Convert.ToInt16 above throw.
            char moduleOfRev = ModuleOFRev(module).ToCharArray()[0];

            if (moduleHwid == hwid)
                isGreaterThanOrEqual = moduleOfRev >= ofRev;
            else
                isGreaterThanOrEqual = moduleHwid >= hwid;

            return isGreaterThanOrEqual;
        }

        /// <summary>
        /// The string-valued overload is the one DitherModeSet uses. It passes the text straight to
        /// the base class, unlike the double overload, which builds its own latch command.
        /// </summary>
        public override void LatchWrite(string latchName, string value)
        {
            base.LatchWrite(latchName, value);
        }

        /// <summary>
        /// Returns the expected modulator scale factor using data from the Cal Module.
        /// </summary>
        public double ModScaleNominal(int hwc)
        {
            // Converts a headroom in dB to a linear amplitude factor, 10^(-h/20). Example: h = 6
            // gives about 0.501. The per-configuration array is indexed by hwc. The fallback array
            // uses element 0 for every hwc.
            if (this.CalArrayExist("MID: HW_CONFIG_MOD_HEADROOM"))
                return Math.Pow(10, -1 * this.CalArrayRead("MID: HW_CONFIG_MOD_HEADROOM")[hwc] / 20);
            else
                return Math.Pow(10, -1 * this.CalArrayRead("MID: MOD_HEADROOM")[0] / 20);
        }

        /// <summary>
        /// With no argument, a hard power-on preset is used.
        /// </summary>
        public override void PowerOnPreset()
        {
            PowerOnPreset("Hard");
        }

        /// <summary>
        /// Performs a Power On Preset, using the type.  "Soft" specifies a Soft Power On Preset, otherwise a Hard Power On Preset type is used.
        /// </summary>
        /// <param name="pupType">"Hard" or "Soft"</param>
        public void PowerOnPreset(string pupType)
        {
            // The caller's timeout is saved so it can be restored after the short polling timeout.
            // Any pupType other than the exact text "Soft" gives the hard preset command.
            int timeOut_ms = this.TimeOut_ms;
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, "Presetting DUT ...", 30);
            
                this.WriteDevice("SYST:PON:TYPE PRESET");
                this.WriteDevice("SYST:PRES:TYPE NORMAL");
                if (pupType == "Soft")
                    this.WriteDevice("SERV:PRODUCTION:PUP");
                else
                    this.WriteDevice("SERV:PRODUCTION:HPUP");

                // A 1 s timeout makes each failed *OPC? attempt return quickly while the
                // connection is down.
                this.TimeOut_ms = 1000;
                bool lanAvailable;
                DateTime tryCommsStart = System.DateTime.Now;
                lanAvailable = false;
                // Fixed 45 s wait before the first poll. The 600000 ms (10 minute) limit is
                // measured from tryCommsStart, which is taken before this sleep, so the wait
                // counts toward the limit.
                MiscUtils.sleep(45000);

                // Every exception from the query counts as "not back yet". The loop retries with
                // no delay between attempts other than the 1 s timeout, and the elapsed-time check
                // runs after each attempt.
                while (!lanAvailable)
                {
                    try
                    {
                        this.QueryDevice("*OPC?");
                        lanAvailable = true;
                    }
                    catch
                    {
                        //do nothing - wait for no error
                    }
                    if ((System.DateTime.Now - tryCommsStart).TotalMilliseconds > 600000)
                    {
                        string message = "Error during DUT Power On Preset.  Failed to reestablish connection to DUT.";
                        this.mCommonLib.LogInfo(LogVerbosityEnum.None, message);
                        throw new Exception(message);
                    }
                }

                // After the connection returns, a further 3 s pause runs before the saved timeout
                // is put back. A successful call therefore spends at least 48 s in sleeps.
                MiscUtils.sleep(3000);
                this.TimeOut_ms = timeOut_ms;
                this.mCommonLib.LogInfo(LogVerbosityEnum.None, "DUT Preset");
            
        }

        /// <summary>
        /// Given expression and returns List of array names matching expression.
        /// </summary>
        public void GetCalArrayNamesMatchingExpression(string arrayExpression, out List<string> arrayNames)
        {
            // The list is created new on every call, so a pattern that matches no name gives an
            // empty list rather than null.
            arrayNames = new List<string>();

            // IsMatch finds the pattern anywhere in a name unless it is anchored. Example:
            // "HW_MODE" matches every name containing that text. Names are returned in
            // CalArrayNames() order.
            Regex theRegex = new Regex(arrayExpression);
            foreach (string arrayName in CalArrayNames())
            {
                if (theRegex.IsMatch(arrayName))
                {
                    arrayNames.Add(arrayName);
                }
            }
        }

        public override void CalStoreToEeprom()
        {
            // Only the flush command is sent here. No cal array data is written by this method.
            this.WriteDevice("SERVice:CALibrate:FLUS\n");
        }

        public override List<double> CalArrayRead(string calArrayName)
        {
            List<double> calArray;
            // An entry already in mCalArraysRead is returned without any instrument traffic. The
            // freshly read list below is returned without being stored there, so each call for a
            // name not in the map queries the instrument again.
            if (!this.mCalArraysRead.TryGetValue(calArrayName, out calArray))
            {
                calArray = new List<double>();

                try
                {
                    double[] calDoubles;

                    // The query goes out as raw ASCII bytes so that the binary block reply can be
                    // read with ReadBlockData on the same channel.
                    byte[] data = Encoding.ASCII.GetBytes(string.Format("SERV:CAL:BLOCK? \"{0}\"\n", calArrayName));
                    this.DirectIO.WriteBytes(data,0,data.Length);

                    byte[] buffer = ReadBlockData();
                    // A null buffer, which is the socket-timeout case in ReadBlockData, gives an
                    // empty list instead of an error.
                    if (buffer != null)
                    {
                        // Each 8 bytes becomes one double in the machine's byte order, which is
                        // the same layout CalArrayWrite packs. Example: a 24-byte block gives 3
                        // values. A byte count that is not a multiple of 8 makes BlockCopy throw,
                        // and that error is logged and rethrown.
                        calDoubles = new double[buffer.Length / 8];
                        Buffer.BlockCopy(buffer, 0, calDoubles, 0, buffer.Length);
                        calArray.AddRange(calDoubles);
                    }
                }
                catch (Exception error)
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("Error reading {0}", calArrayName));
                    throw error;
                }
            }
            return calArray;

        }

        public override void CalArrayWrite(string calArrayName, List<double> calArray)
        {
            // The map entry is dropped first so that a later CalArrayRead of this name goes to the
            // instrument instead of returning the old values.
            if (this.mCalArraysRead.ContainsKey(calArrayName))
                this.mCalArraysRead.Remove(calArrayName);

            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("Storing {0} cal array ...", calArrayName), 10);

            // Packs each double as 8 raw bytes. Example: 3 values give a 24-byte block sent with
            // the header "#224".
            byte[] buffer = new byte[calArray.Count * 8];
            Buffer.BlockCopy(calArray.ToArray(), 0, buffer, 0, buffer.Length);

            SendBlockData(calArrayName, buffer);

            this.mCommonLib.LogInfo(LogVerbosityEnum.None, "Cal Array Stored");
        }

        private void SendBlockData(string calArrayName, byte[] blockData)
        {
            // Builds a definite-length block header: "#", then the number of digits in the byte
            // count, then the count itself. Example: 1600 bytes gives "#41600".
            string headerString = string.Format("SERV:CAL:BLOCK \"{0}\",", calArrayName);
            string blockDataLength = blockData.Length.ToString();
            string blockDataLengthLength = blockDataLength.Length.ToString();
            headerString += "#" + blockDataLengthLength + blockDataLength;

            byte[] headerBytes = Encoding.ASCII.GetBytes(headerString);

            byte[] totalBytes = new byte[headerBytes.Length + blockData.Length + 1];
            Buffer.BlockCopy(headerBytes, 0, totalBytes, 0, headerBytes.Length);
            Buffer.BlockCopy(blockData, 0, totalBytes, headerBytes.Length, blockData.Length);
            // The header, the payload and a final line feed (byte 10) go out in one write. The
            // terminator is appended after the binary payload rather than being part of the
            // command text.
            totalBytes[totalBytes.Length - 1] = 10; //linefeed added manually

            this.DirectIO.WriteBytes(totalBytes,0,totalBytes.Length);
        }

        /// <summary>
        /// Reads a definite-length block reply. Two bytes are read first, and the second gives n,
        /// the number of length digits. Then n digits give the byte count, then the payload, then
        /// one terminator byte. Example: "#3" then "024" means 24 payload bytes.
        /// </summary>
        protected virtual byte[] ReadBlockData()
        {
            byte[] blockData = null;

            try
            {
                byte[] numBytesArray = this.DirectIO.ReadBytes(2);

                if (numBytesArray.Length == 2)
                {
                    // The first byte is not checked. A non-digit in the second position makes
                    // Int32.Parse throw FormatException, which is not caught here.
                    int numOfLengthDigits = Int32.Parse(Encoding.ASCII.GetString(numBytesArray, 1, 1));
                    // n = 0 is the indefinite-length form. It is not read, and null is returned.
                    if (numOfLengthDigits != 0)
                    {
                        numBytesArray = this.DirectIO.ReadBytes(numOfLengthDigits);

                        if (numBytesArray.Length == numOfLengthDigits)
                        {
                            int numBytes = Int32.Parse(Encoding.ASCII.GetString(numBytesArray, 0, numOfLengthDigits));

                            blockData = this.DirectIO.ReadBytes(numBytes);
                            
                            // This byte is read only to consume the trailing line feed so that the
                            // next read starts at the next reply. Its value is not checked.
                            byte[] lineFeedArray = this.DirectIO.ReadBytes(1);
                        }
                    }
                }
            }
            catch (System.Net.Sockets.SocketException) //timeout reading from socket
            {
                //do nothing - return null blockData
            }

            return blockData;
        }

        /// <summary>
        /// Returns all cal arrays matching the given Regex expression.
        /// </summary>
        public void GetCalArraysMatchingExpression(string arrayExpression, out Dictionary<string, List<double>> arrays)
        {
            // Each matching name is read through CalArrayRead in the order the names were found.
            // Dictionary.Add throws if the same name appears twice.
            arrays = new Dictionary<string, List<double>>();

            List<string> arrayNames;
            GetCalArrayNamesMatchingExpression(arrayExpression, out arrayNames);

            foreach (string arrayName in arrayNames)
            {
                arrays.Add(arrayName, this.CalArrayRead(arrayName));
            }
        }

        public string GetSingleArrayNameMatchingExpression(string expression)
        {
            List<string> arrayNames;
            GetCalArrayNamesMatchingExpression(expression, out arrayNames);
            // Exactly one match is required. Zero matches, or an unanchored pattern that matches
            // several names, throws with the count in the message. This lets callers find an array
            // by a fragment of its name, such as "OUTPUT_ATTEN_FREQ_STEP".
            if (arrayNames.Count != 1)
                throw new Exception(string.Format("GetSingleArrayNameMatchingExpression: There were {0} arrays matching {1}", arrayNames.Count, expression));

            string arrayName = arrayNames[0];
            return arrayName;
        }

        /// <summary>
        /// There appears to be an issue with the LFGen source for internal.  This function's
        /// primary target is for remoting the internal modulation for TBird (since altering 
        /// 'FUNC1' only alters it for ref path).
        /// </summary>
        /// <param name="amPath">Path to the AM, i.e. ":AM" or ":SOUR:AM1" </param>
        /// <param name="analogModulationSource">Source to use such as "EXT", "INT", or "LFGEN".  If INT is sent, FUNC1 will be issued.</param>
        public override void AMSource(string amPath, string analogModulationSource)
        {
            // The "INT" test ignores case and maps to FUNC1. Other sources go out exactly as
            // given. Example: (":AM", "int") sends ":AM:SOUR FUNC1".
            if (analogModulationSource.ToUpper() == "INT")
                this.WriteDevice(string.Format("{0}:SOUR {1}", amPath, "FUNC1"));
            else
                this.WriteDevice(string.Format("{0}:SOUR {1}", amPath, analogModulationSource));
        }

        /// <summary>
        /// At a minimum, return the frequency modes, complete calFreq map and the result freq Map
        /// </summary>
        /// <param name="frequencyModesByHwc">Key: Hwc(0-15), value: a list of frequency mode names associated with the key Hwc</param>
        /// <param name="frequencyBandsByHwc">Key: Hwc(0-15), value: a list of frequency band numbers associated with the key Hwc</param>
        /// <param name="hwcByFrequencyModeAndBand">Key1: FreqMode(0-6), value: a Key2: Freq Band(0-355) and value Hwc(0-15) </param>
        /// <param name="calFreqs">Key1: Hwc(0-15), value: a list of calculated frequencies for the key HWC</param>
        /// <param name="resultFreqs">Key1: Hwc(0-15), value: a list of result frequencies for the key HWC</param>
        /// <param name="totalFreqs">count the number of frequencies, where each is a combination of cal and result frequency</param>
        public void GetCalFrequenciesByHwc(out Dictionary<int, List<int>> frequencyModesByHwc,out Dictionary<int, List<int>> frequencyBandsByHwc
            , out Dictionary<int, Dictionary<int,int>> hwcByFrequencyModeAndBand
            , out Dictionary<int, List<double>> calFreqs, out Dictionary<int, List<double>> resultFreqs, out int totalFreqs)
        {
            // Grid rule per hwc: the first cal point is the exact low band edge, paired with the
            // result grid point at or below it; interior points sit on the grid in both lists; the
            // last cal point is the exact high edge, paired with the grid point above it. Example:
            // step 100 MHz, edges 10 to 250 MHz gives cal 10, 100, 200, 250 MHz, result 0, 100,
            // 200, 300 MHz, and 4 counted points.
            calFreqs = new Dictionary<int, List<double>>();
            resultFreqs = new Dictionary<int, List<double>>();
            Dictionary<string, List<double>> modeArrays = new Dictionary<string, List<double>>();
            totalFreqs = 0;

            //we have to pull these out to do the calcs for our bands

            List<double> freqBandLow = this.CalArrayRead("MID: FREQ_BAND_LOW");
            List<double> freqBandHigh = this.CalArrayRead("MID: FREQ_BAND_HIGH");
            List<double> freqSpacing = this.CalArrayRead("MID: SWEPT_PATH_FREQ_STEP");
            // Every cal array whose name contains HW_MODE is read. The first digit in each name is
            // later taken as its frequency mode.
            GetCalArraysMatchingExpression(".*HW_MODE.*", out modeArrays);
            GetFrequencyModesAndBandByHwc(modeArrays, out frequencyModesByHwc,out frequencyBandsByHwc,out hwcByFrequencyModeAndBand);

            /* Once we have the calFrequencies, the result frequencies are calculated from
            * "SWEPT_PATH_FREQ_STEP", so that the frequency characterization is made at a
            * multiple of SWEPT_PATH_FREQ_STEP. The same snapping is applied to the high end. */


            double lBand = 0, hBand = 0;
            long minFreq, maxFreq;
            int freqNum = 0;

            // The step is looked up by hwc in SWEPT_PATH_FREQ_STEP. A missing index, or a zero
            // step that makes the long division throw DivideByZeroException, lands in the catch
            // below, and that hwc is left out of calFreqs and resultFreqs.
            foreach (int hwc in frequencyBandsByHwc.Keys)
            {
                try
                {
                    GetCalFreqsForHwc(freqBandLow, freqBandHigh, frequencyBandsByHwc[hwc], freqSpacing[hwc],
                                                                        out lBand, out hBand, out minFreq, out maxFreq);

                    calFreqs.Add(hwc, new List<double>());
                    resultFreqs.Add(hwc, new List<double>());
                    // Counts grid points from minFreq to maxFreq inclusive. Both ends are
                    // multiples of the step, so the division is exact. Example: (300e6 - 0) /
                    // 100e6 + 1 = 4.
                    freqNum = Convert.ToInt32((maxFreq - minFreq) / (Convert.ToInt64(freqSpacing[hwc])) + 1);
                    calFreqs[hwc].Add(lBand);
                    resultFreqs[hwc].Add(minFreq);
                    totalFreqs++;
                    // Only freqNum - 2 interior points are added, because the two end points were
                    // replaced by the exact band edges in calFreqs.
                    for (int ii = 1; ii < freqNum - 1; ii++)
                    {
                        calFreqs[hwc].Add(minFreq + ii * freqSpacing[hwc]);
                        resultFreqs[hwc].Add(minFreq + ii * freqSpacing[hwc]);
                        totalFreqs++;
                    }
                    calFreqs[hwc].Add(hBand);
                    resultFreqs[hwc].Add(maxFreq);
                    totalFreqs++;

                }
                catch
                {
                    //we've hit a band we don't have
                    //just eat it
                }
            }

            return;
        }

        /// <summary>
        /// At a minimum, returns the mapping Attenuator Band to Hwc, cal Freqs and Result Freqs,  but ideally also
        /// records the total number of cal freq+result freq processed.
        /// </summary>
        /// <param name="frequencyBandsByHwc">Result from GetCalFrequenciesByHwc: Key: Hwc(0-15), value: a list of frequency bands associated with the key Hwc.</param>
        /// <param name="hwcByAttenBand">Key 1: Attenuator band(0-11), value: a list of Hwc.</param>
        /// <param name="calFreqs">Key 1: Attenuator Band(0-11), value:a list of calculated frequencies for the attenuator band.</param>
        /// <param name="resultFreqs">Key 1: Attenuator Band(0-11), value: a list of result frequencies for the attenuator band.</param>
        /// <param name="totalFreqs">count the number of frequencies, where each is a combination of cal and result frequency</param>
        public void GetCalFrequenciesByOutputAttenuatorBand(Dictionary<int, List<int>> frequencyBandsByHwc, out Dictionary<int, List<int>> hwcByAttenBand, out Dictionary<int, List<double>> calFreqs, out Dictionary<int, List<double>> resultFreqs, out int totalFreqs)
        {
            // Hwcs are grouped by their attenuator band, and each band gets the same kind of grid
            // as GetCalFrequenciesByHwc. The grid spans the union of the band edges of every hwc
            // in that group, with the step taken per attenuator band. This method has no catch
            // around the per-band work, so any failure reaches the caller.
            totalFreqs = 0;
            calFreqs = new Dictionary<int, List<double>>();
            resultFreqs = new Dictionary<int, List<double>>();

            //we have to pull these out to do the calcs for our bands
            List<double> hW_Config_To_Atten = this.CalArrayRead("MID: HW_CONFIG_TO_ATTEN");

            
            // The step array is located by name fragment, so exactly one array name may contain
            // OUTPUT_ATTEN_FREQ_STEP. The array is indexed by attenuator band.
            List<double> freqSpacing = this.CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_FREQ_STEP"));
            List<double> freqBandLow = this.CalArrayRead("MID: FREQ_BAND_LOW");
            List<double> freqBandHigh = this.CalArrayRead("MID: FREQ_BAND_HIGH");

            //get the HWC's and Atten band and cal frequencies for each attenuation band
            hwcByAttenBand = new Dictionary<int, List<int>>();
            //fill out hwc by band, use known bands and not arbitrary count
            //as array may contain 0's in the beginning/middle
            for (int hwc = 0; hwc < hW_Config_To_Atten.Count; hwc++)
            {
                // Hwcs missing from frequencyBandsByHwc are skipped. For example, an hwc with no
                // usable band below FrequencyMax never got an entry there. Example:
                // HW_CONFIG_TO_ATTEN = [0, 0, 1] with all three hwcs known gives {0: [0, 1], 1:
                // [2]}.
                int attenBand = Convert.ToInt32(hW_Config_To_Atten[hwc]);
                if (frequencyBandsByHwc.ContainsKey(hwc))
                {
                    if (!hwcByAttenBand.ContainsKey(attenBand))
                        hwcByAttenBand.Add(attenBand, new List<int>());

                    hwcByAttenBand[attenBand].Add(hwc);
                }
            }

            //Atten Freq spacing also appears to be an array by atten band
            double attenFreqStep;
            long minFreq, maxFreq;
            double lBand, hBand;
            int freqNum;

            foreach (int attenBand in hwcByAttenBand.Keys)
            {
                attenFreqStep = freqSpacing[attenBand];
                GetCalFrequenciesforAttenBand(hwcByAttenBand, freqBandLow, freqBandHigh, frequencyBandsByHwc, attenBand, attenFreqStep, out lBand, out hBand, out minFreq, out maxFreq);
                calFreqs.Add(attenBand, new List<double>());
                resultFreqs.Add(attenBand, new List<double>());

                // Same inclusive grid-point count as in GetCalFrequenciesByHwc, with the
                // attenuator band's step in place of the hwc step.
                freqNum = Convert.ToInt32((maxFreq - minFreq) / (Convert.ToInt64(attenFreqStep)) + 1);
                calFreqs[attenBand].Add(lBand);
                resultFreqs[attenBand].Add(minFreq);
                totalFreqs++;
                for (int ii = 1; ii < freqNum - 1; ii++)
                {
                    calFreqs[attenBand].Add(minFreq + ii * attenFreqStep);
                    resultFreqs[attenBand].Add(minFreq + ii * attenFreqStep);
                    totalFreqs++;
                }
                calFreqs[attenBand].Add(hBand);
                resultFreqs[attenBand].Add(maxFreq);
                totalFreqs++;
            }

            return;
        }

        public void GetFrequencyModesAndBandByHwc(Dictionary<string, List<double>> modeArrays, out Dictionary<int, List<int>> frequencyModesByHwc, out Dictionary<int, List<int>> frequencyBandsByHwc, out Dictionary<int, Dictionary<int, int>> hwcByFrequencyModeAndBand)
        {
            // Inverts the HW_MODE tables, which give an hwc for each (mode, band) pair, into
            // per-hwc lists of modes and bands, plus a nested (mode to band to hwc) map. Negative
            // table entries mean "no hwc" and are ignored.
            frequencyBandsByHwc = new Dictionary<int,List<int>>();
            frequencyModesByHwc = new Dictionary<int, List<int>>();
            hwcByFrequencyModeAndBand = new Dictionary<int, Dictionary<int, int>>();

            List<int> freqModes = new List<int>();

            //arrange this by Hwc instead of Band
            //first find how many of the bands are valid, there must be a better way to locate fast than brute force
            List<double> freqBandHigh = CalArrayRead("MID: FREQ_BAND_HIGH");
            // Only bands before the first one whose high edge exceeds FrequencyMax are used, so
            // the band that straddles the maximum is excluded too. If no band exceeds the maximum,
            // FindIndex returns -1, the band loop never runs, and all three outputs stay empty.
            int numBands = freqBandHigh.FindIndex(d => d > this.FrequencyMax_MHz * 1e6);

            foreach (string arrayName in modeArrays.Keys)
            {
                List<double> modeArray = modeArrays[arrayName];
                // The mode is the first single digit anywhere in the array name. Example:
                // "..._HW_MODE_5" gives 5. Two arrays that yield the same digit make the band Add
                // below throw on the repeated band key.
                int freqMode = Convert.ToInt32(Regex.Match(arrayName, "\\d").Value);
                for (int band = 0; band < numBands; band++)
                {
                    // The double table entry is rounded to an int, and the hwc value is also used
                    // as the key for the per-hwc lists.
                    int hwc = Convert.ToInt32(modeArray[band]);
                    if (hwc >= 0)
                    {
                        if (!hwcByFrequencyModeAndBand.ContainsKey(freqMode))
                            hwcByFrequencyModeAndBand.Add(freqMode, new Dictionary<int, int>());
                        hwcByFrequencyModeAndBand[freqMode].Add(band, hwc);

                        if (!frequencyBandsByHwc.ContainsKey(hwc))
                        {
                            frequencyBandsByHwc.Add(hwc, new List<int>());
                            frequencyModesByHwc.Add(hwc, new List<int>());
                        }
                    }

                    //Only meaningful frequency Modes are stored.
                    if (hwc >= 0 && !frequencyModesByHwc[hwc].Contains(freqMode))
                    {
                        frequencyModesByHwc[hwc].Add(freqMode);
                    }

                    if (hwc >= 0 && !frequencyBandsByHwc[hwc].Contains(band))
                    {
                        frequencyBandsByHwc[hwc].Add(band);
                    }
                }
            }


        }


        /// <summary>
        /// Returns a new empty map without reading any cal data.
        /// </summary>
        public void GetHwcAttenBand(out Dictionary<int, List<int>> hwcByAttenBand)
        {
            hwcByAttenBand = new Dictionary<int, List<int>>();
        }

        /// <summary>
        /// Returns the calculated min/max cal frequency and the spaced min/max result frequency for the given hwc.
        /// </summary>
        /// <param name="bandLowArray">"MID: FREQ_BAND_LOW"</param>
        /// <param name="bandHighArray">"MID: FREQ_BAND_HIGH"</param>
        /// <param name="bandsForThisHwc">frequency bands associated with the key Hwc.</param>
        /// <param name="freqSpacing">From Atten band: SWEPT_PATH_FREQ_STEP.</param>
        public void GetCalFreqsForHwc(List<double> bandLowArray, List<double> bandHighArray, List<int> bandsForThisHwc, double freqSpacing, out double minCalFrequency, out double maxCalFrequency, out long minResultFrequency, out long maxResultFrequency)
        {
            // The cal range runs from the lowest low edge to the highest high edge over this hwc's
            // bands, clamped to [FrequencyMin, FrequencyMax]. Clamping on each pass gives the same
            // result as clamping once at the end. An empty band list leaves infinities, which make
            // Convert.ToInt64 throw OverflowException.
            minCalFrequency = double.PositiveInfinity;
            maxCalFrequency = double.NegativeInfinity;
            double maxFRange = FrequencyMax_MHz * 1e6;
            double minFRange = FrequencyMin_MHz * 1e6;
            foreach (int band in bandsForThisHwc)
            {
                //Limit range to current FR spec.
                minCalFrequency = Math.Max(minFRange, Math.Min(minCalFrequency, bandLowArray[band]));
                maxCalFrequency = Math.Min(maxFRange, Math.Max(maxCalFrequency, bandHighArray[band]));
            }

            // Floors the cal minimum to a multiple of the step. Example: step 50 MHz and minimum
            // 123 MHz give 100 MHz. Convert.ToInt64 rounds each value to the nearest integer
            // before the long division.
            minResultFrequency = Convert.ToInt64(minCalFrequency) / Convert.ToInt64(freqSpacing) * Convert.ToInt64(freqSpacing);
            // Moves to the next multiple strictly above the cal maximum. Example: a maximum of 480
            // MHz gives (9 + 1) x 50 = 500 MHz. A maximum of exactly 450 MHz also gives 500 MHz, a
            // full step beyond.
            maxResultFrequency = (Convert.ToInt64(maxCalFrequency) / Convert.ToInt64(freqSpacing) + 1) * Convert.ToInt64(freqSpacing);
        }

        /// <summary>
        /// Returns the calculated min/max cal frequency and the spaced min/max result frequency for the given hwc.
        /// </summary>
        /// <param name="hwcByAttenBand">Mapping Attenuator Band to Hwcs</param>
        /// <param name="freqBandLow">"MID: FREQ_BAND_LOW"</param>
        /// <param name="freqBandHigh">"MID: FREQ_BAND_HIGH"</param>
        /// <param name="frequencyBandsByHwc">Mapping Hardware Configurations to Attenuator Bands</param>
        /// <param name="freqSpacing">"OUTPUT_ATTEN_FREQ_STEP"</param>
        public void GetCalFrequenciesforAttenBand(Dictionary<int, List<int>> hwcByAttenBand, List<double> freqBandLow,
            List<double> freqBandHigh, Dictionary<int, List<int>> frequencyBandsByHwc, int attenBand, double freqSpacing, out double calMin, out double calMax, out long resultMin, out long resultMax)
        {

            // The attenuator band's range is the union of its hwcs' cal ranges, clamped to the
            // instrument range again. It is then snapped with this band's step.
            calMin = double.PositiveInfinity;
            calMax = double.NegativeInfinity;
            double maxFRange = FrequencyMax_MHz * 1e6;
            double minFRange = FrequencyMin_MHz * 1e6;
            

            // Indexing hwcByAttenBand with an attenBand that has no entry throws
            // KeyNotFoundException.
            foreach (int hwc in hwcByAttenBand[attenBand])
            {
                if (frequencyBandsByHwc.ContainsKey(hwc))
                {
                    double minCalFrequency = double.NaN;
                    double maxCalFrequency = double.NaN;
                    // The result outputs of this call are overwritten below. Only the cal minimum
                    // and maximum are used. If the call throws, the catch keeps whatever the out
                    // values held, starting from NaN. A NaN carries through Math.Min and Math.Max
                    // into calMin or calMax, and Convert.ToInt64 then throws.
                    try
                    {
                        GetCalFreqsForHwc(freqBandLow, freqBandHigh, frequencyBandsByHwc[hwc], freqSpacing, out minCalFrequency, out maxCalFrequency, out resultMin, out resultMax);
                    }
                    catch
                    {}

                    double minFreqTemp = minCalFrequency;
                    double maxFreqTemp = maxCalFrequency;

                    //Limit range to current FR spec.
                    calMin = Math.Max(minFRange, Math.Min(calMin, minFreqTemp));
                    calMax = Math.Min(maxFRange, Math.Max(calMax, maxFreqTemp));
                }
            }
            //the resulting range is snapped to the freq spacing, this means that while atten bands 1 & 2 may have their results
            //overlap, their calFreq's may not cover the entire result.  
            resultMin = Convert.ToInt64(calMin) / Convert.ToInt64(freqSpacing) * Convert.ToInt64(freqSpacing);
            resultMax = (Convert.ToInt64(calMax) / Convert.ToInt64(freqSpacing) + 1) * Convert.ToInt64(freqSpacing);
        }

        [System.Obsolete("Use 'ModuleHWID' method for TBird.  VUF does not exist with updated header description.")]
        public string ModuleVuf(string moduleName)
        {
            // Returns ModuleHWID unchanged.
            return this.ModuleHWID(moduleName);
        }

        /// <summary>
        /// Currently this is ignored by power servo and direct amplitude sets.  It is not
        /// a cal value, but this is our workaround until the ALC team has better input on 
        /// the absolute lower limit.
        /// </summary>
        public double AlcMin_dBm
        {
            get
            {
                return -20;
            }
        }

        public int HwConfigNumber
        {
            get
            {
                // Convert.ToInt16 accepts leading and trailing whitespace, so a reply such as
                // "5\n" parses.
                this.WriteDevice(":DIAGnostic:PRODuction:HWCOnfig?");
                return Convert.ToInt16(this.ReadDevice());
            }
        }

        public int CurrentAttenBand
        {
            get
            {
                // Maps the live hardware configuration through HW_CONFIG_TO_ATTEN. This needs one
                // cal read plus one configuration query to the instrument.
                List<double> hW_Config_To_Atten = this.CalArrayRead("MID: HW_CONFIG_TO_ATTEN");
                return Convert.ToInt16(hW_Config_To_Atten[this.HwConfigNumber]);
            }
        }

        public override double AttenTripPoint_dBm
        {
            get
            {
              List<double> atten_Trip = this.CalArrayRead("MID: ATTEN_TRIP");
              // Example: a stored value of 12000 gives 12000 / 1000 - 5 = 7 dBm.
              return atten_Trip[0] / 1000 - 5;
            }
        }

        /// <summary>
        /// Uses observed elec attenuation threshold and electronic/mechanical attenuation curve to calculate vernier for current atten band
        /// </summary>
        private double getVernierLevelLow(double frequency, bool elecAttenBypass, int attenBand, bool withElecin0dBStep)
        {
            // Looks up the lower vernier limit at a frequency in Hz. The band's curve is
            // interpolated over that band's result-frequency grid. Bypass selects the
            // mechanical-only curve; otherwise the electronic curve is used. The outer list is
            // indexed by attenBand, but it was filled in mAttenResultFreqs key order, so this
            // assumes the band keys run 0, 1, 2 and so on in that order.
            if (!mVminArraysLoaded) loadVminArrays();
            double vernierLevelLow = 2;
            double correctionAdj = 0;
            
            // Any failure, such as a missing band key or an interpolation error, is logged, and
            // the default of 2 is kept.
            if (elecAttenBypass)
            {
                try
                {
                    vernierLevelLow = ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand],
                        mMechAttenOnlyVmin[attenBand], mAttenResultFreqs[attenBand].Count);
                }
                catch
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Warning, string.Format("getVernierLow: Error calculating low vernier, using default value of 2"));
                }
            }
            else
            {
                try
                {
                    vernierLevelLow = ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand],
                       mElecAttenOnlyVmin[attenBand], mAttenResultFreqs[attenBand].Count);
                    if (withElecin0dBStep)
                    {
                        correctionAdj = ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand],
                                               mElecAttenZerodBCorrection[attenBand],
                                               mAttenResultFreqs[attenBand].Count);
                        // The stored correction is in the same scaled form as ATTEN_TRIP. Example:
                        // 5300 adds 5300 / 1000 - 5 = 0.3 dB. If only this correction step throws,
                        // the uncorrected electronic value is returned.
                        vernierLevelLow += correctionAdj / 1000 - 5;
                    }
                }
                catch
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Warning, string.Format("getVernierLow: Error calculating low vernier, using default value of 2"));
                }
            }
            return vernierLevelLow;
        }


        /// <summary>
        /// Uses calculated electronic/mechanical curves and attenuation trip point to determine the vernier level.
        /// </summary>
        /// <param name="elecAttenBypass">Non-elec and Mech off?  Uses Vmin/max with no attenuation</param>
        private double getVernierLevelHi(double frequency, bool elecAttenBypass, int attenBand, bool withElecin0dBStep)
        {
            // Mirrors getVernierLevelLow but uses the Vmax curves and a default of 7 when a lookup
            // or interpolation fails.
            if (!mVminArraysLoaded) loadVminArrays();
            double vernierLevelHi = 7;
            double correctionAdj = 0;
            
            if (elecAttenBypass)
            {
                try
                {
                    vernierLevelHi = ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand],
                        mMechAttenOnlyVmax[attenBand], mAttenResultFreqs[attenBand].Count);
                }
                catch
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Warning, string.Format("getVernierHi: Error calculating low vernier, using default value of 7"));
                }
            }
            else
            {
                try
                {
                    vernierLevelHi = ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand],
                        mElecAttenOnlyVmax[attenBand], mAttenResultFreqs[attenBand].Count);
                    // The same 0 dB-step correction as in the low limit is added here, so "EHi"
                    // and "ELow" move together by the same amount.
                    if (withElecin0dBStep)
                    {
                        correctionAdj = ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand],
                                               mElecAttenZerodBCorrection[attenBand],
                                               mAttenResultFreqs[attenBand].Count);
                        vernierLevelHi += correctionAdj / 1000 - 5;
                    }
                }
                catch
                {
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Warning, string.Format("getVernierHi: Error calculating low vernier, using default value of 7"));
                }
            }
            return vernierLevelHi;
        }

        List<List<double>> mElecAttenOnlyVmin = new List<List<double>>(); //2D, atten band (0-11) x atten curves  (measured index 0 = default 0dB elec step)
        /// <summary>
        /// Same shape as mElecAttenOnlyVmin. Each entry is the largest mechanical-only Vmax plus
        /// headroom over the electronic steps checked.
        /// </summary>
        List<List<double>> mElecAttenOnlyVmax = new List<List<double>>();
        /// <summary>
        /// The mechanical-only pair is built from mechanical steps with electronic step 0. For the
        /// same correction, Vmin sits 5 dB below Vmax because of the extra 5000 subtracted.
        /// </summary>
        List<List<double>> mMechAttenOnlyVmin = new List<List<double>>();
        List<List<double>> mMechAttenOnlyVmax = new List<List<double>>();

        List<double> mVMinFreqs = new List<double>();        // 12000 frequency sweep points
        List<double> mElecAttenSteps = new List<double>();   // measured table values, typically 9000, 8000, 7000, ... 1000, 0 (150 steps)
        List<double> mMechAttenSteps = new List<double>();   // typically 55000, 50000, 45000, ... 5000, 0  (12 steps)
        List<double> mFreqBandLow = new List<double>();      // typically  10000000, 210001250,..., 50000003750 (355 steps)
        List<double> mFreqBandHigh = new List<double>();     // typically  210000000, 400000000,..., 50250000000(355 steps)
        /// <summary>
        /// Key = electronic step index from 1 up to mNumElecAttenSteps, with one value per
        /// frequency band. Values at or below -100000 make the Vmin loop skip that step and band.
        /// </summary>
        Dictionary<int, List<double>> mElecAttenLookupByStepAndBand = new Dictionary<int, List<double>>();
        /// <summary>
        /// Set to true partway through loadVminArrays, once the lookup rows exist. A later
        /// exception therefore leaves partly built curves that are never reloaded.
        /// </summary>
        bool mVminArraysLoaded = false;

        /// <summary>
        /// Builds the four vernier curves. It reads the scalars and tables, builds the band grids,
        /// seeds each point with 7000 (min) and 0 (max), takes the worst case over the mechanical
        /// steps, then over the electronic steps. A fill pass follows each sweep. The mechanical
        /// sweep must run before the electronic one, because electronic Vmax is built from
        /// mechanical Vmax.
        /// </summary>
        private void loadVminArrays()
        {
            mAttenTrip = CalArrayRead("MID: ATTEN_TRIP")[0];
            mElecAttenThreshold = CalArrayRead(GetSingleArrayNameMatchingExpression("ELEC_ATTEN_THRESHOLD"))[0];
            mVMinFreqs = ArrayMath.Zeros(mElecAttenOnlyVmin.Count);
            mElecAttenSteps = CalArrayRead(GetSingleArrayNameMatchingExpression("ELEC_ATTEN_VALS"));
            mMechAttenSteps = CalArrayRead(GetSingleArrayNameMatchingExpression("MECH_ATTEN_VALS"));
            // The counts are taken before the 0 is appended, so index mNumElecAttenSteps addresses
            // that 0. Example: 150 values read gives a count of 150 and a list of 151 with [150] =
            // 0.
            mNumElecAttenSteps = mElecAttenSteps.Count;
            mNumMechAttenSteps = mMechAttenSteps.Count;
            mElecAttenSteps.Add(0);
            mMechAttenSteps.Add(0);
            mFreqBandLow = CalArrayRead("MID: FREQ_BAND_LOW");
            mFreqBandHigh = CalArrayRead("MID: FREQ_BAND_HIGH");
            //radiant is elec atten at step,band without the 0 steps
            List<double> elecAttenLookup = CalArrayRead(GetSingleArrayNameMatchingExpression("ELEC_ATTEN_LOOKUP"));
            double freqMin, freqMax, elecAtten, correctedTemp;
            // Slices the flat lookup into one row per step, each holding one value per frequency
            // band. With N bands, step ii takes elements (ii - 1)N through (ii - 1)N + N - 1.
            // Example: N = 355 and step 3 gives 710 through 1064. A lookup shorter than (steps -
            // 1)N makes GetRange throw.
            for (int ii = 1; ii < mNumElecAttenSteps; ii++)
            {
                mElecAttenLookupByStepAndBand.Add(ii, new List<double>());
                mElecAttenLookupByStepAndBand[ii].AddRange(elecAttenLookup.GetRange(((ii - 1) * mFreqBandLow.Count), mFreqBandLow.Count));
            }

            // Adds an all-zero row keyed one past the last sliced step. A second run of this
            // method would throw on the existing keys, which is why the loaded flag guards it.
            mElecAttenLookupByStepAndBand.Add(mNumElecAttenSteps, ArrayMath.Zeros(mFreqBandLow.Count));

            this.mVminArraysLoaded = true;
            Dictionary<int, List<double>> elecAttenLookupByStepAndBand = new Dictionary<int, List<double>>();

            for (int ii = 1; ii < mNumElecAttenSteps; ii++)
            {
                elecAttenLookupByStepAndBand.Add(ii, new List<double>());
                elecAttenLookupByStepAndBand[ii].AddRange(elecAttenLookup.GetRange(((ii - 1) * mFreqBandLow.Count), mFreqBandLow.Count));
            }

            elecAttenLookupByStepAndBand.Add(mNumElecAttenSteps, ArrayMath.Zeros(mFreqBandLow.Count));

            //HW config 
            GetCalFrequenciesByHwc(out mFrequencyModesByHwc, out mFrequencyBandsByHwc, out mHwcByFrequencyModeAndBand, out mCalFreqsByHwc, out mResultFreqsByHwc, out mTotalPathCalFrequencies);
            GetCalFrequenciesByOutputAttenuatorBand(mFrequencyBandsByHwc, out mHwcByAttenBand, out mAttenCalFreqs, out mAttenResultFreqs, out mTotalAttenFreqs);

            // Each new minimum overwrites this text. Only the last one found is logged after the
            // electronic sweep, and an empty string is logged if none was found.
            string logInfo = "";

            //amplitude corrections for electronic/mechanical and sweep/cal frequency range
            Dictionary<int, List<double>> correctionADByBand;
            Dictionary<int, List<double>> nextCorrectionADByBand;
            Dictionary<int, List<double>> correctionPDByBand;

            //get table at zero elec setting, tested at the cal freq range, not the result freq
            GetOutputAttenCorrection(1, 0, out mElecAttenZerodBCorrection, out correctionPDByBand);

            // setup minimum vmin arrays (tested over result freq ranges)
            foreach(int atBand in mAttenResultFreqs.Keys)
            {
                mElecAttenOnlyVmax.Add(new List<double>());
                mElecAttenOnlyVmin.Add(new List<double>());
                mMechAttenOnlyVmin.Add(new List<double>());
                mMechAttenOnlyVmax.Add(new List<double>());
                for (int ii = 0; ii < mAttenResultFreqs[atBand].Count; ii++)
                {
                    // these are just n squared reset values, 
                    // it would be more correct to use a true sort min,max
                    mElecAttenOnlyVmin[atBand].Add(7000);
                    mMechAttenOnlyVmin[atBand].Add(7000);
                    mElecAttenOnlyVmax[atBand].Add(0);
                    mMechAttenOnlyVmax[atBand].Add(0);
                }
            }

            //only mech steps
            for (int mechAStep = 0; mechAStep < mNumMechAttenSteps - 1; mechAStep++)
            {
                GetOutputAttenCorrection(0, mechAStep, out correctionADByBand, out correctionPDByBand);
                GetOutputAttenCorrection(0, mechAStep + 1, out nextCorrectionADByBand, out correctionPDByBand); //loads bands
                freqMin = mechAStep * 5; //0-50 
                //now calculate the vmins for the starting elecAtten Step
                for (int band = 0; band < mFreqBandLow.Count; band++)
                {
                    // freqMin and freqMax are reassigned here for each band, so the value set just
                    // above is not used in the comparisons.
                    freqMin = mFreqBandLow[band];
                    freqMax = mFreqBandHigh[band];
                    foreach (int atBand in mAttenResultFreqs.Keys)
                    {
                        for (int ii = 0; ii < mAttenResultFreqs[atBand].Count; ii++)
                        {
                            double frequency = mAttenResultFreqs[atBand][ii];
                            if ((frequency)>=freqMin && (frequency)<=freqMax)
                            {
                                if (mechAStep < mNumElecAttenSteps)
                                {
                                    // Vmin candidate = 0.001 x (trip - 5000 - correction).
                                    // Example: trip 12000 and correction 1500 give 5.5, and the
                                    // Vmax candidate below gives 10.5. The correction list for
                                    // this band must have at least as many points as the band's
                                    // result grid.
                                    correctedTemp = 0.001 * (mAttenTrip - 5000 - correctionADByBand[atBand][ii]);
                                    if (correctedTemp < mMechAttenOnlyVmin[atBand][ii])
                                    {
                                        mMechAttenOnlyVmin[atBand][ii] = correctedTemp;
                                        logInfo = string.Format("Worst case Vmin of {0} dBm, found at {1} (elecAtten={2},mechAtten={3}", correctedTemp, frequency, mechAStep, 0);
                                    }
                                    correctedTemp = 0.001 * (mAttenTrip - correctionADByBand[atBand][ii]);
                                    if (correctedTemp > mMechAttenOnlyVmax[atBand][ii]) mMechAttenOnlyVmax[atBand][ii] = correctedTemp;
                                }
                            }
                        }
                    }
                }
            }

            // Points still holding a marker take the previous point's value. That value is already
            // filled, so runs of markers copy forward. Point 0 copies point 1 before point 1 is
            // filled, and a one-point list makes the ii + 1 index throw.
            for (int atBand = 0; atBand < mMechAttenOnlyVmin.Count; atBand++)
            {
                for (int ii = 0; ii < mMechAttenOnlyVmin[atBand].Count; ii++)
                {
                    if (mMechAttenOnlyVmin[atBand][ii] == 7000 && ii > 0) mMechAttenOnlyVmin[atBand][ii] = mMechAttenOnlyVmin[atBand][ii - 1];
                    if (mMechAttenOnlyVmin[atBand][ii] == 7000 && ii == 0) mMechAttenOnlyVmin[atBand][ii] = mMechAttenOnlyVmin[atBand][ii + 1];
                    if (mMechAttenOnlyVmax[atBand][ii] == 0 && ii > 0) mMechAttenOnlyVmax[atBand][ii] = mMechAttenOnlyVmax[atBand][ii - 1];
                    if (mMechAttenOnlyVmax[atBand][ii] == 0 && ii == 0) mMechAttenOnlyVmax[atBand][ii] = mMechAttenOnlyVmax[atBand][ii + 1];
                }
            }

            //elec atten with mech = 0
            for (int elecAStep = 1; elecAStep < mNumElecAttenSteps - 1; elecAStep++)
            {
                // The reads for electronic step 1 and for this step happen on every pass. Only the
                // second call's amplitude output is used for this step's math.
                GetOutputAttenCorrection(1, 0, out correctionPDByBand, out correctionADByBand);
                GetOutputAttenCorrection(elecAStep, 0, out correctionADByBand, out correctionPDByBand);
                freqMin = mElecAttenSteps[elecAStep];
                // Band keys are assumed to run from 0 to Count - 1. Each band's amplitude
                // correction is replaced by ArrayMath.ResampleArray's output, computed from the
                // band's result-grid and cal-grid frequencies, before use.
                for (int atBand = 0; atBand < correctionADByBand.Count; atBand++)
                {
                    correctionADByBand[atBand] = ArrayMath.ResampleArray(mAttenResultFreqs[atBand], correctionADByBand[atBand],
                                                                        mAttenCalFreqs[atBand]);
                }

                //now calculate the vmins for the starting elecAtten Step
                for (int band = 0; band < mFreqBandLow.Count; band++)
                {
                    freqMin = mFreqBandLow[band];
                    freqMax = mFreqBandHigh[band];
                    foreach (int atBand in mAttenResultFreqs.Keys)
                    {
                        for (int ii = 0; ii < mAttenResultFreqs[atBand].Count; ii++)
                        {
                            double frequency = mAttenResultFreqs[atBand][ii];
                            if (frequency >= freqMin && frequency <= freqMax)
                            {
                                // Both this step's lookup value and the next step's must exceed
                                // -100000. The loop stops at mNumElecAttenSteps - 2, so elecAStep
                                // + 1 always names a sliced row, never the zero row.
                                if (elecAStep < mNumElecAttenSteps && mElecAttenLookupByStepAndBand[elecAStep][band] > -100000 && mElecAttenLookupByStepAndBand[elecAStep + 1][band] > -100000)
                                {
                                    // The lookup value L of this step cancels out, so the
                                    // expression equals (trip - 1000 x stepValue - correction +
                                    // nextL) / 1000. Example: trip 12000, step value 2, correction
                                    // 500 and nextL 200 give (12000 - 2000 - 500 + 200) / 1000 =
                                    // 9.7.
                                    correctedTemp = (mAttenTrip - ((1000 * mElecAttenSteps[elecAStep] + correctionADByBand[atBand][ii]) - mElecAttenLookupByStepAndBand[elecAStep][band]) - (mElecAttenLookupByStepAndBand[elecAStep][band] - mElecAttenLookupByStepAndBand[elecAStep + 1][band])) / 1000;
                                    if (correctedTemp < mElecAttenOnlyVmin[atBand][ii])
                                    {
                                        mElecAttenOnlyVmin[atBand][ii] = correctedTemp;
                                        logInfo = string.Format("Worst case Vmin of {0} dBm, found at {1} (elecAtten={2},mechAtten={3}", correctedTemp, frequency, elecAStep, 0);
                                    }
                                    // L cancels here as well. Step 1 gets 0.2 + 0.001 x max(0,
                                    // threshold - 1000 x stepValue - correction); other steps get
                                    // 0.2. Example: threshold 3000, step value 1 and correction
                                    // 500 give 0.2 + 1.5 = 1.7.
                                    double headroom = (elecAStep == 1) ? 0.2 + 0.001 * Math.Max(0, mElecAttenThreshold - mElecAttenLookupByStepAndBand[elecAStep][band] - (1000 * mElecAttenSteps[elecAStep] + correctionADByBand[atBand][ii] - mElecAttenLookupByStepAndBand[elecAStep][band])) : 0.2;
                                    // Builds on the already filled mechanical Vmax, so electronic
                                    // Vmax at each point is the mechanical Vmax plus the largest
                                    // headroom found.
                                    correctedTemp = mMechAttenOnlyVmax[atBand][ii] + headroom;
                                    if (correctedTemp > mElecAttenOnlyVmax[atBand][ii]) mElecAttenOnlyVmax[atBand][ii] = correctedTemp;
                                }
                            }
                        }
                    }
                }
            }
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, logInfo);

            // The same marker fill as for the mechanical curves, applied to the electronic curves.
            for (int atBand = 0; atBand < mElecAttenOnlyVmin.Count; atBand++)
            {
                for (int ii = 0; ii < mElecAttenOnlyVmin[atBand].Count; ii++)
                {
                    if (mElecAttenOnlyVmin[atBand][ii] == 7000 && ii > 0) mElecAttenOnlyVmin[atBand][ii] = mElecAttenOnlyVmin[atBand][ii - 1];
                    if (mElecAttenOnlyVmin[atBand][ii] == 7000 && ii == 0) mElecAttenOnlyVmin[atBand][ii] = mElecAttenOnlyVmin[atBand][ii + 1];
                    if (mElecAttenOnlyVmax[atBand][ii] == 0 && ii > 0) mElecAttenOnlyVmax[atBand][ii] = mElecAttenOnlyVmax[atBand][ii - 1];
                    if (mElecAttenOnlyVmax[atBand][ii] == 0 && ii == 0) mElecAttenOnlyVmax[atBand][ii] = mElecAttenOnlyVmax[atBand][ii + 1];
                }
            }
        }

        /// <summary>
        /// Gets the amplitude and phase output correction for the given electronic and mechanical attenuation
        /// </summary>
        public void GetOutputAttenCorrection(int electronicAttenuation, int mechanicalAttenuation,
            out Dictionary<int, List<double>> attenAmplCorrectionByAttenBand, out Dictionary<int, List<double>> attenPhaseCorrectionByAttenBand)
        {
            // Returns amplitude and phase corrections split by attenuator band. A direct override
            // pair is used when one matches both step numbers. Otherwise separate electronic and
            // mechanical arrays are found by step number and added together. The combined arrays
            // are cut into bands using OUTPUT_ATTEN_INDICES.
            attenAmplCorrectionByAttenBand = new Dictionary<int, List<double>>();
            attenPhaseCorrectionByAttenBand = new Dictionary<int, List<double>>();

            List<double> attenAmplitudeCorrection = null;
            List<double> attenPhaseCorrection = null;
            List<double> attenAmplitudeCorrectionMech = null;
            List<double> attenPhaseCorrectionMech = null;

            List<double> mechAttenOverride = CalArrayRead(GetSingleArrayNameMatchingExpression("MECH_ATTEN_OVERRIDE"));
            List<double> elecAttenOverride = CalArrayRead(GetSingleArrayNameMatchingExpression("ELEC_ATTEN_OVERRIDE"));

            int overrideListIndex = -1;
            // The first position where both override lists match the requested (mechanical,
            // electronic) pair wins. The electronic list must be at least as long as the
            // mechanical one.
            for (int ii = 0; ii < mechAttenOverride.Count; ii++)
            {
                //find matching atten step
                if (mechAttenOverride[ii] == mechanicalAttenuation && elecAttenOverride[ii] == electronicAttenuation)
                {
                    overrideListIndex = ii;
                    break;
                }
            }


            if (overrideListIndex >= 0)
            {
                //find corections by overide names, they were found by property "overridenum"
                List<string> attenStepArrays;
                // The index is zero-padded to two digits. Example: 3 gives ".*OVERRIDE_03", which
                // matches any name containing that text. Names containing AMPL fill the amplitude
                // array and every other match fills phase. With several matches, the last one read
                // wins.
                GetCalArrayNamesMatchingExpression(string.Format(".*OVERRIDE_{0:00}", overrideListIndex), out attenStepArrays);
                foreach (string arrayName in attenStepArrays)
                {
                    if (arrayName.Contains("AMPL"))
                        attenAmplitudeCorrection = CalArrayRead(arrayName);
                    else
                        attenPhaseCorrection = CalArrayRead(arrayName);

                }
                // The mechanical parts become zeros of matching lengths so that the shared summing
                // loop below adds nothing. If no AMPL or no phase array matched, the null array
                // makes Count throw.
                attenAmplitudeCorrectionMech = ArrayMath.Zeros(attenAmplitudeCorrection.Count);
                attenPhaseCorrectionMech = ArrayMath.Zeros(attenPhaseCorrection.Count);
            }
            else
            {
                //no direct correction found in ARX, try old stuff below
                List<string> arrayNames;
                // The fallback uses arrays whose names contain OUTPUT_ATTEN followed later by
                // MECH_ or ELEC_ and a digit. Each name's step number selects whether it is used.
                GetCalArrayNamesMatchingExpression(".*OUTPUT_ATTEN.*(MECH|ELEC)_\\d", out arrayNames);
                foreach (string arrayName in arrayNames)
                {
                    // The step index is the first run of digits anywhere in the name.
                    Match re = Regex.Match(arrayName, "\\d+");
                    if (re.Success)
                    {
                        int index = Convert.ToInt32(re.Value);
                        // In both branches the else binds to the inner AMPL test. A name with the
                        // wanted index but without AMPL is read as phase, and a name with any
                        // other index is not read.
                        if (arrayName.Contains("ELEC"))
                        {
                            //search specific steps for correct elec correction
                            if (index == electronicAttenuation)
                                if (arrayName.Contains("AMPL"))
                                    attenAmplitudeCorrection = CalArrayRead(arrayName);
                                else
                                    attenPhaseCorrection = CalArrayRead(arrayName);
                        }
                        else
                        {   //search specific steps for correct mech correction
                            if (index == mechanicalAttenuation)
                                if (arrayName.Contains("AMPL"))
                                    attenAmplitudeCorrectionMech = CalArrayRead(arrayName);
                                else
                                    attenPhaseCorrectionMech = CalArrayRead(arrayName);
                        }
                    }
                }
            }
            // The split points are found by name fragment, so exactly one array name may contain
            // OUTPUT_ATTEN_INDICES.
            List<double> attenIndices = CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES"));
            for (int ii = 0; ii < attenIndices.Count; ii++)
            {
                int startIndex = Convert.ToInt32(attenIndices[ii]);
                // Band ii covers positions [indices[ii], indices[ii + 1]), and the last band runs
                // to the end of the mechanical amplitude array. Example: indices [0, 40, 40, 100]
                // with 150 points give band 0 as 0 to 39, no band 1, band 2 as 40 to 99, and band
                // 3 as 100 to 149.
                int endIndex = (ii < attenIndices.Count - 1) ? Convert.ToInt32(attenIndices[ii + 1]) : attenAmplitudeCorrectionMech.Count; //is last index +1
                // Bands with an empty range get no key, so the output can have gaps in its band
                // numbers.
                if (startIndex != endIndex)
                {
                    attenAmplCorrectionByAttenBand.Add(ii, new List<double>());
                    attenPhaseCorrectionByAttenBand.Add(ii, new List<double>());

                    for (int jj = startIndex; jj < endIndex; jj++)
                    {
                        // In the fallback branch, a missing electronic or mechanical array is
                        // still null here, and the addition throws NullReferenceException.
                        attenAmplCorrectionByAttenBand[ii].Add(attenAmplitudeCorrection[jj]
                            + attenAmplitudeCorrectionMech[jj]);
                        attenPhaseCorrectionByAttenBand[ii].Add(attenPhaseCorrection[jj]
                            + attenPhaseCorrectionMech[jj]);
                    }
                }
            }
        }

        private void RetrieveBandInformation()
        {
            GetCalFrequenciesByHwc(out mFrequencyModesByHwc, out mFrequencyBandsByHwc, out mHwcByFrequencyModeAndBand,out mCalFreqsByHwc, out mResultFreqsByHwc, out mTotalPathCalFrequencies);
            GetCalFrequenciesByOutputAttenuatorBand(mFrequencyBandsByHwc, out mHwcByAttenBand, out mAttenCalFreqs, out mAttenResultFreqs, out mTotalAttenFreqs);
            this.mRetrievedBandInformation = true;
        }

        public override double Vernier_dBm(string vernier)
        {
            // Frequency, band and mode all come from the live instrument state, which costs three
            // queries before any cal reads.
            return Vernier_dBm(vernier, Frequency_MHz, FreqBandGet(), FreqModeGet());
        }

        public override double Vernier_dBm(string vernier, Dictionary<string, string> instrumentState, double frequency)
        {
            
            // Both keys are needed. With either one missing, the live-state overload is used and
            // the frequency argument is ignored. Example: {"FreqMode": "FixedLpf2", "FreqBand":
            // "12"} gives mode 5 and band 12.
            if (instrumentState.ContainsKey("FreqMode") && instrumentState.ContainsKey("FreqBand"))
            {
                int freqMode = -999;
                int freqBand = Convert.ToInt16(instrumentState["FreqBand"]);
                try
                {
                    freqMode = int.Parse(instrumentState["FreqMode"]);
                }
                catch
                {
                    // Only these three names are accepted, mapped to the same numbers FreqModeSet
                    // sends for them. Other mode names, such as "CleanUp", throw.
                    switch (instrumentState["FreqMode"])
                    {
                        case "Normal":
                            freqMode = 0;
                            break;
                        case "FixedLpf2":
                            freqMode = 5;
                            break;
                        case "FixedLpf3":
                            freqMode = 6;
                            break;
                        default:
                            throw new Exception("Invalid input Freqmode string at Vernier_dBm in TBirdDutDriverIImplement");
                    }
                }

                return Vernier_dBm(vernier, frequency, freqBand, freqMode);
            }
            else
            {
                return Vernier_dBm(vernier);
            }
        }

        public double Vernier_dBm(string vernier, double freq_MHz, int freqband, int freqMode)
        {
            double retLevel = 0;
            // The attenuator band is computed before the vernier text is parsed. Numeric inputs
            // therefore still trigger two cal reads, and an invalid band or mode throws for them
            // too.
            int attenBand = this.GetAttenBand(freqband, freqMode);

            //empirically these two cases should give exactly the same results
            if (vernier.ToUpper().Contains("DB"))
            {
                // The number is the text before the first "DB" in any letter case. Example:
                // "-3.5dBm" gives -3.5. Text that does not parse as a number before "DB" throws
                // FormatException.
                string header = vernier.Substring(0, vernier.ToUpper().IndexOf("DB"));
                retLevel = Convert.ToDouble(header, CultureInfo.InvariantCulture);
            }
            else if (double.TryParse(vernier, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out retLevel)) 
            {
                    //Nothing to do - assignment occurs in the try 
            }
            else
            {
                // Named levels are handled only when the text is neither a dB value nor a plain
                // number. An unknown name leaves 0, which still goes through the AM adjustment
                // below.
                switch (vernier)
                {
                    case "Low":
	                    retLevel = getVernierLevelLow(freq_MHz * 1e6, false, attenBand, false); 
                        break;
                    case "BLow":
                        retLevel = getVernierLevelLow(freq_MHz * 1e6, true, attenBand, false);
                        break;
                    case "ELow":
                        retLevel = getVernierLevelLow(freq_MHz * 1e6, false, attenBand, true);
                        break;
                    case "LowMinus5":
                        retLevel = getVernierLevelLow(freq_MHz * 1e6, false, attenBand, false) - 5;
                        break;
                    case "LowMinus10":
                        retLevel = getVernierLevelLow(freq_MHz * 1e6, false, attenBand, false) - 10;
                        break;
                    case "ELowMinus5":
                        retLevel = getVernierLevelLow(freq_MHz * 1e6, false, attenBand, true) - 5;
                        break;
                    case "ELowMinus10":
                        retLevel = getVernierLevelLow(freq_MHz * 1e6, false, attenBand, true) - 10;
                        break;
                    case "Mid":
                        // The mid levels average two recursive calls. Each call applies its own AM
                        // clamp, and the average is then clamped again below.
                        retLevel = (Vernier_dBm("Hi",freq_MHz, freqband, freqMode) + Vernier_dBm("Low", freq_MHz, freqband, freqMode)) / 2;
                        break;
                    case "EMid":
                        retLevel = (Vernier_dBm("EHi", freq_MHz, freqband, freqMode) + Vernier_dBm("ELow", freq_MHz, freqband, freqMode)) / 2;
                        break;
                    case "BMid":
                        retLevel = (Vernier_dBm("BHi", freq_MHz, freqband, freqMode) + Vernier_dBm("BLow", freq_MHz, freqband, freqMode)) / 2;
                        break;
                    case "Hi":
	                    retLevel = getVernierLevelHi(freq_MHz * 1e6, false, attenBand, false); 
                        break;
                    case "EHi":
	                    retLevel = getVernierLevelHi(freq_MHz * 1e6, false, attenBand, true); 
                        break;
                    case "BHi":
                        retLevel = getVernierLevelHi(freq_MHz * 1e6, true, attenBand, false);
                        break;
                    case "Max":
                        retLevel = 23;
                        break;
                    case "MaxSpec":
                        retLevel = mMaxSpecPower_dBm;
                        break;
                    default:
                        break;
                }

                // The AM clamp applies only to named levels, not to numeric or dB inputs. Only one
                // side is corrected, and the upper limit is checked first.
                if (AMStateGet())
                {
                    //noted worst case AM vernier window is 13.5dB.  We do not know what the worst case actually is, but our requirements are 14dB
                    //deep AM is observed to give the A1 board a bit more headroom at high frequencies, lower frequencies give us -20dBm, but this is ~20dB lower than vernier window
                    //in this case, shallow AM, ALC will absord the (1-AMDepth) range, so we need the post detector RF level to be (Vmin - (1-AMDepth) or -20dBm, whichever is greater)= Vmin=Max(-20, 20log(1-AMDepth/100))
                    //when amdepth = 100 (sinemax) , the negative swing should be capped to -20dBm
                    double negativeSwing = Math.Max(-20, 20 * Math.Log10(1 - AMDepthGet()/100));
                    // Example at 50% depth: the negative swing is 20 log10(0.5), about -6.02, and
                    // the positive swing is 20 log10(1.5), about 3.52. With the default 10 dBm
                    // limit, levels above 6.48 become 6.48, and levels below -13.98 become -13.98.
                    // At 100% depth log10(0) is negative infinity, so the negative swing is capped
                    // at -20.
                    double positiveSwing = 20 * Math.Log10(1 + AMDepthGet()/100); //deep AM will make this positive, shallow AM will make this 0
                    // The live instrument frequency is passed rather than freq_MHz, but this
                    // class's AmplitudeMaxSpecPower_dBm ignores its argument and returns
                    // mMaxSpecPower_dBm.
                    double eventualMax = AmplitudeMaxSpecPower_dBm(Frequency_MHz);
                    if(retLevel + positiveSwing > eventualMax)
                    {
                        retLevel = eventualMax - positiveSwing;
                    }
                    else if(retLevel + negativeSwing < AlcMin_dBm)
                    {
                        retLevel = AlcMin_dBm - negativeSwing;
                    }
                }
            }
            return retLevel;
        }

        /// <summary>
        /// Returns this instrument's "Attenuator Band" given bands and frequency modes, for use in vernier and attenuator state calculations
        /// </summary>
        private int GetAttenBand(int freqband, int freqMode)
        {
            // Two table lookups: the mode table gives the hwc for the band, and HW_CONFIG_TO_ATTEN
            // gives the attenuator band for that hwc. Example: mode 0 and band 12 read entry 12 of
            // "MID: FREQ_BAND_TO_HW_MODE_0".
            List<double> atBandFromHwc = CalArrayRead("MID: HW_CONFIG_TO_ATTEN");
            List<double> hwModeFromFreqBand = CalArrayRead("MID: FREQ_BAND_TO_HW_MODE_" + Convert.ToString(freqMode));
            // A negative entry, which marks "no hwc" in the mode tables, makes the next index
            // throw ArgumentOutOfRangeException.
            int hwc = Convert.ToInt16(hwModeFromFreqBand[freqband]);
            int attenBand = Convert.ToInt16(atBandFromHwc[hwc]);
            return attenBand;
        }

        /// <summary>
        /// Gets the state of the attenuator hold mode in boolean form.
        /// </summary>
        /// <returns>The current attenuator hold mode</returns>
        public override bool AttenHoldState
        {
            //address the possiblity of remote muck with this setting, but leave the clobberRF flag off for now
            get { return this.QueryDevice("pow:att:auto?") == "0"; }
            // RF is switched on around the AttenHoldOutput setup, which sets the mechanical
            // override to 0 and electronic bypass on. Then auto attenuation is written: true sends
            // 0 (hold) and false sends 1 (auto). The getter reads hold as a reply of exactly "0".
            set
            {
                this.RFState = true;
                this.AttenHoldModeSet("AttenHoldOutput");
                this.RFState = true;
                this.WriteDevice(string.Format("pow:att:auto {0}", value ? 0 : 1)); //ON = AUTO
            }
        }

        /// <summary>Given a frequency (MHz), returns the maximum AmplitudeMaxSpecPower_dBm correction.  This is mainly used for AM, which may have higher vernier than
        /// amplitude max spec.  Until this value is set, the MaxSpecPower is used as a simple fallback for AM cases going over the max spec, but the head room at lower
        /// frequencies is ignored, since this is primarily for TBird.</summary>
        public override double AmplitudeMaxSpecPower_dBm(double freq_MHz)
        {
            // The frequency argument is not used, so every frequency gets the same limit.
            return mMaxSpecPower_dBm;
        }

        /// <summary>
        /// Declared false - no known usage for this on TBird?
        /// </summary>
        public override bool IsDigitalDut
        {
            get { return false; }
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public override void IQModulatorBiasOn()
        {
        }

        /// <summary>
        /// Routes the ABUS to the power supply's analog common.
        /// </summary>
        public override void AbusZeroNode()
        {
            this.WriteDevice(string.Format("diag:bloc:abus \"{0}\";", TBirdUtilities.PsiAcom));
        }

        /// <summary>
        /// Applies the given state, removing each entry as it is processed.
        /// </summary>
        public override void ApplyDutState(Dictionary<string, string> dutState)
        {
            // The loop runs over a copy of the keys because removing entries while enumerating the
            // dictionary itself would throw InvalidOperationException. Keys are handled in
            // dictionary enumeration order, not in a fixed priority.
            List<string> dutStateKeys = new List<string>(dutState.Keys);
            foreach (string key in dutStateKeys)
            {
                switch (key)
                {
                    case "InstrumentMode":
                        this.InstrumentModeSet(dutState["InstrumentMode"]);
                        break;
                    case "BandHoldType":
                        this.FrequencyBandHoldTypeSet(dutState["BandHoldType"]);
                        break;
                    case "FreqMode":
                        this.FreqModeSet(dutState["FreqMode"]);
                        break;
                    case "FreqBand":
                        this.FreqBandSet(Convert.ToInt32(dutState["FreqBand"]));
                        break;
                    case "HardwareConfig":
                        this.HardWareConfigSet(Convert.ToInt32(dutState["HardwareConfig"]));
                        break;
                    case "AttenHoldMode":
                        this.AttenHoldModeSet(dutState["AttenHoldMode"]);
                        break;
                    case "MechanicalAttenValue":
                        // The value must fit in Int16, which is then widened to int for the
                        // setter.
                        this.MechanicalAttenValueSet(Convert.ToInt16(dutState["MechanicalAttenValue"]));
                        break;
                    case "ElectronicAttenValue":
                        this.ElectronicAttenValueSet(Convert.ToInt16(dutState["ElectronicAttenValue"]));
                        break;
                    case "PathAttenValue":
                        this.PathAttenValueSet(Convert.ToInt16(dutState["PathAttenValue"]));
                        break;
                    case "SwitchSpeedMode":
                        this.SwitchSpeedModeSet(dutState["SwitchSpeedMode"]);
                        break;
                    case "PhaseNoiseMode":
                        this.PhaseNoiseModeSet(dutState["PhaseNoiseMode"]);
                        break;
                    case "EnhanceSpurMode":
                        this.EnhanceSpurModeSet(dutState["EnhanceSpurMode"]);
                        break;
                    case "CleanUpLoopBandWidth":
                        // The two clean-up loop keys pass their own key name as the mode and
                        // ignore the stored value.
                        this.CleanUpLoopModeSet("CleanUpLoopBandWidth");
                        break;
                    case "CleanUpLoopOffsets":
                        this.CleanUpLoopModeSet("CleanUpLoopOffsets");
                        break;
                    case "DitherMode":
                        this.DitherModeSet(dutState["DitherMode"]);
                        break;
                    case "PermuteMode":
                        this.PermuteModeSet(dutState["PermuteMode"]);
                        break;
                    case "TriggerMode":
                        this.TriggerModeSet(dutState["TriggerMode"]);
                        break;
                    case "AlcState":
                        this.AlcStateSet(dutState["AlcState"]);
                        break;
                    case "AnalogModulationMode":
                        this.AnalogModulationModeSet(dutState["AnalogModulationMode"]);
                        break;
                    case "ReferenceBandWidth":
                        this.ReferenceModeSet(dutState["ReferenceBandWidth"]);
                        break;
                    case "TemperatureCompState":
                        this.TemperatureCompStateSet(dutState["TemperatureCompState"]);
                        break;
                    case "InCwBand":
                        this.InCwBandSet(dutState["InCwBand"]);
                        break;
                    default:
                        throw new Exception(key + " is not Valid");
                }

                // Each key is removed only after its setter returns. After a throw, the dictionary
                // still holds the failing key and every key not yet applied.
                dutState.Remove(key);
            }
        }

        public void InstrumentModeSet(string instrumentMode)
        {
            string currentInstrumentMode = "";
            if (currentInstrumentMode != instrumentMode)
            {
                switch (instrumentMode)
                {
                    // BASIC and NORMAL send the same command. An unknown mode throws before
                    // OperationComplete is called.
                    case "BASIC":
                        this.DirectIO.WriteDevice(":INST NORM");
                        break;
                    case "NORMAL":
                        this.DirectIO.WriteDevice(":INST NORM");
                        break;
                    case "FASTCWSWITCHING":
                        this.DirectIO.WriteDevice(":INST FCWS");
                        break;
                    case "FCPORT":
                        this.DirectIO.WriteDevice(":INST FCP");
                        break;
                    case "LIST":
                        this.DirectIO.WriteDevice(":INST LIST");
                        break;
                    case "STREAMING":
                        this.DirectIO.WriteDevice(":INST STR");
                        break;
                    case "PCHIRP":
                        this.DirectIO.WriteDevice(":INST PCH");
                        break;
                    case "PPULSE":
                        this.DirectIO.WriteDevice(":INST PPUL");
                        break;
                    case "MPSOURCES":
                        this.DirectIO.WriteDevice(":INST MPS");
                        break;
                    default:
                        throw new Exception(instrumentMode + " is not Valid");
                }
                this.OperationComplete();
            }
        }

        public void FrequencyBandHoldTypeSet(string holdType)
        {
            switch (holdType)
            {
                case "Normal":
                    this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM NORM");
                    break;
                case "High":
                    this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM BPH");
                    break;
                case "Low":
                    this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM BPL");
                    break;
                default:
                    // An unrecognized hold type is only logged. The trigger latch below is still
                    // written and completion is still awaited.
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Warning, string.Format("{0} is not a recognized FrequencyBandHoldType", holdType));
                    break;
            }

            // Writes 1 to "DAC: V604_FW_TRIGGER" after every hold-type command, including the
            // unrecognized case.
            this.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            this.OperationComplete();
        }

        public int FreqModeGet()
        {
            // Returns the numeric mode, using the same numbering that FreqModeSet sends and that
            // GetAttenBand uses in the "_HW_MODE_" table names.
            return Convert.ToInt16(this.QueryDevice(":DIAG:PROD:HWC:FREQ:MODE?"));
        }

        public void FreqModeSet(string freqMode)
        {
            string currentFreqMode = "";
            if (currentFreqMode != freqMode)
            {
                // The names map to fixed mode numbers that are not in alphabetical order. Example:
                // ExtendedDirect sends 1 and CleanUp sends 2.
                switch (freqMode)
                {
                    case "Normal":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 0");
                        break;
                    case "CleanUp":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 2");
                        break;
                    case "BypassFirstDoubler":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 3");
                        break;
                    case "ExtendedDirect":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 1");
                        break;
                    case "FixedLpf1":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 4");
                        break;
                    case "FixedLpf2":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 5");
                        break;
                    case "FixedLpf3":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 6");
                        break;
                    default:
                        // Unrecognized text is sent as the mode value verbatim. Example: "4" sends
                        // mode 4, the same as "FixedLpf1".
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE " + freqMode);
                        break;
                }
                this.OperationComplete();
            }
        }

        public void FreqBandSet(int band)
        {
            // Switches FBAM to OVER before writing the band. FrequencyBandHoldTypeSet also writes
            // FBAM, so in ApplyDutState whichever of the two keys comes later decides the final
            // FBAM setting.
            this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM OVER");
            this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FREQ:BAND " + band);
            this.OperationComplete();
        }

        public int FreqBandGet()
        {
            return Convert.ToInt16(this.QueryDevice(":DIAGnostic:PRODuction:HWConfig:FREQ:BAND?"));
        }

        public void TemperatureCompStateSet(string mode)
        {
            // bool.Parse accepts "true" or "false" in any letter case. Any other text throws
            // FormatException before anything is written.
            this.WriteDevice(":POW:TEMP:COMP " + (bool.Parse(mode) ? "ON" : "OFF"));
            this.OperationComplete();
        }

        public void InCwBandSet(string mode)
        {
        }

        public void HardWareConfigSet(int hwConfigNumber)
        {
            // The configuration is read first, and nothing is written when it already matches. The
            // lock is cleared around the change and set again afterwards, and no OperationComplete
            // is called here.
            int currentHwConfig = this.HwConfigNumber;
            if (hwConfigNumber != currentHwConfig)
            {
                this.WriteDevice(":DIAG:PROD:HWC:LOCK 0");
                this.WriteDevice(":DIAG:PROD:HWC " + hwConfigNumber);
                this.WriteDevice(":DIAG:PROD:HWC:LOCK 1");
            }
        }

        public void AttenHoldModeSet(string mode)
        {
            // Trim allows surrounding whitespace, but the mode names must match in letter case. An
            // unknown mode throws before OperationComplete is called.
            switch (mode.Trim())
            {
                case "AttenHoldOff":
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                    this.WriteDevice(":POW:ATT:BYPASS:AUTO ON");
                    this.WriteDevice(":POW:ATT:AUTO ON");
                    break;
                case "AttenHoldMechanical":
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                    this.WriteDevice(":POW:ATT:HOLD:MODE MECH");
                    this.WriteDevice(":POW:ATT:AUTO OFF");
                    this.MechanicalAttenValueSet(0);
                    this.AttenBypassStateSet(false);
                    // Logs the electronic attenuator latch value after the mechanical hold is set
                    // up.
                    this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0} = {1}", "ElecAttLatchValue", this.LatchRead("MID: ATTN_ELECTRONIC")));
                    break;
                case "AttenHoldElectrical":
                    this.WriteDevice(":POW:ATT:AUTO ON");
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                    this.AttenBypassStateSet(true);
                    this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0} = {1}", "MechAttLatchValue", this.LatchRead("MID: ATTN_MECHANICAL")));
                    break;
                case "AttenHoldOutput":
                    this.WriteDevice(":POW:ATT:HOLD:MODE MECH");
                    this.WriteDevice(":POW:ATT:AUTO OFF");
                    this.MechanicalAttenValueSet(0);
                    this.AttenBypassStateSet(true);
                    break;
                case "AttenHoldAll":
                    // Sets the amplitude to the "Mid" vernier first. On the first use this runs
                    // loadVminArrays, which makes many cal reads.
                    this.WriteDevice(":POW:LEV:IMM:AMPL " + this.Vernier_dBm("Mid"));
                    this.WriteDevice(":POW:ATT:AUTO ON");
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                    this.WriteDevice(":POW:ATT:HOLD:MODE ALL");
                    this.WriteDevice(":POW:ATT:AUTO OFF");
                    this.MechanicalAttenValueSet(0);
                    this.AttenBypassStateSet(true);
                    break;
                case "AttenHoldAllAtCurrentLevel":
                    this.WriteDevice(":POW:ATT:AUTO ON");
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                    this.WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                    this.WriteDevice(":POW:ATT:HOLD:MODE ALL");
                    this.WriteDevice(":POW:ATT:AUTO OFF");
                    this.MechanicalAttenValueSet(0);
                    this.AttenBypassStateSet(true);
                    break;
                default:
                    throw new Exception(mode + " is not Valid");
            }
            this.OperationComplete();
        }

        public void AttenBypassStateSet(bool bypass)
        {
            // Automatic bypass is switched off before the explicit bypass state is written.
            this.WriteDevice(":POW:ATT:BYP:AUTO OFF");
            this.WriteDevice(":POW:ATT:ELEC:BYP " + (bypass ? "ON" : "OFF"));
            this.OperationComplete();
        }

        public void MechanicalAttenValueSet(int attValue)
        {
            this.WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,ON");
            this.WriteDevice(":DIAG:POW:ATT:OVER MECH," + attValue);
            this.OperationComplete();
        }

        public void ElectronicAttenValueSet(int attValue)
        {
            // Clears bypass first. Setting an electronic value therefore undoes the bypass-on left
            // by AttenHoldOutput, AttenHoldAll or AttenHoldElectrical.
            this.AttenBypassStateSet(false);
            this.WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,ON");
            this.WriteDevice(":DIAG:POW:ATT:OVER ELEC," + attValue);
            this.OperationComplete();
        }

        public void PathAttenValueSet(int attValue)
        {
            // The override state is turned on before the value is written, the same order as
            // MechanicalAttenValueSet uses.
            this.WriteDevice(":DIAG:POW:ATT:OVER:STAT PATH,ON");
            this.WriteDevice(":DIAG:POW:ATT:OVER PATH," + attValue);
            this.OperationComplete();
        }

        public void SwitchSpeedModeSet(string mode)
        {
        }

        public void PhaseNoiseModeSet(string mode)
        {
        }

        public void EnhanceSpurModeSet(string mode)
        {
        }

        public void CleanUpLoopModeSet(string mode)
        {
            string currentCleanUpLoopMode = "";
            if (currentCleanUpLoopMode != mode)
            {
                switch (mode)
                {
                    case "CleanUpLoopBandWidth":
                        this.DirectIO.WriteDevice("");
                        break;
                    case "CleanUpLoopOffsets":
                        this.DirectIO.WriteDevice("");
                        break;
                    default:
                        throw new Exception(mode + " is not Valid");
                }
                this.OperationComplete();
            }
        }

        public void DitherModeSet(string mode)
        {
            // WIDE is compared without regard to case and sends one command. It writes no latch
            // and leaves mDitherMode unchanged.
            if (mode.ToUpper() == "WIDE")
            {
                this.WriteDevice(":SOUR:FREQ:DITH:MODE WIDE");
            }
            else
            {
                // OFF zeroes all four dither latches and resets the state, so the next numeric
                // mode writes the setup latches again.
                if (mode.ToUpper() == "OFF")
                {
                    this.LatchWrite("DAC2:GRIFFIN_DTHRSLP", "0");
                    this.LatchWrite("DAC2:GRIFFIN_INTCFG", "0");
                    this.LatchWrite("DAC2:GRIFFIN_NCFGB", "0");
                    this.LatchWrite("DAC2:GRIFFIN_DTHRSCL", "0");
                    this.mDitherMode = "OFF";
                }
                else
                {
                    // Any other text is treated as a scale. Example sequence "OFF", "8", "16": "8"
                    // writes the three setup latches and a scale of 8, and "16" writes only the
                    // scale.
                    if (this.mDitherMode == "OFF")
                    {
                        this.LatchWrite("DAC2:GRIFFIN_DTHRSLP", "3");
                        this.LatchWrite("DAC2:GRIFFIN_INTCFG", "5");
                        this.LatchWrite("DAC2:GRIFFIN_NCFGB", "4096");
                        this.mDitherMode = "ON";
                    }
                    // The mode text goes to the scale latch unchanged, as a string.
                    this.LatchWrite("DAC2:GRIFFIN_DTHRSCL", mode);
                }
            }
            this.OperationComplete();
        }

        public void PermuteModeSet(string mode)
        {
        }

        public void TriggerModeSet(string mode)
        {
        }

        public void AlcStateSet(string mode)
        {
            // Boolean.Parse accepts only "true" or "false" in any letter case.
            this.AlcState = Boolean.Parse(mode);
            this.OperationComplete();
        }

        public void AnalogModulationModeSet(string mode)
        {
        }

        public void ReferenceModeSet(string mode)
        {
            // The mode text is appended verbatim. No completion wait follows this write.
            this.DirectIO.WriteDevice("ROSC:BAND:EXT " + mode);
        }

        /// <summary>
        /// Does appropriate Mid-L conversion from detector Output (volts) to RF Power. (dBm). Frequency dependent.
        /// </summary>
        /// <param name="abusVoltage">Power Detector output voltage (V) </param>
        /// <param name="frequency">Hz</param>
        /// <returns>dbm</returns>
        public double ConvertMidDetAbusValueToPower(double abusVoltage, double frequency)
        {
            // Converts a detector voltage to dBm in segments. Each threshold is a polynomial in
            // frequency evaluated by ApaMath.EvaluatePolynomial, and the first segment whose
            // threshold the voltage reaches or exceeds is used. The result is that segment's
            // offset plus 10 log10 (first two segments) or 20 log10 (the rest) of voltage divided
            // by threshold. A voltage exactly at a threshold gives the segment's offset.
            double retDbm=0;
            // A voltage of zero or above returns a fixed -120 instead of a converted value.
            if(abusVoltage>=0) retDbm=-120.0;
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -6.6351973E-2
                    ,   -6.0725E-14
                    ,   -1.23195E-22 }))
                    , frequency, 2)) 
            { 
                // Example: a voltage exactly equal to this polynomial's value at the given
                // frequency gives 7 + 10 log10(1) = 7 dBm.
                retDbm=7.0+10.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -6.6351973E-2
                    ,   -6.0725E-14
                    ,   -1.23195E-22 }))
                    , frequency, 2));
            }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -8.9994635E-2
                    ,   -9.29744E-14
                    ,   -1.61462E-22 }))
                    , frequency, 2)) 
            { 
                retDbm = 9.0+10.0*Math.Log10(abusVoltage / ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -8.9994635E-2
                    ,   -9.29744E-14
                    ,   -1.61462E-22 }))
                    , frequency, 2)); 
            }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.122403935
                    ,   1.60774E-13
                    ,   -2.20323E-22 }))
                , frequency, 2)) 
            { 
                // From this segment on, the ratio is scaled by 20 log10 instead of 10 log10.
                retDbm=11.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.122403935
                    ,   1.60774E-13
                    ,   -2.20323E-22 }))
                    , frequency, 2)); 
            }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.159899377
                    ,   -8.5597E-13
                    ,   -2.25592E-22 }))
                , frequency, 2)) { 
                retDbm=13.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.159899377
                    ,   -8.5597E-13
                    ,   -2.25592E-22 }))
                    , frequency, 2)); }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[4]{ 
                        -0.217849524
                    ,   2.9889E-12
                    ,   -6.64318E-22
                    ,   9.84354E-33 }))
                    , frequency, 3)) { 
                retDbm=15.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[4]{ 
                        -0.217849524
                    ,   2.9889E-12
                    ,   -6.64318E-22
                    ,   9.84354E-33 }))
                    , frequency, 3)); }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[4]{ 
                        -0.279248792
                    ,   4.38565E-12
                    ,   -9.68803E-22
                    ,   1.71055E-32 }))
                    , frequency, 3)) { 
                retDbm=17.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[4]{ 
                        -0.279248792
                    ,   4.38565E-12
                    ,   -9.68803E-22
                    ,   1.71055E-32 }))
                    , frequency, 3)); }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[4]{ 
                        -0.369244592
                    ,   7.95926E-12
                    ,   -1.73473E-21
                    ,   4.06982E-32 }))
                    , frequency, 3)) { 
                retDbm=19.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[4]{ 
                        -0.369244592
                    ,   7.95926E-12
                    ,   -1.73473E-21
                    ,   4.06982E-32 }))
                    , frequency, 3)); }
            else if (abusVoltage>=ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.448668801
                    ,   4.16781E-12
                    ,   -9.04762E-22 }))
                    , frequency, 2)) { 
                retDbm=21.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.448668801
                    ,   4.16781E-12
                    ,   -9.04762E-22 }))
                    , frequency, 2)); }
            else { 
                // Voltages below every threshold use the last polynomial with an offset of 23.
                retDbm=23.0+20.0*Math.Log10(abusVoltage/ApaMath.EvaluatePolynomial((new List<double>(new double[3]{ 
                        -0.545566571
                    ,   -1.41403E-13
                    ,   -8.59668E-22 }))
                    , frequency, 2)); 
            }
           return retDbm;
        }

        public override void DisplayInstrumentInfo()
        {
            // The (int) casts truncate each latch value. Only the REFM revision is guarded, by
            // trying two latch names; a failure on any other latch throws.
            string idnStr = this.QueryDevice("*idn?");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "IDN Query: ", idnStr));
            int revNum = (int)this.LatchRead("REF: REV_NUMBER");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "REF FPGA Rev: ", revNum));
            try
            {
                revNum = (int)this.LatchRead("REFM: REV_NUMBER");
                this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "REFM FPGA Rev: ", revNum));
            }
            catch
            {
                try
                {
                    revNum = (int)this.LatchRead("REFM: FPGA_REV_NUMBER");
                    this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "REFM FPGA Rev: ", revNum));
                }
                catch
                { }
            }
            revNum = (int)this.LatchRead("DAC: REV_NUMBER");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "DAC S6 FPGA Rev: ", revNum));
            revNum = (int)this.LatchRead("DAC: V6_FPGA_VERSION");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "DAC V6 FPGA Rev: ", revNum));
            revNum = (int)this.LatchRead("ACL: REV_NUMBER");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "ACL FPGA Rev: ", revNum));
            revNum = (int)this.LatchRead("MID: FPGA_REV_NUMBER");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "MID FPGA Rev: ", revNum));
            revNum = (int)this.LatchRead("INF: REV_NUMBER");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "INF FPGA Rev: ", revNum));
            revNum = (int)this.LatchRead("PSI: REV_NUMBER");
            this.mCommonLib.LogInfo(LogVerbosityEnum.None, string.Format("{0,-20}{1}", "PSI FPGA Rev: ", revNum));
        }

        public override void ListSweepConfigure(List<double> frequencyList_Hz, List<double> amplitudeList_dBm, List<double> dwellList_S, bool retraceState)
        {
            // The list is turned off before validation, so a size mismatch throws with the list
            // sweep already off.
            this.ListSweepState(false);

            string freqString = "LIST:FREQ ";
            string powString = "LIST:POW ";
            string dwellString = "LIST:DWELL ";

            // Frequency and amplitude lists must match in size only when both are given. A null
            // list sets its mode to CW below.
            if ((frequencyList_Hz != null) && (amplitudeList_dBm != null) && (frequencyList_Hz.Count != amplitudeList_dBm.Count))
            {
                throw new Exception("TBirdDutDriver.ListSweepConfigure: frequency and amplitude list must be the same size if they are specified.");
            }

            // The point count comes from the frequency list, else the amplitude list, else 0. With
            // zero points only the mode, retrace and completion commands are sent.
            int pointCount = frequencyList_Hz != null ? frequencyList_Hz.Count : (amplitudeList_dBm != null ? amplitudeList_dBm.Count : 0);
            for (int ii = 0; ii < pointCount; ii++)
            {
                if (frequencyList_Hz != null)
                    freqString = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", freqString, frequencyList_Hz[ii], ii == pointCount - 1 ? "" : ",");
                if (amplitudeList_dBm != null)
                    powString = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", powString, amplitudeList_dBm[ii], ii == pointCount - 1 ? "" : ",");
                // Dwell values are sent only when there is exactly one per point. Otherwise no
                // dwell command is written at all.
                if (dwellList_S != null && dwellList_S.Count == pointCount)
                {
                    dwellString = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", dwellString, dwellList_S[ii], ii == dwellList_S.Count - 1 ? "" : ",");
                }
            }

            // Invariant-culture formatting keeps "." as the decimal separator and "," as the list
            // separator. Example: [1.5e9, 2e9] gives "LIST:FREQ 1500000000,2000000000".
            if (amplitudeList_dBm != null)
            {
                this.WriteDevice(powString);
                this.WriteDevice("POW:MODE LIST");
            }
            else
              this.WriteDevice("POW:MODE CW");

            if (frequencyList_Hz != null)
            {
                this.WriteDevice(freqString);
                this.WriteDevice("FREQ:MODE LIST");
            }
            else
                this.WriteDevice("FREQ:MODE CW");
            
            if (dwellList_S != null && dwellList_S.Count == pointCount)
                this.WriteDevice(dwellString);

            this.WriteDevice(string.Format(":LIST:RETR {0}", retraceState ? "ON" : "OFF"));
            this.OperationComplete();
        }

        public override void ListSweepState(bool state)
        {
            this.WriteDevice(string.Format(":LIST:STATE {0}", state ? "ON" : "OFF"));
            this.OperationComplete();
        }

        /// <summary>
        /// Configures the list sweep BNC trigger connector, which is the "Trigger 1 In" on the rear panel.  Specifying list type
        /// is optional and defaults to List1
        /// </summary>
        public override void ListConfigureTriggerIn(bool positive, string pointType, string listType)
        {
            this.WriteDevice(":LIST:POINt:TRIGger:ADVance:SOURce " + pointType);
            // The list type is inserted into the command path. Example: "List1" with point type
            // "EXT" gives ":LIST:List1:TRIGger:ADVance:EXT:SOURce TRIGger1".
            this.WriteDevice(":LIST:" + listType + ":TRIGger:ADVance:" + pointType + ":SOURce TRIGger1");
            this.WriteDevice(":LIST:POINt:TRIGger:ADVance:TYPE TRIG");

            if (positive)
                this.WriteDevice(":ROUTe:TRIGger1:INPut:SLOPe POSitive");
            else
                this.WriteDevice(":ROUTe:TRIGger1:INPut:SLOPe NEGative");

            // The play type is set to continuous on every call, whatever the point type.
            this.WriteDevice(":LIST:SWEep:TRIGger:PLAY:TYPE CONT");
            this.OperationComplete();
        }

       /// <summary>
        /// The values of triggerOut and sweepOut can be valid or invalid depending on the value of the LIST:STEP:STYLE command: when autostep is enabled, only the Trigger output and the End of Sweep signal are valid, while when manual step or single-step is enabled, only the
        ///  End of Point signal is valid. The easiest way to set the valid value is to send ROUT:PULS? with no parameters, since the returned value will always be the setting for the current step type, either END_SWE (End of Sweep) or END_PTS (End of Point).
        /// </summary>
        /// <param name="trigOut">TRIGger1</param>
        /// <param name="sweepOut">Valid values are END_SWEep (End of Sweep), END_PTS (Point Trigger), OFF</param>
       public override void ListConfigureTriggerOut(string trigOut, string sweepOut)
        {
            // A null trigger output or sweep output skips only that command. The settled mode is
            // written on every call.
            if (trigOut != null)
                this.WriteDevice(":ROUTe:TRIGger2:OUTput " + trigOut);

            //Setting this to SETTled mode helps to eliminate skipping points on the list step trigger
            this.WriteDevice(":OUTPut:SETTled:MODE NORM");

            if (sweepOut != null)
                this.WriteDevice(@"ROUT:SOUT " + sweepOut);

            this.OperationComplete();
        }

        public override void ListSweepRestart()
        {
            // The frequency and power modes are forced to CW where they are not already, which
            // replaces any LIST modes set by ListSweepConfigure before INIT is sent.
            string freqMode = this.QueryDevice("FREQ:MODE?");
            string powMode = this.QueryDevice("POW:MODE?");
            if (freqMode.Trim() != "CW")
            {
                this.WriteDevice("FREQ:MODE CW");
            }
            if (powMode.Trim() != "CW")
            {
                this.WriteDevice("POW:MODE CW");
            }

            this.OperationComplete();

            this.WriteDevice("INIT");
            this.OperationComplete();
        }

        public override void TriggerSetup(bool positive, string type)
        {
            this.WriteDevice("LIST:TRIG:SOUR " + type);
            if (positive)
                this.WriteDevice("TRIG:SLOPE POS");
            else
                this.WriteDevice("TRIG:SLOPE NEG");
            this.OperationComplete();
        }

        public bool CheckInstErrors()
        {
            string errorValue = "";
            string instErrorQuery = "";
            string noInstErrorsStr = "+0,No error";
            bool instErrorsPresent = false;
            int instErrortindex = 0;
            int maxErrorCount = 30;

            string [] firmWareVersions;
            // FWRev is split on dots. If reading or splitting throws, "A.0.0" is used. Fewer than
            // three parts make the index below throw, and that is not caught.
            try
            {
                firmWareVersions = this.FWRev.Split('.');
            }
            catch
            {
                firmWareVersions = new string[]{"A", "0", "0"};
            }
            char revCh = firmWareVersions[0][0];
            int revA = Convert.ToInt32(firmWareVersions[1], CultureInfo.InvariantCulture);
            int revB = Convert.ToInt32(firmWareVersions[2], CultureInfo.InvariantCulture);
            
            this.mCommonLib.LogInfo(LogVerbosityEnum.EachState, "Checking Instrument Errors.");

            // Revisions with both middle and last parts at or below 1 and 10 use the status byte.
            // Example: "A.0.9" uses *STB?, while "B.1.12" and "A.2.05" use the error-count query.
            if ((revA <= 1) && (revB <= 10))
            {
                this.WriteDevice("*STB?");

                errorValue = this.ReadDevice();
                // Errors are flagged when the status byte has the bit with value 2 set.
                instErrorsPresent = (Convert.ToInt32(errorValue, CultureInfo.InvariantCulture) & 2) != 0;
                
            }
            else
            {

                //New command to check for errors along with counter. We will use this command for MX only.
                this.WriteDevice("SYST:ERR:COUN?");

                //we were able to send the SYST:ERR:COUNT? command, therefore proceed as normal
                errorValue = this.ReadDevice();
                if (Convert.ToInt32(errorValue, CultureInfo.InvariantCulture) > 0)
                    instErrorsPresent = true;
            }

            // One error entry is read even when no errors were flagged, which consumes it from the
            // instrument's queue.
            errorValue = GetInstError();
            // Drains and logs up to 30 entries. The loop stops at the exact reply "+0,No error",
            // after the limit, or at once when no errors were flagged.
            while (instErrorsPresent && errorValue != noInstErrorsStr && instErrortindex < maxErrorCount)
            {
                instErrortindex++;
                instErrorQuery = string.Format("{0}{1,2:d}{2}{3}", "Error ", instErrortindex, ": ", errorValue);
                this.mCommonLib.LogInfo(LogVerbosityEnum.None, instErrorQuery);
                errorValue = GetInstError();
            }

            if (!instErrorsPresent)
                this.mCommonLib.LogInfo(LogVerbosityEnum.EachState, "No Instrument Errors Found.");
            return (instErrorsPresent);
        }

        public string GetInstError()
        {
            this.WriteDevice("SYST:ERR?");
            return this.ReadDevice();
        }

        public void ExternalFirmwareTrigger(bool positive, string type)
        {
            // Each subcommand is the header plus a suffix. Example: "DIAG:PROD:CONT:ENG:TRIG:SOUR
            // EXT".
            this.WriteDevice(this.firmwareTrigHeader + "AUTO OFF");
            this.WriteDevice(this.firmwareTrigHeader + "SOUR EXT");
            this.WriteDevice(this.firmwareTrigHeader + "EXT:SOUR " + type);
            this.WriteDevice(this.firmwareTrigHeader + (positive ? "SLOP POS" : "SLOP NEG"));
            this.OperationComplete();
        }

        public void OpenFirmwareTrigger()
        {
            this.WriteDevice(this.firmwareTrigHeader + "AUTO ON");
            this.OperationComplete();
        }

        public void UploadProgrammablePart(string boardPrefix, string part, byte[] bits)
        {
            // The command ends in a comma because WriteBlockData appends the block header directly
            // after it.
            string iECCommand = string.Format("DIAG:FPGA:PROG:BIN \"{0}\", \"{1}\",", boardPrefix, part);
            this.WriteBlockData(iECCommand, bits);
            // A fixed 5 s sleep runs before a completion wait of 180000, followed by a hard
            // power-on preset. Its own sleeps add at least 48 s more.
            MiscUtils.sleep(5000); //need minimum wait plus improved polling
            this.OperationComplete(180000);
            this.PowerOnPreset("Hard");
        }

        public void ConfigureProgrammablePart(string boardPrefix, string part, byte[] bits)
        {
            string iECCommand = string.Format("DIAG:FPGA:CONF:BIN \"{0}\", \"{1}\",", boardPrefix, part);
            this.WriteBlockData(iECCommand, bits);
            MiscUtils.sleep(5000); //need minimum wait plus improved polling, returns with OPC set at 4s, but instrument is still processing
            this.OperationComplete(180000);
            // The same sequence as UploadProgrammablePart but with the configure command and a
            // soft power-on preset at the end.
            this.PowerOnPreset("Soft");
        }

        public void WriteBlockData(string commandString, byte[] blockData)
        {
            // Uses the same framing as SendBlockData with the caller's command text. Example:
            // 300000 bytes gives "#6300000". Nothing is inserted between the command and the
            // header, so the command must end where the block begins.
            string blockDataLength = blockData.Length.ToString();
            string blockDataLengthLength = blockDataLength.Length.ToString();
            commandString += "#" + blockDataLengthLength + blockDataLength;
            byte[] commandBytes = Encoding.ASCII.GetBytes(commandString);
            byte[] totalBytes = new byte[commandBytes.Length + blockData.Length + 1];
            Buffer.BlockCopy(commandBytes, 0, totalBytes, 0, commandBytes.Length);
            Buffer.BlockCopy(blockData, 0, totalBytes, commandBytes.Length, blockData.Length);
            // The line feed after the payload ends the message. The whole frame goes out in a
            // single write.
            totalBytes[totalBytes.Length - 1] = 10; //linefeed added manually
            this.DirectIO.WriteBytes(totalBytes, 0, totalBytes.Length);
        }
    }
}
