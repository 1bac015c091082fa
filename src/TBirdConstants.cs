namespace Agilent.Etms.DutDrivers.SS
{
    // Vernier levels of the T-Bird: B with the electronic attenuator bypassed, E with it in its 0 dB step
    public class TBirdVernierLevel : EsgCompatibleDutBase.VernierLevel
    {
        /// <summary>
        /// These values are the exact names that Vernier_dBm switches on. A renamed value that no
        /// longer matches a case there gets a level of 0 dB, which then goes through the AM clamp
        /// like any other level.
        /// </summary>
        public const string BLow = "BLow";
        public const string BHi = "BHi";
        public const string BMid = "BMid";
        public const string ELow = "ELow";
        public const string EHi = "EHi";
        public const string EMid = "EMid";
        public const string ELowMinus5 = "ELowMinus5";
        public const string ELowMinus10 = "ELowMinus10";
    }

    // Prefix names in Dut Driver properties for FPGA Progammer commands
    public abstract class TBirdBoardPrefix
    {
        /// <summary>
        /// Each value is the board name used in the FPGA programming commands. The programming
        /// methods put the board prefix inside quotes exactly as given, so spelling and case must
        /// match what the instrument expects.
        /// </summary>
        public const string ACL = "ACL";
        public const string AMF = "AMF";
        public const string DAC = "DAC";
        public const string EAT = "EAT";
        public const string HBD = "HBD";
        public const string INF = "INF";
        public const string LBM = "LBM";
        public const string M20X = "M20X";
        public const string M40X = "M40X";
        public const string MID = "MID";
        public const string PSI = "PSI";
        public const string REF = "REF";
        public const string REFM = "REFM";
        public const string RPL = "RPL";
    }

    // Names in Dut Driver properties for DAC FPGA image programming device options
    public abstract class TBirdDacProg
    {
        /// <summary>
        /// The space is part of the device name. It is sent inside quotes, so it must be kept
        /// exactly.
        /// </summary>
        public const string S6_FPGA = "S6 FPGA";
        public const string V6_FPGA = "V6 FPGA";
    }

    // Names in Dut Driver properties for ACL Board programming device options
    public abstract class TBirdAclProg
    {
        /// <summary>
        /// These two entries differ only after the space. Both are quoted device names, so neither
        /// may be trimmed or reformatted.
        /// </summary>
        public const string S6_FPGA = "S6 FPGA";
        public const string S6_PFLASH = "S6 PFLASH";
    }

    // Names in Dut Driver properties for MID FPGA image programming device options
    public abstract class TBirdMidProg
    {
        public const string K7_FPGA = "K7 FPGA";
    }

    // Names in Dut Driver properties for REF FPGA image programming device options
    public abstract class TBirdRefProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    // Names in Dut Driver properties for REF Mezz FPGA image programming device
    public abstract class TBirdRefMezzProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    // Names in Dut Driver properties for INF FPGA image programming device options
    public abstract class TBirdInfProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    // Names in Dut Driver properties for PSI FPGA image programming device options
    public abstract class TBirdPsiProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    // Names in Dut Driver properties for RPL FPGA image programming device options
    public abstract class TBirdRplProg
    {
        public const string S6_FPGA = "S6 FPGA";
        public const string MV_CPLD = "MV CPLD";
    }

    // Names of the preset types applied at power-on
    public abstract class PowerOnPresetType
    {
        /// <summary>
        /// PowerOnPreset(string) only tests for "Soft". Any other text, including a misspelling of
        /// either value, produces a hard preset.
        /// </summary>
        public const string Soft = "Soft";
        public const string Hard = "Hard";
    }
}
