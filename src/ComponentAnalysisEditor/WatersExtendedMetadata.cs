/*
 * Decodes instrument metadata from raw-folder files in two independent ways: a fixed 132-byte
 * parameter block that yields one collision energy, and per-function records built from a text
 * parameter file plus optional binary status files. The text path splits the file into numbered
 * function sections of normalized key/value fields and builds one object per function number. Each
 * built function then has its reference-scan flag refined from its own status file. Only after all
 * functions exist can high-energy functions copy quadrupole settings from a single matching
 * low-energy function, because that step compares functions against each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    internal static class WatersExtendedMetadata
    {
        /// <summary>
        /// The whole layout is validated before anything is read: a 32-byte header, exactly two
        /// 48-byte records, and a value area starting at byte 128. Any deviation returns NaN rather
        /// than a partial result.
        /// </summary>
        internal static double ReadSingleCollisionEnergy(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 132) return double.NaN;
            // Header words at 0, 2, 4 and 6 must equal 128, 1, 4 and 2, followed by 24 zero bytes.
            if (ReadWord(bytes, 0) != 128 || ReadWord(bytes, 2) != 1 || ReadWord(bytes, 4) != 4 || ReadWord(bytes, 6) != 2 || !IsZero(bytes, 8, 24)) return double.NaN;
            bool hasConeVoltage = false;
            int energyOffset = -1;
            // Records start at 32 and 80; the next step lands on 128, where the value area begins,
            // so the loop runs exactly twice.
            for (int record = 32; record < 128; record += 48)
            {
                int id = ReadWord(bytes, record);
                int kind = ReadWord(bytes, record + 2);
                int offset = ReadWord(bytes, record + 4);
                /// <summary>
                /// Each record needs kind word 1 and byte +32 equal to 2 followed by 15 zero bytes.
                /// </summary>
                if (kind != 1 || bytes[record + 32] != 2 || !IsZero(bytes, record + 33, 15)) return double.NaN;
                /// <summary>
                /// The two labelled records may appear in either order, but each may match only
                /// once, and a record that matches neither branch rejects the block.
                /// </summary>
                if (id == 110 && offset == 0 && !hasConeVoltage && IsLabel(bytes, record + 6, "Cone Voltage")) hasConeVoltage = true;
                else if (id == 111 && offset == 2 && energyOffset < 0 && IsLabel(bytes, record + 6, "Collision Energy")) energyOffset = offset;
                else return double.NaN;
            }
            if (!hasConeVoltage || energyOffset < 0) return double.NaN;
            // The energy is the little-endian word at 128 plus its record offset of 2, i.e. bytes
            // 130–131; for example 0x1E,0x00 gives 30.
            int value = ReadWord(bytes, 128 + energyOffset);
            // An all-ones word means no value and maps to NaN.
            return value != 65535 ? value : double.NaN;
        }

        /// <summary>
        /// Little-endian unsigned 16-bit read; {0x80,0x00} gives 128. The caller must keep offset+1
        /// inside the array.
        /// </summary>
        private static int ReadWord(byte[] bytes, int offset) { return bytes[offset] | bytes[offset + 1] << 8; }

        private static bool IsZero(byte[] bytes, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++) if (bytes[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// The label is compared character-to-byte, so it only matches single-byte text. The
        /// remainder of the 26-byte name field must be zero padding; "Cone Voltage" (12 chars)
        /// needs 14 trailing zeros.
        /// </summary>
        private static bool IsLabel(byte[] bytes, int offset, string label)
        {
            for (int i = 0; i < label.Length; i++) if (bytes[offset + i] != label[i]) return false;
            return IsZero(bytes, offset + label.Length, 26 - label.Length);
        }
    }

	/// <summary>
	/// Interprets file-backed Waters QTof function metadata. Only
	/// filesystem outcomes are converted to a conservative no-settings result.
	/// </summary>
    internal sealed class WatersQtofFunctionMetadata
    {
        /// <summary>
        /// The 1 MiB cap is applied both to the file length on disk and to the decoded string
        /// length.
        /// </summary>
        const int MaximumExternLength = 1024 * 1024;
        const int MaximumStatusLength = 64 * 1024 * 1024;
        /// <summary>
        /// For example "Function Parameters - Function 3 - TOF PARENT FUNCTION" gives number "3"
        /// and the type text. A leading digit of 1–9 rejects 0 and zero-padded numbers.
        /// </summary>
        static readonly Regex FunctionHeader = new Regex("^Function\\s+Parameters\\s*-\\s*Function\\s+([1-9][0-9]*)\\s*-\\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The key ends at the first run of tabs or two or more spaces. Single spaces inside keys
        /// such as "Survey Start Mass   50" therefore stay in the key.
        /// </summary>
        static readonly Regex FieldSeparator = new Regex("\\t+| {2,}");
        /// <summary>
        /// Accepts text like "20 to 40" or "2e1 TO 4.0E1", capturing both numbers with optional
        /// sign and exponent.
        /// </summary>
        static readonly Regex EnergyRamp = new Regex("^\\s*([+-]?(?:[0-9]+(?:\\.[0-9]*)?|\\.[0-9]+)(?:[eE][+-]?[0-9]+)?)\\s+to\\s+([+-]?(?:[0-9]+(?:\\.[0-9]*)?|\\.[0-9]+)(?:[eE][+-]?[0-9]+)?)\\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Word-boundary keyword search anywhere in the function type text, so "LOCKSPRAY" and
        /// "Lock Spray" both match.
        /// </summary>
        static readonly Regex ReferenceType = new Regex("\\b(?:REFERENCE|LOCK[\\s-]*SPRAY|LOCK[\\s-]*MASS)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex NonMassType = new Regex("\\b(?:PDA|UV|DIODE[\\s-]*ARRAY|PHOTO[\\s-]*DIODE|FLUORESCENCE|ANALOGUE|ANALOG)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// These record whether the keys were present at all, independent of whether their values
        /// parsed. Only the sonar inheritance step reads them.
        /// </summary>
        bool hasExplicitSonarFlag, hasExplicitSonarQuadrupole;

        public int FunctionNumber { get; private set; }
        public string FunctionTypeText { get; private set; } = "";
        public string Polarity { get; private set; } = "";
        public bool? SonarEnabled { get; private set; }
        public double AcquisitionStart { get; private set; } = double.NaN;
        public double AcquisitionEnd { get; private set; } = double.NaN;
        public double MassStart { get; private set; } = double.NaN;
        public double MassEnd { get; private set; } = double.NaN;
        public double CollisionEnergyLow { get; private set; } = double.NaN;
        public double CollisionEnergyHigh { get; private set; } = double.NaN;
        public double SonarQuadrupoleStartMass { get; private set; } = double.NaN;
        public double SonarQuadrupoleStopMass { get; private set; } = double.NaN;
        public double SonarQuadrupolePeakWidth { get; private set; } = double.NaN;
        /// <summary>
        /// Zero means nothing was inherited; otherwise it holds the number of the low-energy
        /// function the quadrupole settings came from.
        /// </summary>
        public int SonarSettingsInheritedFromFunction { get; private set; }
        public WatersQtofEnergyRole EnergyRole { get; private set; }
        /// <summary>
        /// Null when neither the text field nor the status file gave a usable true/false.
        /// </summary>
        public bool? ReferenceScan { get; private set; }
        public bool IsExplicitReference { get; private set; }
        public bool IsExplicitNonMass { get; private set; }

        private WatersQtofFunctionMetadata() { }

        internal static Dictionary<int,WatersQtofFunctionMetadata> ReadExternFunctions(string rawFolder)
        {
            // A blank folder yields an empty dictionary without touching the file system.
            if (string.IsNullOrWhiteSpace(rawFolder)) return new Dictionary<int,WatersQtofFunctionMetadata>();
            try
            {
                string path = Path.Combine(rawFolder, "_extern.inf");
                FileInfo info = new FileInfo(path);
                // A missing or oversized parameter file gives an empty result, not an exception.
                if (!info.Exists || info.Length > MaximumExternLength) return new Dictionary<int,WatersQtofFunctionMetadata>();
                Dictionary<int,WatersQtofFunctionMetadata> result;
                // Decoded with code page 932, but BOM detection is enabled, so a byte-order mark
                // overrides that choice.
                using (StreamReader reader = new StreamReader(path, Encoding.GetEncoding(932), true)) result = ParseExternText(reader.ReadToEnd());
                foreach (WatersQtofFunctionMetadata function in result.Values)
                {
                    // A decodable status file overrides the text's reference flag in both
                    // directions. A false from the file clears IsExplicitReference even if the
                    // type keywords matched. A true resets the energy role so the function cannot
                    // take part in sonar pairing.
                    bool? reference = ReadReferenceScanFile(rawFolder, function.FunctionNumber);
                    if (reference.HasValue)
                    {
                        function.ReferenceScan = reference;
                        function.IsExplicitReference = reference.Value;
                        if (reference.Value) function.EnergyRole = WatersQtofEnergyRole.Unknown;
                    }
                }
                // Must run after the status files are applied, because pairing requires
                // ReferenceScan to be explicitly false.
                InheritPairedSonarSettings(result);
                return result;
            }
            catch (IOException) { return new Dictionary<int,WatersQtofFunctionMetadata>(); }
            catch (UnauthorizedAccessException) { return new Dictionary<int,WatersQtofFunctionMetadata>(); }
            catch (ArgumentException) { return new Dictionary<int,WatersQtofFunctionMetadata>(); }
            catch (NotSupportedException) { return new Dictionary<int,WatersQtofFunctionMetadata>(); }
        }

        internal static Dictionary<int,WatersQtofFunctionMetadata> ParseExternText(string text)
        {
            Dictionary<int,WatersQtofFunctionMetadata> result = new Dictionary<int,WatersQtofFunctionMetadata>();
            // Null, empty or over-cap text yields an empty dictionary.
            if (string.IsNullOrEmpty(text) || text.Length > MaximumExternLength) return result;
            HashSet<int> duplicates = new HashSet<int>();
            int currentNumber = 0;
            string currentType = "";
            Dictionary<string,string> currentFields = null;
            using (StringReader reader = new StringReader(text))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    // Trimming also strips a leading U+FEFF left over from a byte-order mark, so a
                    // header on the first line still matches.
                    string line = raw.Trim().TrimStart('\uFEFF');
                    // Any line starting this way closes the previous section. If the header is
                    // malformed, currentFields stays null and every following line is ignored
                    // until the next header.
                    if (line.StartsWith("Function Parameters", StringComparison.OrdinalIgnoreCase))
                    {
                        AddFunction(result, duplicates, currentNumber, currentType, currentFields);
                        currentNumber = 0; currentType = ""; currentFields = null;
                        Match header = FunctionHeader.Match(line);
                        if (header.Success && int.TryParse(header.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                        {
                            currentNumber = number;
                            currentType = header.Groups[2].Value.Trim();
                            currentFields = new Dictionary<string,string>(StringComparer.Ordinal);
                        }
                    }
                    else if (currentFields != null && line.Length > 0 && line[0] != '[')
                    {
                        // Section lines starting with '[' and lines without a separator are
                        // skipped.
                        Match separator = FieldSeparator.Match(line);
                        if (separator.Success)
                        {
                            // Keys keep only lowercase letters and digits; "MS Collision Energy
                            // (eV)" becomes "mscollisionenergyev".
                            string field = NormalizeField(line.Substring(0, separator.Index));
                            if (field.Length > 0)
                            {
                                string value = line.Substring(separator.Index + separator.Length).Trim();
                                // A repeated key with a different value (ignoring case) is set to
                                // null. Value then reports it as absent, but ContainsKey still
                                // sees it, so "has" checks treat the conflicting field as present
                                // but unparseable.
                                if (!currentFields.TryGetValue(field, out string previous)) currentFields.Add(field, value);
                                else if (!string.Equals(previous, value, StringComparison.OrdinalIgnoreCase)) currentFields[field] = null;
                            }
                        }
                    }
                }
            }
            // Flushes the final section, which has no following header to trigger AddFunction.
            AddFunction(result, duplicates, currentNumber, currentType, currentFields);
            return result;
        }

        private static void AddFunction(Dictionary<int,WatersQtofFunctionMetadata> result, HashSet<int> duplicates, int number, string type, Dictionary<string,string> fields)
        {
            // Numbers already known to be duplicated are ignored. A second section with the same
            // number removes the first, so two "Function 2" sections leave neither.
            if (number <= 0 || fields == null || duplicates.Contains(number)) return;
            if (result.ContainsKey(number)) { result.Remove(number); duplicates.Add(number); return; }
            WatersQtofFunctionMetadata function = new WatersQtofFunctionMetadata { FunctionNumber = number, FunctionTypeText = type };
            // "surveypolarity" wins whenever its key exists, even if a conflict nulled its value;
            // only then is "polarity" ignored.
            function.Polarity = NormalizePolarity(fields.ContainsKey("surveypolarity") ? Value(fields, "surveypolarity") : Value(fields, "polarity"));
            function.SonarEnabled = ReadBoolean(Value(fields, "usesonarmode"));
            function.hasExplicitSonarFlag = fields.ContainsKey("usesonarmode");
            function.hasExplicitSonarQuadrupole = fields.ContainsKey("sonarquadrupolestartmass") || fields.ContainsKey("sonarquadrupolestopmass") || fields.ContainsKey("sonarquadrupolepeakwidth");
            function.AcquisitionStart = ReadNonnegative(Value(fields, "surveystarttime"));
            function.AcquisitionEnd = ReadNonnegative(Value(fields, "surveyendtime"));
            function.MassStart = ReadPositive(Value(fields, "surveystartmass"));
            function.MassEnd = ReadPositive(Value(fields, "surveyendmass"));
            function.SonarQuadrupoleStartMass = ReadPositive(Value(fields, "sonarquadrupolestartmass"));
            function.SonarQuadrupoleStopMass = ReadPositive(Value(fields, "sonarquadrupolestopmass"));
            function.SonarQuadrupolePeakWidth = ReadPositive(Value(fields, "sonarquadrupolepeakwidth"));
            // Reference status comes from type keywords or an explicit true field; ReferenceScan
            // keeps the tri-state field value separately.
            function.IsExplicitReference = ReferenceType.IsMatch(type) || ReadBoolean(Value(fields, "referencescan")) == true;
            function.ReferenceScan = ReadBoolean(Value(fields, "referencescan"));
            function.IsExplicitNonMass = NonMassType.IsMatch(type);
            // An inverted range invalidates both ends. Comparisons with NaN are false, so one
            // missing end leaves the other intact.
            if (function.AcquisitionStart > function.AcquisitionEnd) function.AcquisitionStart = function.AcquisitionEnd = double.NaN;
            if (function.MassStart > function.MassEnd) function.MassStart = function.MassEnd = double.NaN;
            if (function.SonarQuadrupoleStartMass > function.SonarQuadrupoleStopMass) function.SonarQuadrupoleStartMass = function.SonarQuadrupoleStopMass = double.NaN;
            function.ReadEnergy(fields);
            // Reference and non-mass functions lose any energy role that ReadEnergy assigned.
            if (function.IsExplicitReference || function.IsExplicitNonMass) function.EnergyRole = WatersQtofEnergyRole.Unknown;
            result.Add(number, function);
        }

        /// <summary>
        /// Each high-energy confirmed main function without its own quadrupole fields, and without
        /// sonar explicitly turned off, can adopt settings from exactly one low-energy function
        /// with identical polarity and ranges. Objects are changed in place; keys are never added
        /// or removed, so enumerating Values stays valid.
        /// </summary>
        internal static void InheritPairedSonarSettings(Dictionary<int,WatersQtofFunctionMetadata> functions)
        {
            if (functions == null) return;
            foreach (WatersQtofFunctionMetadata high in functions.Values)
            {
                if (high.EnergyRole != WatersQtofEnergyRole.High || !IsConfirmedMainFunction(high) || high.hasExplicitSonarQuadrupole ||
                    (high.hasExplicitSonarFlag && high.SonarEnabled != true)) continue;
                if (!double.IsNaN(high.SonarQuadrupoleStartMass) || !double.IsNaN(high.SonarQuadrupoleStopMass) || !double.IsNaN(high.SonarQuadrupolePeakWidth)) continue;
                WatersQtofFunctionMetadata low = null;
                int matchCount = 0;
                foreach (WatersQtofFunctionMetadata candidate in functions.Values)
                {
                    if (candidate.EnergyRole != WatersQtofEnergyRole.Low || candidate.IsExplicitReference ||
                        candidate.IsExplicitNonMass || candidate.ReferenceScan == true || !SameMainRange(candidate, high)) continue;
                    matchCount++;
                    low = candidate;
                }
                // Zero or several candidates means ambiguity and nothing is copied. The single
                // source must also be a confirmed main function with sonar on, 0 < start < stop
                // and a positive peak width.
                if (matchCount != 1 || !IsConfirmedMainFunction(low) || low.SonarEnabled != true ||
                    !IsFinite(low.SonarQuadrupoleStartMass) || !IsFinite(low.SonarQuadrupoleStopMass) ||
                    !IsFinite(low.SonarQuadrupolePeakWidth) || low.SonarQuadrupoleStartMass <= 0 ||
                    low.SonarQuadrupoleStopMass <= low.SonarQuadrupoleStartMass || low.SonarQuadrupolePeakWidth <= 0) continue;
                high.SonarEnabled = true;
                high.SonarQuadrupoleStartMass = low.SonarQuadrupoleStartMass;
                high.SonarQuadrupoleStopMass = low.SonarQuadrupoleStopMass;
                high.SonarQuadrupolePeakWidth = low.SonarQuadrupolePeakWidth;
                high.SonarSettingsInheritedFromFunction = low.FunctionNumber;
            }
        }

        /// <summary>
        /// ReferenceScan must be explicitly false, and null does not qualify. The type text must
        /// equal "TOF PARENT FUNCTION" ignoring case.
        /// </summary>
        private static bool IsConfirmedMainFunction(WatersQtofFunctionMetadata function)
        {
            return function != null && function.ReferenceScan == false && !function.IsExplicitReference &&
                   !function.IsExplicitNonMass && string.Equals(function.FunctionTypeText, "TOF PARENT FUNCTION", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Polarity must be "+" or "-" and equal on both sides. All eight bounds must be finite,
        /// with each pair equal within 1e-8.
        /// </summary>
        private static bool SameMainRange(WatersQtofFunctionMetadata low, WatersQtofFunctionMetadata high)
        {
            return (low.Polarity == "+" || low.Polarity == "-") && low.Polarity == high.Polarity &&
                   IsFinite(low.AcquisitionStart) && IsFinite(low.AcquisitionEnd) && IsFinite(high.AcquisitionStart) && IsFinite(high.AcquisitionEnd) &&
                   IsFinite(low.MassStart) && IsFinite(low.MassEnd) && IsFinite(high.MassStart) && IsFinite(high.MassEnd) &&
                   SameNumber(low.AcquisitionStart, high.AcquisitionStart) && SameNumber(low.AcquisitionEnd, high.AcquisitionEnd) &&
                   SameNumber(low.MassStart, high.MassStart) && SameNumber(low.MassEnd, high.MassEnd);
        }

        private static bool? ReadReferenceScanFile(string rawFolder, int functionNumber)
        {
            try
            {
                // Function 7 maps to "_FUNC007.STS"; numbers above 999 simply print more digits,
                // e.g. "_FUNC1234.STS".
                string path = Path.Combine(rawFolder, "_FUNC" + functionNumber.ToString("000", CultureInfo.InvariantCulture) + ".STS");
                FileInfo info = new FileInfo(path);
                return info.Exists && info.Length <= MaximumStatusLength ? ReadReferenceScanStatus(File.ReadAllBytes(path)) : default(bool?);
            }
            catch (IOException) { return default(bool?); }
            catch (UnauthorizedAccessException) { return default(bool?); }
            catch (ArgumentException) { return default(bool?); }
            catch (NotSupportedException) { return default(bool?); }
        }

        internal static bool? ReadReferenceScanStatus(byte[] bytes)
        {
            // The file is a 32-byte header, then 48-byte parameter records, then rows of
            // parameterCount bytes.
            if (bytes == null || bytes.Length < 32 || bytes.Length > MaximumStatusLength) return default(bool?);
            int headerLength = BitConverter.ToUInt16(bytes, 0), recordCount = BitConverter.ToUInt16(bytes, 6);
            int parameterCount = BitConverter.ToUInt16(bytes, 4), reserved = BitConverter.ToUInt16(bytes, 2);
            // Header length must equal 32 + 48 × recordCount, and the data must be non-empty whole
            // rows. For example, 2 records give a 128-byte header, and 128 + 3×10 bytes with
            // parameterCount 10 passes.
            if (reserved != 1 || parameterCount <= 0 || recordCount <= 0 || headerLength != 32 + recordCount * 48 ||
                headerLength > bytes.Length || bytes.Length - headerLength <= 0 || (bytes.Length - headerLength) % parameterCount != 0 || !IsZero(bytes, 8, 24)) return default(bool?);
            int referenceOffset = -1;
            for (int record = 32; record < headerLength; record += 48)
            {
                int id = BitConverter.ToUInt16(bytes, record);
                string name = Encoding.ASCII.GetString(bytes, record + 6, 26).TrimEnd('\0');
                /// <summary>
                /// Matching either the id or the name forces a strict check: both must match, word
                /// +2 must be 0, and byte +32 must be 1 followed by 15 zeros. A second match
                /// rejects the file.
                /// </summary>
                if (id == 100 || name == "Reference Scan")
                {
                    if (referenceOffset >= 0 || id != 100 || name != "Reference Scan" || BitConverter.ToUInt16(bytes, record + 2) != 0 ||
                        bytes[record + 32] != 1 || !IsZero(bytes, record + 33, 15)) return default(bool?);
                    referenceOffset = BitConverter.ToUInt16(bytes, record + 4);
                    // The offset must point inside a row.
                    if (referenceOffset >= parameterCount) return default(bool?);
                }
            }
            if (referenceOffset < 0) return default(bool?);
            // The first row's byte must be 0 or 1, and every row must repeat it; rows 1,1,0 return
            // null.
            int value = bytes[headerLength + referenceOffset];
            if (value != 0 && value != 1) return default(bool?);
            for (int trace = headerLength; trace < bytes.Length; trace += parameterCount) if (bytes[trace + referenceOffset] != value) return default(bool?);
            return value == 1;
        }

        private static bool IsZero(byte[] bytes, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) if (bytes[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// Three energy sources are reconciled: a single scalar, a low/high pair and a ramp string.
        /// Any conflict returns early, leaving both energies NaN and the role unchanged.
        /// </summary>
        private void ReadEnergy(Dictionary<string,string> fields)
        {
            bool hasScalar = fields.ContainsKey("mscollisionenergyev");
            bool hasLowHigh = fields.ContainsKey("mscollisionenergylowev") || fields.ContainsKey("mscollisionenergyhighev");
            bool hasRamp = fields.ContainsKey("ramphighenergyfrom");
            double scalar = ReadNonnegative(Value(fields, "mscollisionenergyev"));
            double low = ReadNonnegative(Value(fields, "mscollisionenergylowev"));
            double high = ReadNonnegative(Value(fields, "mscollisionenergyhighev"));
            double rampLow = double.NaN, rampHigh = double.NaN;
            string ramp = Value(fields, "ramphighenergyfrom");
            Match rampMatch = ramp == null ? Match.Empty : EnergyRamp.Match(ramp);
            if (rampMatch.Success)
            {
                rampLow = ReadNonnegative(rampMatch.Groups[1].Value);
                rampHigh = ReadNonnegative(rampMatch.Groups[2].Value);
                // A reversed ramp such as "40 to 20" is normalized to 20..40.
                if (IsFinite(rampLow) && IsFinite(rampHigh) && rampLow > rampHigh) { double swap = rampLow; rampLow = rampHigh; rampHigh = swap; }
            }
            // Key presence, not a parsed value, triggers these checks, so a present but
            // unparseable pair or ramp aborts the whole method.
            if (hasLowHigh && (!IsFinite(low) || !IsFinite(high) || low > high)) return;
            if (hasRamp && (!IsFinite(rampLow) || !IsFinite(rampHigh))) return;
            // When both a pair and a ramp exist, each bound must agree within 1e-8.
            if (hasLowHigh && hasRamp && (!SameNumber(low, rampLow) || !SameNumber(high, rampHigh))) return;
            if (hasRamp && !hasLowHigh) { low = rampLow; high = rampHigh; }
            if (hasLowHigh || hasRamp)
            {
                // A present scalar must equal both bounds; scalar 30 with a pair of 20 and 40
                // rejects everything.
                if (hasScalar && (!IsFinite(scalar) || !SameNumber(scalar,low) || !SameNumber(scalar,high))) return;
                CollisionEnergyLow = low; CollisionEnergyHigh = high;
                // Only a ramp marks the function High. A low/high pair alone stores energies but
                // leaves the role unset.
                if (hasRamp) EnergyRole = WatersQtofEnergyRole.High;
            }
            else if (hasScalar && IsFinite(scalar))
            {
                // Scalar-only functions get equal bounds and the Low role.
                CollisionEnergyLow = CollisionEnergyHigh = scalar;
                EnergyRole = WatersQtofEnergyRole.Low;
            }
        }

        /// <summary>
        /// Returns null both for absent keys and for keys nulled by conflicting duplicates.
        /// </summary>
        private static string Value(Dictionary<string,string> fields, string key) { return fields.TryGetValue(key, out string value) ? value : null; }
        private static string NormalizeField(string field) { StringBuilder result = new StringBuilder(); foreach (char ch in field) if (char.IsLetterOrDigit(ch)) result.Append(char.ToLowerInvariant(ch)); return result.ToString(); }
        /// <summary>
        /// "ES+", "pos" and similar map to "+"; their negative counterparts map to "-"; anything
        /// else, including null, gives "".
        /// </summary>
        private static string NormalizePolarity(string text) { switch ((text ?? "").Trim().ToLowerInvariant()) { case "positive": case "pos": case "es+": case "+": return "+"; case "negative": case "neg": case "es-": case "-": return "-"; default: return ""; } }
        /// <summary>
        /// Unrecognized or null text gives null rather than false.
        /// </summary>
        private static bool? ReadBoolean(string text) { switch ((text ?? "").Trim().ToLowerInvariant()) { case "true": case "yes": case "1": return true; case "false": case "no": case "0": return false; default: return default(bool?); } }
        /// <summary>
        /// Parsed with the invariant culture. Negatives, NaN and values that parse as infinity all
        /// become NaN.
        /// </summary>
        private static double ReadNonnegative(string text) { return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && IsFinite(v) && v >= 0 ? v : double.NaN; }
        /// <summary>
        /// Same as ReadNonnegative, but zero is also rejected.
        /// </summary>
        private static double ReadPositive(string text) { double v = ReadNonnegative(text); return v > 0 ? v : double.NaN; }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Absolute tolerance of 1e-8; any NaN argument makes the comparison false.
        /// </summary>
        private static bool SameNumber(double a, double b) { return Math.Abs(a-b) <= 1e-8; }
    }
}
