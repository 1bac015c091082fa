// Stands in for the signal generator the drivers talk to (no instrument is at hand): an in-process IDirectIO
// that parses the SCPI written to it, keeps the instrument's state and answers every query from that state
// and from the profile it was made with (profiles/<model>.profile).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Agilent.Etms.Drivers.Interfaces;

namespace Simulation
{
    /// <summary>
    /// Accumulates written bytes until a newline that lies outside quoted strings and
    /// definite-length blocks, then splits that line at semicolons and runs each command in turn.
    /// Execute reduces a header, with a leading selector word when there is one, to a single key
    /// through Canonical, so the long, short and optional-node spellings of a command share one
    /// entry. Apply stores normalized arguments under that key or acts on files, calibration arrays
    /// and the error queue; Query reads them back and queues the answer for ReadBytes. Preset, run
    /// by the constructor and by the reset commands, replaces the settings with a copy of those
    /// loaded from the profile, while files, cards, latches and calibration arrays keep their
    /// state.
    /// </summary>
    public class SimulatedSignalGenerator : IDirectIO
    {
        private const long MemoryCapacity = 1L << 30;
        private static readonly Regex HeaderPattern = new Regex(@"^:?(\*[A-Za-z]+|[A-Za-z][A-Za-z0-9_]*(:[A-Za-z][A-Za-z0-9_]*)*)\??$");
        private static readonly Regex NodePattern = new Regex(@"^(.*?)(\d*)$");
        private static readonly Regex WordPattern = new Regex(@"^[A-Za-z][A-Za-z0-9_]*$");
        private static readonly Regex NumberPattern = new Regex(@"^([+-]?(?:\d+\.?\d*|\.\d+)(?:E[+-]?\d+)?)\s*(HZ|KHZ|MHZ|GHZ|DBM|DB)?$", RegexOptions.IgnoreCase);

        private readonly Dictionary<string, string> mProfileSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> mCards = new Dictionary<string, string>();
        private readonly Dictionary<string, string> mLatches = new Dictionary<string, string>();
        private readonly Dictionary<string, string> mAbusLevels = new Dictionary<string, string>();
        private readonly Dictionary<string, List<double>> mCalArrays = new Dictionary<string, List<double>>();
        private readonly Dictionary<string, List<double>> mCalBackup = new Dictionary<string, List<double>>();
        private readonly Queue<string> mErrors = new Queue<string>();
        private readonly List<byte> mInput = new List<byte>();
        private readonly Queue<byte> mOutput = new Queue<byte>();
        private Dictionary<string, string> mSettings;
        private int mCalListPosition;

        /// <summary>
        /// Makes the instrument described by profiles/&lt;profileName&gt;.profile, in its preset state.
        /// </summary>
        public SimulatedSignalGenerator(string profileName)
        {
            Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            Commands = new List<string>();
            foreach (string text in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "profiles", profileName + ".profile")))
            {
                string line = text.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                int space = line.IndexOf(' ');
                int equals = line.IndexOf(" = ", StringComparison.Ordinal);
                string name = line.Substring(space + 1, equals - space - 1);
                string value = line.Substring(equals + 3);
                switch (line.Substring(0, space))
                {
                    case "set": mProfileSettings[Key(name)] = value; break;
                    case "card": mCards[name] = value; break;
                    case "latch": mLatches[name] = value; break;
                    case "abus": mAbusLevels[name] = value; break;
                    case "file": Files[name] = Encoding.ASCII.GetBytes(value); break;
                    case "cal":
                        mCalArrays[name] = new List<string>(value.Split(',')).ConvertAll(item => double.Parse(item, CultureInfo.InvariantCulture));
                        mCalBackup[name] = new List<double>(mCalArrays[name]);
                        break;
                    default: throw new InvalidDataException("Unknown profile line: " + line);
                }
            }
            Preset();
        }

        /// <summary>
        /// The instrument's files by name: those stored, copied and generated, and the programmed FPGA images.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; private set; }

        /// <summary>
        /// Every command received, in order.
        /// </summary>
        public List<string> Commands { get; private set; }

        public void WriteDevice(string command)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(command + "\n");
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteBytes(byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                mInput.Add(data[i]);
            string pending = Encoding.Latin1.GetString(mInput.ToArray());
            int start = 0;
            for (int i = 0; i < pending.Length; i = Next(pending, i))
            {
                if (pending[i] == '\n')
                {
                    foreach (string command in Split(pending.Substring(start, i - start), ';'))
                        Execute(command.TrimStart());
                    start = i + 1;
                }
            }
            mInput.RemoveRange(0, start);
        }

        public byte[] ReadBytes(int count)
        {
            // With no answer queued, this throws at once, whereas a read from a real instrument
            // over a bus waits until its I/O timeout runs out.
            if (mOutput.Count == 0)
                throw new TimeoutException("The signal generator has no response to read.");
            byte[] bytes = new byte[Math.Min(count, mOutput.Count)];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = mOutput.Dequeue();
            return bytes;
        }

        private void Execute(string command)
        {
            if (command.Trim().Length == 0)
                return;
            Commands.Add(command.Trim());
            int space = command.IndexOfAny(new[] { ' ', '\t' });
            string header = space < 0 ? command.Trim() : command.Substring(0, space);
            List<string> args = space < 0 ? new List<string>() : Split(command.Substring(space + 1), ',');
            if (!HeaderPattern.IsMatch(header))
            {
                mErrors.Enqueue("-113,Undefined header");
                return;
            }
            try
            {
                bool query = header.EndsWith("?");
                string selector = null;
                if (args.Count > (query ? 0 : 1) && WordPattern.IsMatch(args[0].Trim()) && Normalize(args[0]) == args[0].Trim())
                {
                    selector = args[0];
                    if (!query)
                        args.RemoveAt(0);
                }
                string key = Canonical(header.TrimEnd('?'), selector);
                if (query)
                {
                    string answer = Query(key, args);
                    if (answer != null)
                        foreach (byte item in Encoding.Latin1.GetBytes(answer + "\n"))
                            mOutput.Enqueue(item);
                }
                else
                {
                    Apply(key, args);
                }
            }
            catch (Exception)
            {
                mErrors.Enqueue("-109,Missing parameter");
            }
        }

        private string Query(string key, List<string> args)
        {
            switch (key)
            {
                // Answers 1 at once, whereas under IEEE 488.2 an instrument answers *OPC? only
                // after its pending operations have finished.
                case "*OPC": return "1";
                case "*STB": return mErrors.Count > 0 ? "4" : "0";
                // Error strings come back without quotes here, as in -113,Undefined header,
                // whereas SCPI instruments return the message as a quoted string, as in +0,"No
                // error".
                case "SYST:ERR": return mErrors.Count > 0 ? mErrors.Dequeue() : "+0,No error";
                case "SYST:ERR:COUN": return mErrors.Count.ToString(CultureInfo.InvariantCulture);
                case "DIAG:LATC:VAL": return Lookup(mLatches, Setting("DIAG:LATC:SEL"), "0");
                case "DIAG:BLOC:ABUS:AVER": return Lookup(mAbusLevels, Setting("DIAG:BLOC:ABUS"), "0");
                case "POW:ATT": return Setting("POW:ATT:AUTO") == "1" ? AutoAttenuation() : Setting(key);
                case "SERV:PROD:CAL:COUN": return mCalArrays.Count.ToString(CultureInfo.InvariantCulture);
                case "SERV:PROD:CAL:LIST": return new List<string>(mCalArrays.Keys)[mCalListPosition++];
                case "SERV:PROD:CAL:SIZE": return CalArray(args[0]).Count.ToString(CultureInfo.InvariantCulture);
                case "SERV:PROD:CAL": return CalArray(args[0])[Index(args[1])].ToString("R", CultureInfo.InvariantCulture);
                case "SERV:CAL:BLOC": return Block(CalArray(args[0]));
                case "SERV:PROD:CARD:DATA":
                case "SERV:CARD:DATA": return Lookup(mCards, Unquote(args[0]), "");
                case "MMEM:CAT": return Catalog(Unquote(args[0]));
                default: return Setting(key);
            }
        }

        private void Apply(string key, List<string> args)
        {
            switch (key)
            {
                case "*CLS": mErrors.Clear(); break;
                case "*RST":
                case "SYST:PRES":
                case "SERV:PROD:PUP":
                case "SERV:PROD:HPUP": Preset(); break;
                case "DIAG:LATC:VAL": mLatches[Setting("DIAG:LATC:SEL")] = Normalize(args[0]); break;
                case "POW:ATT":
                    mSettings["POW:ATT:AUTO"] = "0";
                    mSettings[key] = Normalize(args[0]);
                    break;
                case "POW:ATT:AUTO":
                    if (Normalize(args[0]) == "0")
                        mSettings["POW:ATT"] = Query("POW:ATT", args);
                    mSettings[key] = Normalize(args[0]);
                    break;
                case "SERV:PROD:CAL:LIST": mCalListPosition = 0; break;
                case "SERV:PROD:CAL:SIZE":
                    List<double> resized = CalArray(args[0]);
                    int size = Index(args[1]);
                    resized.AddRange(new double[Math.Max(0, size - resized.Count)]);
                    resized.RemoveRange(size, resized.Count - size);
                    break;
                case "SERV:PROD:CAL": CalArray(args[0])[Index(args[1])] = double.Parse(Normalize(args[2]), CultureInfo.InvariantCulture); break;
                case "SERV:CAL:BLOC":
                    byte[] bytes = BlockBytes(args[1]);
                    double[] values = new double[bytes.Length / 8];
                    Buffer.BlockCopy(bytes, 0, values, 0, values.Length * 8);
                    mCalArrays[Unquote(args[0])] = new List<double>(values);
                    break;
                case "SERV:CAL:BACK": CopyCalArrays(args, mCalArrays, mCalBackup); break;
                case "SERV:CAL:REST": CopyCalArrays(args, mCalBackup, mCalArrays); break;
                case "MEM:DATA":
                case "MMEM:DATA": Files[Unquote(args[0])] = BlockBytes(args[1]); break;
                case "MEM:COPY":
                case "MMEM:COPY":
                    byte[] copied;
                    if (Files.TryGetValue(Unquote(args[0]), out copied))
                        Files[Unquote(args[1])] = copied;
                    else
                        mErrors.Enqueue("-256,File name not found");
                    break;
                case "RAD:ARB:WAV":
                    string waveform = Unquote(args[0]);
                    if (waveform.StartsWith("WFM1:", StringComparison.OrdinalIgnoreCase) && Files.ContainsKey(waveform))
                        mSettings[key] = waveform;
                    else
                        mErrors.Enqueue("-256,File name not found");
                    break;
                case "RAD:ARB:GEN:SINE": Files["WFM1:" + Unquote(args[0])] = Sine(Index(args[1]), double.Parse(Normalize(args[2]), CultureInfo.InvariantCulture)); break;
                case "DIAG:FPGA:PROG:BIN":
                case "DIAG:FPGA:CONF:BIN": Files[Unquote(args[0]) + ":" + Unquote(args[1])] = BlockBytes(args[2]); break;
                default: mSettings[key] = string.Join(",", args.ConvertAll(Normalize)); break;
            }
        }

        private void Preset()
        {
            mSettings = new Dictionary<string, string>(mProfileSettings);
        }

        private string Setting(string key)
        {
            return Lookup(mSettings, key, "0");
        }

        private static string Lookup(Dictionary<string, string> values, string key, string absent)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : absent;
        }

        /// <summary>
        /// The attenuator in 5 dB steps that keeps the ALC at or below the trip point for the set power.
        /// </summary>
        private string AutoAttenuation()
        {
            double steps = Math.Ceiling((double.Parse(Setting("DIAG:BLOC:ATT:TRIP"), CultureInfo.InvariantCulture)
                - double.Parse(Setting("POW"), CultureInfo.InvariantCulture)) / 5);
            return (Math.Max(0, steps) * 5).ToString(CultureInfo.InvariantCulture);
        }

        private List<double> CalArray(string name)
        {
            return mCalArrays[Unquote(name)];
        }

        private static void CopyCalArrays(List<string> args, Dictionary<string, List<double>> from, Dictionary<string, List<double>> to)
        {
            foreach (string name in args.Count > 0 ? new List<string> { Unquote(args[0]) } : new List<string>(from.Keys))
                to[name] = new List<double>(from[name]);
        }

        /// <summary>
        /// A folder's files as name,type,size triples after the memory used and free.
        /// </summary>
        private string Catalog(string folder)
        {
            StringBuilder entries = new StringBuilder();
            long used = 0;
            foreach (KeyValuePair<string, byte[]> file in Files)
            {
                string name = file.Key.Substring(file.Key.LastIndexOf('/') + 1);
                if (string.Equals(file.Key, folder + "/" + name, StringComparison.OrdinalIgnoreCase))
                {
                    entries.AppendFormat(",{0},UNKN,{1}", name, file.Value.Length);
                    used += file.Value.Length;
                }
            }
            return used + "," + (MemoryCapacity - used) + entries;
        }

        /// <summary>
        /// One period of a sine wave, samples as 16-bit big-endian integers.
        /// </summary>
        private static byte[] Sine(int samples, double amplitude)
        {
            byte[] bytes = new byte[2 * samples];
            for (int i = 0; i < samples; i++)
            {
                short sample = (short)Math.Round(32767 * amplitude * Math.Sin(2 * Math.PI * i / samples));
                bytes[2 * i] = (byte)(sample >> 8);
                bytes[2 * i + 1] = (byte)sample;
            }
            return bytes;
        }

        /// <summary>
        /// Little-endian doubles as an IEEE 488.2 definite-length block.
        /// </summary>
        private static string Block(List<double> values)
        {
            byte[] bytes = new byte[values.Count * 8];
            Buffer.BlockCopy(values.ToArray(), 0, bytes, 0, bytes.Length);
            string length = bytes.Length.ToString(CultureInfo.InvariantCulture);
            return "#" + length.Length + length + Encoding.Latin1.GetString(bytes);
        }

        private static byte[] BlockBytes(string block)
        {
            block = block.TrimStart();
            int digits = block[1] - '0';
            return Encoding.Latin1.GetBytes(block.Substring(2 + digits, Index(block.Substring(2, digits))));
        }

        private static int Index(string value)
        {
            return int.Parse(Unquote(value), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A setting's key in one form: upper case, each mnemonic in its short form, suffix 1 dropped, the optional
        /// nodes dropped (root SOURce, LEVel:IMMediate:AMPLitude under POWer, and a last STATe unless a selector word
        /// follows, as in "DIAG:POW:ATT:OVER:STAT MECH"), then the selector word.
        /// </summary>
        private static string Canonical(string header, string selector)
        {
            List<string> nodes = new List<string>();
            foreach (string node in header.ToUpperInvariant().TrimStart(':').Split(':'))
            {
                Match parts = NodePattern.Match(node);
                string mnemonic = parts.Groups[1].Value;
                if (mnemonic.Length > 4 && !mnemonic.StartsWith("*"))
                    mnemonic = mnemonic.Substring(0, "AEIOU".IndexOf(mnemonic[3]) >= 0 ? 3 : 4);
                nodes.Add(mnemonic + (parts.Groups[2].Value == "1" ? "" : parts.Groups[2].Value));
            }
            if (nodes.Count > 1 && nodes[0] == "SOUR")
                nodes.RemoveAt(0);
            foreach (string optional in new[] { "LEV", "IMM", "AMPL" })
                if (nodes.Count > 1 && nodes[0] == "POW" && nodes[1] == optional)
                    nodes.RemoveAt(1);
            if (selector == null && nodes.Count > 1 && nodes[nodes.Count - 1] == "STAT")
                nodes.RemoveAt(nodes.Count - 1);
            return string.Join(":", nodes) + (selector == null ? "" : " " + selector.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// A profile setting's key: its header, and a selector word after it (as in "FREQ:CENT MAX").
        /// </summary>
        private static string Key(string name)
        {
            int space = name.IndexOf(' ');
            return space < 0 ? Canonical(name, null) : Canonical(name.Substring(0, space), name.Substring(space + 1));
        }

        /// <summary>
        /// A parameter as stored: unquoted, ON/OFF as 1/0, a number with a unit in base units.
        /// </summary>
        private static string Normalize(string value)
        {
            value = Unquote(value);
            if (value.Equals("ON", StringComparison.OrdinalIgnoreCase))
                return "1";
            if (value.Equals("OFF", StringComparison.OrdinalIgnoreCase))
                return "0";
            Match number = NumberPattern.Match(value);
            if (!number.Success)
                return value;
            string unit = number.Groups[2].Value.ToUpperInvariant();
            double scale = unit == "KHZ" ? 1e3 : unit == "MHZ" ? 1e6 : unit == "GHZ" ? 1e9 : 1;
            return (double.Parse(number.Groups[1].Value, CultureInfo.InvariantCulture) * scale).ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Unquote(string value)
        {
            value = value.Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }

        /// <summary>
        /// Splits at a separator outside quoted strings and definite-length blocks.
        /// </summary>
        private static List<string> Split(string text, char separator)
        {
            List<string> parts = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i = Next(text, i))
            {
                if (text[i] == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(Math.Min(start, text.Length)));
            return parts;
        }

        /// <summary>
        /// The index after the character, quoted string or definite-length block at i; past the end while a block is incomplete.
        /// </summary>
        private static int Next(string text, int i)
        {
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                int end = text.IndexOfAny(new[] { c, '\n' }, i + 1);
                return end < 0 ? text.Length : text[end] == '\n' ? end : end + 1;
            }
            if (c == '#' && i + 1 < text.Length && text[i + 1] >= '1' && text[i + 1] <= '9')
            {
                int digits = text[i + 1] - '0';
                int length;
                if (i + 2 + digits > text.Length || !int.TryParse(text.Substring(i + 2, digits), out length))
                    return text.Length + 1;
                return i + 2 + digits + length;
            }
            return i + 1;
        }
    }
}
