/*
 * Reads an LC or LC/MS data file into a Sample whose CompoundData entries are chromatogram series,
 * with X in minutes and names shaped as display text, "##", then a comment. ReadSample passes
 * files that ShimadzuQtofLcdDataReader accepts to that reader. For other files it loads a
 * DataObject and may reattach an undetected mass stream through reflection. It then appends
 * optional pump-pressure and TIC traces and per-event mass chromatograms, or XICs for Q3Scan
 * events with configured CSV targets. LC detector traces are appended only when no mass trace was
 * added. Compound IDs run consecutively from 1 across these appends, and each Compound index is
 * its ID minus one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Arction.Wpf.Charting;
using Shimadzu.LabSolutions.IO.Data;
using Shimadzu.LabSolutions.IO.Generic;
using Shimadzu.LabSolutions.IO.Generic.Param;
using Shimadzu.LabSolutions.IO.Generic.Param.LSS;
using Shimadzu.LabSolutions.IO.Generic.Param.MS;

namespace ComponentAnalysisEditor {
    /// <summary>
    /// Implements IDataReader by building chromatogram entries from a loaded DataObject;
    /// ReadDefinition is not supported. Helpers reach library members by name through reflection,
    /// and each of those helpers returns false, null or an empty result when a member is missing.
    /// </summary>
    internal class LcdDataReader : IDataReader {
        /// <summary>
        /// One row of the XIC target sheet. Mz is the precursor m/z and Mz2 the product m/z, NaN
        /// when absent. Start and End are retention-time bounds in minutes, and an infinite or NaN
        /// bound leaves that side open. Ppm and ToleranceDa give the half-width of the extraction
        /// window.
        /// </summary>
        private sealed class XicTarget {
            public string Name { get; set; }
            public string Polarity { get; set; }
            public double Mz { get; set; }
            public double MzRef { get; set; }
            public double Mz2 { get; set; }
            public double Ppm { get; set; }
            public double ToleranceDa { get; set; }
            public double Start { get; set; }
            public double End { get; set; }

            /// <summary>
            /// A product m/z counts only when it is finite and positive. ExtractionMz then prefers
            /// it, so Mz 400 with Mz2 NaN extracts at 400, while Mz 400 with Mz2 150 extracts at
            /// 150.
            /// </summary>
            public bool HasProductMz {
                get { return LcdDataReader.IsFinite(Mz2) && Mz2 > 0; }
            }

            public double PrecursorMz {
                get { return Mz; }
            }

            public double ExtractionMz {
                get { return HasProductMz ? Mz2 : PrecursorMz; }
            }

            /// <summary>
            /// Both bounds are inclusive and a non-finite bound is ignored. With Start 1.5 and End
            /// +infinity, 1.5 passes and 1.49 fails.
            /// </summary>
            public bool ContainsTime(double time) {
                return (!LcdDataReader.IsFinite(Start) || time >= Start) &&
                       (!LcdDataReader.IsFinite(End) || time <= End);
            }
        }

        /// <summary>
        /// Pairs one Q3Scan target with the points gathered for it while the scans of a single
        /// event are walked once.
        /// </summary>
        private sealed class Q3ScanXicAccumulator {
            public XicTarget Target { get; set; }
            public List<SeriesPoint> Points { get; set; }
        }

        /// <summary>
        /// Used in place of a missing, zero, negative or non-finite ppm value everywhere a ppm
        /// window is derived.
        /// </summary>
        private const double DefaultPpmTolerance = 10.0;
        /// <summary>
        /// Passed as the tolerance-type argument of GetChromatogrambyPpm along with a ppm value
        /// given in tenths.
        /// </summary>
        private const short QtflPpmType = 1;
        /// <summary>
        /// The ppm API takes a short in units of 1/QtflPpmScale ppm: 10 ppm is sent as 100, and
        /// 3.14 ppm becomes 31 after away-from-zero rounding.
        /// </summary>
        private const double QtflPpmScale = 10.0;

        public string name_b = "";

        public LcdDataReader() {
        }

        /// <summary>
        /// Any exception, including the FileNotFoundException raised for a missing path and the
        /// InvalidDataException raised when loading fails, is logged and turns into a null result.
        /// A Sample is built only when the whole sequence completes.
        /// </summary>
        public Sample ReadSample(string filePath) {
            string sampleName = Path.GetFileNameWithoutExtension(filePath);
            List<CompoundData> compoundDatas = new List<CompoundData>();

            try {
                if (!File.Exists(filePath)) {
                    throw new FileNotFoundException();
                }
                // Files that the QTOF reader accepts are returned from it directly, so they never
                // reach DataObject loading or the readers below.
                if (ShimadzuQtofLcdDataReader.CanRead(filePath)) {
                    return new ShimadzuQtofLcdDataReader().ReadSample(filePath);
                }

                DataObject dataObj = new DataObject();
                if (dataObj.IO.LoadData(filePath) != IoModuleResult.Success) {
                    throw new InvalidDataException();
                }

                // Runs before every reader below, so their MS calls see whatever state OnLoadData
                // produced when a TLM3030 stream was reattached.
                TryReconnectUnrecognizedTlm3030Data(dataObj);
                ReadOptionalLcdChromatograms(dataObj, compoundDatas);
                // The count is taken after the optional traces. LSS traces are read only when
                // ReadMassChromatograms adds nothing, so optional pump or TIC entries do not
                // suppress them. For example, 2 optional entries and no mass entries leave the
                // count at 2, and the LSS reader then starts at ID 3.
                int ms1XicCount = compoundDatas.Count;
                // Each reader receives the current count plus one as its first ID, which keeps IDs
                // consecutive with the entries already in the list.
                ReadMassChromatograms(dataObj, compoundDatas, (short)(compoundDatas.Count + 1));
                if (compoundDatas.Count == ms1XicCount) {
                    ReadLssChromatograms(dataObj, compoundDatas, (short)(compoundDatas.Count + 1));
                }
            } catch (Exception ex) {
                Console.WriteLine("Failure LoadSample():" + ex.Message);
                return null;
            }

            Sample sample = new Sample(sampleName, compoundDatas);
            sample.UpdateMap();

            return sample;
        }

        /// <summary>
        /// Adds pump-pressure traces, then a TIC trace, each only when its AppConfig switch is on.
        /// Each first ID is computed from the list size at that moment. An exception is logged and
        /// swallowed, so entries added before it stay in the list and ReadSample continues.
        /// </summary>
        private void ReadOptionalLcdChromatograms(DataObject dataObj, List<CompoundData> data) {
            try {
                if (AppConfig.GetLcdPumpPressureEnabled()) {
                    List<CompoundData> pumpPressureDatas = ReadPumpPressureCompoundData(dataObj, (short)(data.Count + 1));
                    if (pumpPressureDatas != null) {
                        foreach (CompoundData pumpPressureData in pumpPressureDatas) {
                            if (pumpPressureData != null) {
                                data.Add(pumpPressureData);
                            }
                        }
                    }
                }

                if (AppConfig.GetLcdTicEnabled()) {
                    CompoundData ticData = ReadTicCompoundData(dataObj, (short)(data.Count + 1));
                    if (ticData != null) {
                        data.Add(ticData);
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadOptionalLcdChromatograms():" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the event list is read successfully and holds at least one event
        /// whose analysis mode names Qtfl. On any exception the out list is reset to null and the
        /// result is false.
        /// </summary>
        private static bool TryGetQtflEventInfo(DataObject dataObj, out List<MassEventInfo> eventInfoList) {
            eventInfoList = null;

            try {
                if (dataObj == null || dataObj.MS == null || dataObj.MS.Parameters == null) {
                    return false;
                }

                return dataObj.MS.Parameters.GetEventInfo(out eventInfoList) == IoModuleResult.Success &&
                       eventInfoList != null &&
                       ContainsQtflEvent(eventInfoList);
            } catch {
                eventInfoList = null;
                return false;
            }
        }

        /// <summary>
        /// Looks for a "QTFL RawData" child storage through static CompoundFile methods found by
        /// reflection. Returns false when the type, any of the three methods or the storage is
        /// missing, and on any exception.
        /// </summary>
        private static bool HasQtflRawDataStreams(DataObject dataObj) {
            object qtflStorage = null;
            MethodInfo closeStorage = null;

            try {
                if (dataObj == null || dataObj.RootStorage == null) {
                    return false;
                }

                Type compoundFileType = typeof(DataObject).Assembly.GetType("Shimadzu.LabSolutions.IO.Generic.CompoundFile", false);
                if (compoundFileType == null) {
                    return false;
                }

                BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                MethodInfo openChildStorage = compoundFileType.GetMethod("OpenChildStorage", flags);
                MethodInfo isStreamExist = compoundFileType.GetMethod("IsStreamExist", flags);
                closeStorage = compoundFileType.GetMethod("CloseStorage", flags);
                if (openChildStorage == null || isStreamExist == null || closeStorage == null) {
                    return false;
                }

                qtflStorage = openChildStorage.Invoke(null, new object[] { dataObj.RootStorage, "QTFL RawData" });
                if (qtflStorage == null) {
                    return false;
                }

                // Needs the event stream plus at least one data stream. Event and profile streams
                // without centroid give true; centroid and profile streams without the event
                // stream give false.
                bool hasEventInfo = (bool)isStreamExist.Invoke(null, new object[] { qtflStorage, "Event Information" });
                bool hasCentroid = (bool)isStreamExist.Invoke(null, new object[] { qtflStorage, "Centroid Data" });
                bool hasProfile = (bool)isStreamExist.Invoke(null, new object[] { qtflStorage, "Profile Data" });
                return hasEventInfo && (hasCentroid || hasProfile);
            } catch {
                return false;
            } finally {
                // Runs on every exit once the storage has been opened. A failure while closing is
                // swallowed, so it cannot replace the result already chosen.
                if (qtflStorage != null && closeStorage != null) {
                    try {
                        closeStorage.Invoke(null, new object[] { qtflStorage });
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Reattaches the stream as a Qtfl mass type; see TryReconnectUnrecognizedMassData for what
        /// changes on the DataObject.
        /// </summary>
        private static bool TryReconnectUnrecognizedQtflData(DataObject dataObj) {
            return TryReconnectUnrecognizedMassData(dataObj, MassType.Qtfl);
        }

        /// <summary>
        /// Reattaches only when the TLM raw streams carry the expected parameter header and the
        /// normal load exposed no mass events. A file that already has readable events is left
        /// exactly as loaded.
        /// </summary>
        private static void TryReconnectUnrecognizedTlm3030Data(DataObject dataObj) {
            if (!HasTlm3030RawDataStreams(dataObj)) {
                return;
            }

            if (HasReadableMassEvents(dataObj)) {
                return;
            }

            TryReconnectUnrecognizedMassData(dataObj, MassType.Tlm3030);
        }

        /// <summary>
        /// True only when the event list loads and holds at least one entry. Missing MS objects or
        /// any exception give false.
        /// </summary>
        private static bool HasReadableMassEvents(DataObject dataObj) {
            try {
                if (dataObj == null || dataObj.MS == null || dataObj.MS.Parameters == null) {
                    return false;
                }
                List<MassEventInfo> eventInfoList;
                return dataObj.MS.Parameters.GetEventInfo(out eventInfoList) == IoModuleResult.Success &&
                       eventInfoList != null &&
                       eventInfoList.Count > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Opens the "TLM Raw Data" child storage by reflection and requires all four listed
        /// streams. It then reads the first 64 bytes of the "Mass Parameters" stream and checks
        /// their ASCII text for the header prefix with an ordinal comparison. The finally block
        /// closes the stream before the storage.
        /// </summary>
        private static bool HasTlm3030RawDataStreams(DataObject dataObj) {
            object tlmStorage = null;
            object paramStream = null;
            MethodInfo closeStorage = null;
            MethodInfo closeStream = null;

            try {
                if (dataObj == null || dataObj.RootStorage == null) {
                    return false;
                }

                Type compoundFileType = typeof(DataObject).Assembly.GetType("Shimadzu.LabSolutions.IO.Generic.CompoundFile", false);
                if (compoundFileType == null) {
                    return false;
                }

                BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                MethodInfo openChildStorage = compoundFileType.GetMethod("OpenChildStorage", flags);
                MethodInfo isStreamExist = compoundFileType.GetMethod("IsStreamExist", flags);
                MethodInfo openStream = compoundFileType.GetMethod("OpenStream", flags);
                closeStorage = compoundFileType.GetMethod("CloseStorage", flags);
                closeStream = compoundFileType.GetMethod("CloseStream", flags);
                MethodInfo readStream = null;
                // GetMethod by name alone throws when several overloads share the name, so the
                // loop takes the first ReadStream overload with exactly two parameters. It is
                // later called with the stream and a byte count.
                foreach (MethodInfo candidate in compoundFileType.GetMethods(flags)) {
                    if (candidate.Name == "ReadStream" && candidate.GetParameters().Length == 2) {
                        readStream = candidate;
                        break;
                    }
                }
                if (openChildStorage == null || isStreamExist == null || openStream == null ||
                    readStream == null || closeStorage == null || closeStream == null) {
                    return false;
                }

                tlmStorage = openChildStorage.Invoke(null, new object[] { dataObj.RootStorage, "TLM Raw Data" });
                if (tlmStorage == null) {
                    return false;
                }

                // Every stream must exist, and the loop returns false at the first one missing,
                // before any stream is opened.
                string[] requiredStreams = new string[] { "MS Raw Data", "Retention Time", "Spectrum Index", "Mass Parameters" };
                for (int i = 0; i < requiredStreams.Length; i++) {
                    if (!(bool)isStreamExist.Invoke(null, new object[] { tlmStorage, requiredStreams[i] })) {
                        return false;
                    }
                }

                paramStream = openStream.Invoke(null, new object[] { tlmStorage, "Mass Parameters" });
                if (paramStream == null) {
                    return false;
                }

                // The as cast yields null for any return that is not a byte array, and null counts
                // as no match. A stream shorter than the header makes the prefix test fail.
                byte[] prefix = readStream.Invoke(null, new object[] { paramStream, 64 }) as byte[];
                return prefix != null &&
                       Encoding.ASCII.GetString(prefix).StartsWith("CTLM3030Parameters", StringComparison.Ordinal);
            } catch {
                return false;
            } finally {
                // The stream is closed first and the storage second. Each close swallows its own
                // failure so the other still runs.
                if (paramStream != null && closeStream != null) {
                    try {
                        closeStream.Invoke(null, new object[] { paramStream });
                    } catch {
                    }
                }
                if (tlmStorage != null && closeStorage != null) {
                    try {
                        closeStorage.Invoke(null, new object[] { tlmStorage });
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Works on non-public fields of DataObject's base type. It stores massType in
        /// _otherMassType, resets _checkedMassType to false and clears LssStgObj on every
        /// _lssStgObjDic entry whose key contains "Mass", ignoring case. It then invokes the MS
        /// object's non-public OnLoadData with the data object. Both fields are written before the
        /// dictionary is checked, so a later false return can still leave them changed.
        /// </summary>
        private static bool TryReconnectUnrecognizedMassData(DataObject dataObj, MassType massType) {
            try {
                Type dataObjectType = typeof(DataObject).BaseType;
                if (dataObj == null || dataObjectType == null) {
                    return false;
                }

                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                FieldInfo otherMassTypeField = dataObjectType.GetField("_otherMassType", flags);
                FieldInfo checkMassTypeField = dataObjectType.GetField("_checkedMassType", flags);
                FieldInfo lssDictField = dataObjectType.GetField("_lssStgObjDic", flags);
                if (otherMassTypeField == null || checkMassTypeField == null || lssDictField == null) {
                    return false;
                }

                // The conversion goes through the integer value, so the stored member is whichever
                // member of the field's enum has the same number as the given MassType.
                object otherMassType = Enum.ToObject(otherMassTypeField.FieldType, (int)massType);
                otherMassTypeField.SetValue(dataObj, otherMassType);
                checkMassTypeField.SetValue(dataObj, false);

                IDictionary lssDict = lssDictField.GetValue(dataObj) as IDictionary;
                if (lssDict == null) {
                    return false;
                }

                foreach (DictionaryEntry de in lssDict) {
                    // Keys that are not strings become an empty string and are skipped by the
                    // "Mass" test.
                    string key = de.Key as string ?? "";
                    if (key.IndexOf("Mass", StringComparison.OrdinalIgnoreCase) < 0) {
                        continue;
                    }
                    if (de.Value == null) {
                        continue;
                    }
                    // The property lookup includes non-public setters; entries without a writable
                    // LssStgObj are left untouched.
                    PropertyInfo lssProperty = de.Value.GetType().GetProperty("LssStgObj", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (lssProperty != null && lssProperty.CanWrite) {
                        lssProperty.SetValue(de.Value, null, null);
                    }
                }

                // The method is looked up on the runtime type of dataObj.MS, and the data object
                // is passed back to it as the only argument.
                MethodInfo onLoadDataMethod = dataObj.MS.GetType().GetMethod("OnLoadData", BindingFlags.NonPublic | BindingFlags.Instance);
                if (onLoadDataMethod == null) {
                    return false;
                }

                onLoadDataMethod.Invoke(dataObj.MS, new object[] { dataObj });
                return true;
            } catch (Exception ex) {
                Console.WriteLine("Failure TryReconnectUnrecognizedMassData():" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For each configured target it picks a Qtfl event and builds either a base-peak trace
        /// from spectra or a library chromatogram, depending on AppConfig. IDs advance only when an
        /// entry is added, and the result is true when at least one was added. An exception returns
        /// false, but entries added before it stay in data.
        /// </summary>
        private bool TryReadQtflXicChromatograms(DataObject dataObj, List<CompoundData> data, short firstCompId, List<MassEventInfo> eventInfoList) {
            try {
                List<XicTarget> xicTargets = ReadConfiguredXicTargets();
                if (xicTargets.Count == 0) {
                    return false;
                }

                if (eventInfoList == null || !ContainsQtflEvent(eventInfoList)) {
                    return false;
                }

                short compId = firstCompId;
                int count = 0;
                bool useBasePeak = AppConfig.GetXicBasePeakEnabled();
                foreach (XicTarget target in xicTargets) {
                    // Targets with no suitable event are skipped without using up an ID.
                    MassEventInfo eventInfo = FindQtflEventForTarget(eventInfoList, target);
                    if (eventInfo == null) {
                        continue;
                    }

                    if (useBasePeak) {
                        List<SeriesPoint> basePeakPoints;
                        if (ReadQtflBasePeakPoints(dataObj, eventInfo, target, out basePeakPoints) != IoModuleResult.Success) {
                            continue;
                        }

                        CompoundData basePeakData = CreateQtflXicCompoundDataFromPoints(basePeakPoints, target, eventInfo, compId);
                        if (basePeakData != null) {
                            data.Add(basePeakData);
                            compId++;
                            count++;
                        }
                        continue;
                    }

                    MassChromatogramObject massChrom = null;
                    IoModuleResult result = ReadQtflXicChromatogram(dataObj, eventInfo, target, out massChrom);
                    if (result != IoModuleResult.Success || massChrom == null) {
                        continue;
                    }

                    CompoundData xicData = CreateQtflXicCompoundData(massChrom, target, eventInfo, compId);
                    if (xicData != null) {
                        data.Add(xicData);
                        compId++;
                        count++;
                    }
                }

                return count > 0;
            } catch (Exception ex) {
                Console.WriteLine("Failure TryReadQtflXicChromatograms():" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the ppm API when the ppm in tenths fits a short, which holds up to 3276.7 ppm.
        /// Above that it builds an explicit m/z window instead. For example, 5000 ppm at m/z 200
        /// gives a half-width of 1.0, so the window is 199 to 201, or raw 1990000 to 2010000. The
        /// lower edge is clamped at 0.
        /// </summary>
        private static IoModuleResult ReadQtflXicChromatogram(DataObject dataObj, MassEventInfo eventInfo, XicTarget target, out MassChromatogramObject massChrom) {
            double ppm = NormalizeQtflPpm(target.Ppm);
            if (Math.Round(ppm * QtflPpmScale, MidpointRounding.AwayFromZero) <= 32767.0) {
                return dataObj.MS.Chromatogram.GetChromatogrambyPpm(
                    out massChrom,
                    eventInfo.Segment,
                    eventInfo.Event,
                    ToLcdRawMz(target.ExtractionMz),
                    QtflPpmType,
                    ToQtflPpm(ppm),
                    eventInfo.Channel);
            }

            double halfWidthMz = target.ExtractionMz * ppm / 1000000.0;
            MzTransition transition = new MzTransition();
            transition.Segment = eventInfo.Segment;
            transition.Event = eventInfo.Event;
            transition.StartMass = ToLcdRawMz(Math.Max(0.0, target.ExtractionMz - halfWidthMz));
            transition.StartMassRaw = ToLcdRawMz(Math.Max(0.0, target.ExtractionMz - halfWidthMz));
            transition.EndMass = ToLcdRawMz(target.ExtractionMz + halfWidthMz);
            transition.EndMassRaw = ToLcdRawMz(target.ExtractionMz + halfWidthMz);
            transition.Channel = eventInfo.Channel;

            return dataObj.MS.Chromatogram.GetChromatogrambyEvent(out massChrom, transition, true, false);
        }

        /// <summary>
        /// Takes the scan range from the event's TIC. For each scan of the event inside the
        /// target's time window, it records the highest intensity within the m/z window. A failing
        /// library call returns its own result, and an empty range or no recorded points returns
        /// FAILURE.
        /// </summary>
        private static IoModuleResult ReadQtflBasePeakPoints(DataObject dataObj, MassEventInfo eventInfo, XicTarget target, out List<SeriesPoint> basePeakPoints) {
            basePeakPoints = new List<SeriesPoint>();

            MassChromatogramObject ticChrom;
            IoModuleResult result = dataObj.MS.Chromatogram.GetTICChromatogram(out ticChrom, eventInfo.Segment, eventInfo.Event);
            if (result != IoModuleResult.Success || ticChrom == null || ticChrom.EndPoint < ticChrom.StartPoint) {
                if (result != IoModuleResult.Success) {
                    return result;
                }
                return IoModuleResult.FAILURE;
            }

            double ppm = NormalizeQtflPpm(target.Ppm);
            if (Math.Round(ppm * QtflPpmScale, MidpointRounding.AwayFromZero) <= 32767.0) {
                // Rounds ppm to the tenth that the ppm API would receive, so both modes use the
                // same window; 3.14 becomes 31 tenths and then 3.1 ppm. Above the short limit the
                // exact ppm is kept, matching the explicit-window path.
                ppm = ToQtflPpm(ppm) / QtflPpmScale;
            }
            double halfWidthMz = target.ExtractionMz * ppm / 1000000.0;
            long lowMzRaw = ToLcdRawMz(Math.Max(0.0, target.ExtractionMz - halfWidthMz));
            long highMzRaw = ToLcdRawMz(target.ExtractionMz + halfWidthMz);

            // Each exit checks for uint.MaxValue because scan++ would wrap to 0 there, and the
            // loop would never end when EndPoint is uint.MaxValue.
            for (uint scan = ticChrom.StartPoint; scan <= ticChrom.EndPoint; scan++) {
                int retTime;
                int externalValue;
                int bpIntensity;
                uint dataPt;
                Polarities polarity;
                int segment;
                int eventNo;
                result = dataObj.MS.Spectrum.GetMSSpectrumInfo(scan, out retTime, out externalValue, out bpIntensity, out dataPt, out polarity, out segment, out eventNo);
                if (result != IoModuleResult.Success) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }
                // The TIC range can include scans of other segments or events, so only scans whose
                // segment and event both match are used.
                if (segment != eventInfo.Segment || eventNo != eventInfo.Event) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                // Retention times are integers divided by 60000 to give minutes, so 90000 becomes
                // 1.5.
                double retMin = retTime / 60000.0;
                if (!target.ContainsTime(retMin)) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                MassSpectrumObject massSpec;
                result = dataObj.MS.Spectrum.GetMSSpectrumByScan(out massSpec, scan, true);
                if (result != IoModuleResult.Success || massSpec == null) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                // Profile peaks are used when present; centroid peaks are used only when the
                // profile list is null or empty.
                List<MassSpecMzObject> peaks = massSpec.ProfileList;
                if (peaks == null || peaks.Count == 0) {
                    peaks = massSpec.CentroidList;
                }
                if (peaks == null || peaks.Count == 0) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                // A scan with no peak inside the window still adds a point with intensity 0, so
                // every qualifying scan contributes exactly one point.
                double intensity = ExtractXicIntensityInRange(peaks, lowMzRaw, highMzRaw, true);
                basePeakPoints.Add(new SeriesPoint { X = retMin, Y = intensity });

                if (scan == uint.MaxValue) {
                    break;
                }
            }

            return basePeakPoints.Count > 0 ? IoModuleResult.Success : IoModuleResult.FAILURE;
        }

        /// <summary>
        /// True on the first event that IsQtflEvent accepts; an empty list gives false.
        /// </summary>
        private static bool ContainsQtflEvent(List<MassEventInfo> eventInfoList) {
            foreach (MassEventInfo eventInfo in eventInfoList) {
                if (IsQtflEvent(eventInfo)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the first Qtfl event that matches polarity and level: MS/MS when the target has
        /// a product m/z, MS otherwise. Next comes the first Qtfl event matching polarity. An
        /// unrecognised polarity string normalises to empty and matches every event. A recognised
        /// polarity with no matching event returns null.
        /// </summary>
        private static MassEventInfo FindQtflEventForTarget(List<MassEventInfo> eventInfoList, XicTarget target) {
            bool wantsProductIon = target != null && target.HasProductMz;
            string targetPolarity = NormalizePolarity(target == null ? "" : target.Polarity);
            MassEventInfo firstPolarityMatch = null;

            foreach (MassEventInfo eventInfo in eventInfoList) {
                if (!IsQtflEvent(eventInfo) || !MatchesPolarity(eventInfo, target == null ? "" : target.Polarity)) {
                    continue;
                }
                if (firstPolarityMatch == null) {
                    firstPolarityMatch = eventInfo;
                }
                if (wantsProductIon && IsQtflMsMsEvent(eventInfo)) {
                    return eventInfo;
                }
                if (!wantsProductIon && IsQtflMsEvent(eventInfo)) {
                    return eventInfo;
                }
            }

            if (firstPolarityMatch != null) {
                return firstPolarityMatch;
            }
            if (targetPolarity.Length > 0) {
                return null;
            }

            foreach (MassEventInfo eventInfo in eventInfoList) {
                if (IsQtflEvent(eventInfo)) {
                    return eventInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches "Qtfl" anywhere in the enum name of AnalysisMode, ignoring case. A null event
        /// gives false.
        /// </summary>
        private static bool IsQtflEvent(MassEventInfo eventInfo) {
            if (eventInfo == null) {
                return false;
            }
            return (eventInfo.AnalysisMode.ToString() ?? "").IndexOf("Qtfl", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The name must contain "QtflMs" and must not contain "MsMs", so a mode whose name holds
        /// both counts only as MS/MS.
        /// </summary>
        private static bool IsQtflMsEvent(MassEventInfo eventInfo) {
            string mode = eventInfo == null ? "" : eventInfo.AnalysisMode.ToString();
            return mode.IndexOf("QtflMs", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   mode.IndexOf("MsMs", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Any Qtfl mode whose name contains "MsMs", ignoring case, counts as MS/MS.
        /// </summary>
        private static bool IsQtflMsMsEvent(MassEventInfo eventInfo) {
            string mode = eventInfo == null ? "" : eventInfo.AnalysisMode.ToString();
            return mode.IndexOf("Qtfl", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   mode.IndexOf("MsMs", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An empty or unrecognised polarity matches every event. "-" requires "neg" in the
        /// lowercased polarity name, and "+" requires "pos".
        /// </summary>
        private static bool MatchesPolarity(MassEventInfo eventInfo, string polarity) {
            string expected = NormalizePolarity(polarity);
            if (expected.Length == 0) {
                return true;
            }

            string actual = eventInfo == null ? "" : eventInfo.Polarity.ToString().ToLowerInvariant();
            if (expected == "-") {
                return actual.Contains("neg");
            }
            return expected != "+" || actual.Contains("pos");
        }

        /// <summary>
        /// Pairs retention times and intensities up to the shorter of the two lists, converts times
        /// to minutes and drops points outside the target window. It returns null when the lists
        /// are missing or empty, or when no point survives the window.
        /// </summary>
        private CompoundData CreateQtflXicCompoundData(MassChromatogramObject massChrom, XicTarget target, MassEventInfo eventInfo, short compId) {
            if (massChrom == null || massChrom.RetTimeList == null || massChrom.ChromIntList == null || target == null) {
                return null;
            }

            int count = Math.Min(massChrom.RetTimeList.Length, massChrom.ChromIntList.Length);
            if (count <= 0) {
                return null;
            }

            List<SeriesPoint> points = new List<SeriesPoint>();
            for (int i = 0; i < count; i++) {
                double retMin = massChrom.RetTimeList[i] / 60000.0;
                if (!target.ContainsTime(retMin)) {
                    continue;
                }
                points.Add(new SeriesPoint {
                    X = retMin,
                    Y = massChrom.ChromIntList[i]
                });
            }

            return CreateQtflXicCompoundDataFromPoints(points, target, eventInfo, compId);
        }

        /// <summary>
        /// Builds an entry only from a non-empty list. The display name is the trimmed target name,
        /// or "XIC " plus the extraction m/z when the name is blank. The comment records m/z,
        /// normalised ppm, event number, analysis mode and any recognised polarity. Q1 holds the
        /// precursor m/z and Q3 the product m/z or an empty string. Comment receives the display
        /// part before "##".
        /// </summary>
        private CompoundData CreateQtflXicCompoundDataFromPoints(List<SeriesPoint> points, XicTarget target, MassEventInfo eventInfo, short compId) {
            if (points == null || points.Count == 0) {
                return null;
            }

            string displayName = string.IsNullOrWhiteSpace(target.Name)
                ? "XIC " + FormatXicMass(target.ExtractionMz)
                : target.Name.Trim();
            string comment = "Shimadzu QTOF XIC m/z=" + FormatXicMass(target.ExtractionMz) +
                             " ppm=" + NormalizeQtflPpm(target.Ppm).ToString("0.###", CultureInfo.InvariantCulture) +
                             " Event=" + eventInfo.Event.ToString(CultureInfo.InvariantCulture) +
                             " " + eventInfo.AnalysisMode.ToString();
            string polarity = NormalizePolarity(target.Polarity);
            if (polarity.Length > 0) {
                comment += " " + polarity;
            }
            string nameWithComment = displayName + "##" + comment;

            return new CompoundData(new Compound(nameWithComment, compId - 1)) {
                SeriesPoints = points.ToArray(),
                Q1 = FormatXicMass(target.PrecursorMz),
                Q2 = "",
                Q3 = target.HasProductMz ? FormatXicMass(target.Mz2) : "",
                Comment = ExtractCompoundDisplayName(nameWithComment),
                Comment2 = ""
            };
        }

        /// <summary>
        /// Converts m/z to integer units of 1/10000, rounding halves away from zero; 123.45678
        /// becomes 1234568. Non-finite or non-positive input returns 0, and results beyond int
        /// range are capped at int.MaxValue.
        /// </summary>
        private static int ToLcdRawMz(double mz) {
            if (!IsFinite(mz) || mz <= 0.0) {
                return 0;
            }
            double raw = Math.Round(mz * 10000.0, MidpointRounding.AwayFromZero);
            if (raw > int.MaxValue) {
                return int.MaxValue;
            }
            return (int)raw;
        }

        /// <summary>
        /// Returns ppm in tenths, clamped to 1 through short.MaxValue. NaN becomes the default 10
        /// ppm, sent as 100. 0.04 ppm rounds to 0 and is raised to 1, while 0.05 ppm rounds away
        /// from zero to 1.
        /// </summary>
        private static short ToQtflPpm(double ppm) {
            double raw = Math.Round(NormalizeQtflPpm(ppm) * QtflPpmScale, MidpointRounding.AwayFromZero);
            if (raw < 1.0) {
                return 1;
            }
            if (raw > short.MaxValue) {
                return short.MaxValue;
            }
            return (short)raw;
        }

        /// <summary>
        /// Non-finite, zero or negative ppm values become DefaultPpmTolerance; any other value
        /// passes through unchanged.
        /// </summary>
        private static double NormalizeQtflPpm(double ppm) {
            if (!IsFinite(ppm) || ppm <= 0.0) {
                return DefaultPpmTolerance;
            }
            return ppm;
        }

        /// <summary>
        /// A blank path, a missing file or any exception during reading yields an empty list, which
        /// every caller treats as having no XIC targets.
        /// </summary>
        private static List<XicTarget> ReadConfiguredXicTargets() {
            try {
                string sheetPath = AppConfig.GetXicSheetPathForExtraction();
                if (string.IsNullOrWhiteSpace(sheetPath) || !File.Exists(sheetPath)) {
                    return new List<XicTarget>();
                }
                return ReadXicTargetsFromCsv(sheetPath);
            } catch {
                return new List<XicTarget>();
            }
        }

        /// <summary>
        /// The first line is the header. Each field is looked up through a list of header aliases,
        /// tried in order. A row is kept only when it yields a positive, finite extraction m/z, and
        /// blank lines are skipped.
        /// </summary>
        private static List<XicTarget> ReadXicTargetsFromCsv(string path) {
            List<XicTarget> targets = new List<XicTarget>();
            string[] lines = ReadCsvLines(path);
            if (lines == null || lines.Length == 0) {
                return targets;
            }

            Dictionary<string, int> columns = BuildHeaderMap(ParseCsvLine(lines[0]));
            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++) {
                if (string.IsNullOrWhiteSpace(lines[lineIndex])) {
                    continue;
                }

                List<string> fields = ParseCsvLine(lines[lineIndex]);
                string name = GetCsvField(fields, columns, "targetname", "name", "compound");
                string mzText = GetCsvField(fields, columns, "mz", "mass", "q1", "q1mz", "ms1mz", "ms1m/z", "precursormz", "precursor", "exactmass");
                string referenceMzText = GetCsvField(fields, columns, "mzref", "reference", "referencemz");
                string mz2Text = GetCsvField(fields, columns, "mz2", "q3", "q3mz", "ms2mz", "ms2m/z", "productmz", "product", "fragmentmz", "fragment");
                string polarity = GetCsvField(fields, columns, "polarity", "ionpolarity");
                string molecularFormula = GetCsvField(fields, columns, "molecularformula", "molecular_formula", "formula");
                string precursorIon = GetCsvField(fields, columns, "precursorion", "precursor_ion", "adduct", "ion");

                double mz = ReadDouble(mzText, double.NaN);
                // mz and polarity are passed by reference, so the formula and adduct columns can
                // replace the values read from the m/z and polarity columns.
                XicSheetUtility.TryResolveMzAndPolarity(molecularFormula, precursorIon, ref mz, ref polarity);

                double referenceMz = ReadDouble(referenceMzText, double.NaN);
                double mz2 = ReadDouble(mz2Text, double.NaN);
                // Precursor m/z falls back to the reference column, and extraction m/z prefers the
                // product column. With only a reference of 250, both are 250. With only a product
                // of 120, the precursor stays NaN, the extraction m/z is 120, and Mz is stored as
                // 120.
                double precursorMz = IsFinite(mz) && mz > 0.0 ? mz : referenceMz;
                double extractionMz = precursorMz;
                if (IsFinite(mz2) && mz2 > 0.0) {
                    extractionMz = mz2;
                }
                if (!IsFinite(extractionMz) || extractionMz <= 0) {
                    continue;
                }

                // A blank or unparsable ppm becomes 10. Zero, negative or NaN values are replaced
                // by 10 when the target is built.
                double ppm = ReadDouble(GetCsvField(fields, columns, "ppm", "toleranceppm"), DefaultPpmTolerance);
                double toleranceDa = ReadDouble(GetCsvField(fields, columns, "da", "toleranceda", "masswindowda", "masswindow"), double.NaN);
                // Missing bounds become infinities, which ContainsTime treats as open. Reversed
                // finite bounds are swapped, so start 5 with end 2 becomes the window 2 to 5.
                double start = ReadDouble(GetCsvField(fields, columns, "start", "starttime", "start_time", "timefrom", "from"), double.NegativeInfinity);
                double end = ReadDouble(GetCsvField(fields, columns, "end", "endtime", "end_time", "timeto", "to"), double.PositiveInfinity);
                if (IsFinite(start) && IsFinite(end) && start > end) {
                    double tmp = start;
                    start = end;
                    end = tmp;
                }

                // Rows without a name are labelled from the extraction m/z in invariant "G"
                // format, such as "XIC 301.1234".
                if (string.IsNullOrWhiteSpace(name)) {
                    name = "XIC " + extractionMz.ToString("G", CultureInfo.InvariantCulture);
                }

                targets.Add(new XicTarget {
                    Name = name.Trim(),
                    Polarity = polarity,
                    Mz = IsFinite(precursorMz) ? precursorMz : extractionMz,
                    MzRef = IsFinite(referenceMz) ? referenceMz : double.NaN,
                    Mz2 = IsFinite(mz2) ? mz2 : double.NaN,
                    Ppm = ppm > 0 ? ppm : DefaultPpmTolerance,
                    ToleranceDa = IsFinite(toleranceDa) && toleranceDa > 0 ? toleranceDa : double.NaN,
                    Start = start,
                    End = end
                });
            }

            return targets;
        }

        /// <summary>
        /// The strict UTF-8 decoder throws on invalid bytes, and the whole file is then read again
        /// with code page 932. Other I/O errors propagate to ReadConfiguredXicTargets, which
        /// returns an empty list.
        /// </summary>
        private static string[] ReadCsvLines(string path) {
            try {
                return File.ReadAllLines(path, new UTF8Encoding(false, true));
            } catch (DecoderFallbackException) {
                return File.ReadAllLines(path, Encoding.GetEncoding(932));
            }
        }

        /// <summary>
        /// Keys are normalised and compared ignoring case. When two headers normalise to the same
        /// key, such as "Start Time" and "start_time", the first column keeps the key.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderMap(List<string> header) {
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Count; i++) {
                string key = NormalizeHeader(header[i]);
                if (!map.ContainsKey(key)) {
                    map.Add(key, i);
                }
            }
            return map;
        }

        /// <summary>
        /// Returns the trimmed value of the first alias whose column exists in the header and in
        /// this row. A present but empty column returns "" at once, and later aliases are not
        /// tried. A row shorter than the header simply fails that alias.
        /// </summary>
        private static string GetCsvField(List<string> fields, Dictionary<string, int> columns, params string[] names) {
            foreach (string name in names) {
                int index;
                if (columns.TryGetValue(NormalizeHeader(name), out index) && index >= 0 && index < fields.Count) {
                    return (fields[index] ?? "").Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Lowercases and keeps letters and digits only, so "MS1 m/z" and "ms1m/z" both become
        /// "ms1mz". A null value gives "".
        /// </summary>
        private static string NormalizeHeader(string value) {
            if (value == null) {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            string normalized = value.Trim().ToLowerInvariant();
            for (int i = 0; i < normalized.Length; i++) {
                char ch = normalized[i];
                if (char.IsLetterOrDigit(ch)) {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on commas outside quotes and drops the quote characters themselves; a doubled
        /// quote inside quotes yields one quote. For example, a,"b,c","d""e" gives a, b,c and d"e.
        /// A null or empty line returns one empty field. Fields cannot span lines because the file
        /// is already split into lines.
        /// </summary>
        private static List<string> ParseCsvLine(string line) {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < (line ?? "").Length; i++) {
                char ch = line[i];
                if (ch == '"') {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') {
                        current.Append('"');
                        i++;
                    } else {
                        inQuotes = !inQuotes;
                    }
                } else if (ch == ',' && !inQuotes) {
                    values.Add(current.ToString());
                    current.Length = 0;
                } else {
                    current.Append(ch);
                }
            }
            values.Add(current.ToString());
            return values;
        }

        /// <summary>
        /// Tries the invariant culture first and then the current culture. "1.5" parses everywhere,
        /// while "1,5" fails invariant parsing because thousands separators are not allowed and
        /// then parses as 1.5 under a comma-decimal culture. Blank or unparsable text returns the
        /// fallback.
        /// </summary>
        private static double ReadDouble(string value, double fallback) {
            double parsed;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)) {
                return parsed;
            }
            return fallback;
        }

        /// <summary>
        /// Returns an empty string for non-finite or non-positive values, otherwise the invariant
        /// "G" text of the value.
        /// </summary>
        private static string FormatXicMass(double value) {
            if (!IsFinite(value) || value <= 0) {
                return "";
            }
            return value.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the listed spellings are recognised, ignoring case; every other value, including
        /// null, maps to "".
        /// </summary>
        private static string NormalizePolarity(string polarity) {
            string text = (polarity ?? "").Trim();
            if (text.Length == 0) {
                return "";
            }
            string lower = text.ToLowerInvariant();
            if (lower == "+" || lower == "pos" || lower == "positive" || lower == "p") {
                return "+";
            }
            if (lower == "-" || lower == "neg" || lower == "negative" || lower == "n") {
                return "-";
            }
            return "";
        }

        private static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Sums the TIC of every event at identical integer retention times, so 50 and 30 at 1000
        /// ms in two events become 80. The sorted dictionary orders points by time. Returns null
        /// when the event list cannot be read, when no event yields data, and on any exception.
        /// </summary>
        private CompoundData ReadTicCompoundData(DataObject dataObj, short compId) {
            try {
                List<MassEventInfo> eventInfoList;
                if (dataObj.MS.Parameters.GetEventInfo(out eventInfoList) != IoModuleResult.Success ||
                    eventInfoList == null || eventInfoList.Count == 0) {
                    return null;
                }

                SortedDictionary<int, double> ticMap = new SortedDictionary<int, double>();
                int usedEventCount = 0;
                foreach (MassEventInfo eventInfo in eventInfoList) {
                    MassChromatogramObject ticChrom;
                    IoModuleResult result = dataObj.MS.Chromatogram.GetTICChromatogram(
                        out ticChrom, eventInfo.Segment, eventInfo.Event);
                    if (result != IoModuleResult.Success || ticChrom == null ||
                        ticChrom.RetTimeList == null || ticChrom.ChromIntList == null) {
                        continue;
                    }

                    int count = Math.Min(ticChrom.RetTimeList.Length, ticChrom.ChromIntList.Length);
                    if (count <= 0) {
                        continue;
                    }

                    for (int i = 0; i < count; i++) {
                        int retTime = ticChrom.RetTimeList[i];
                        double intensity = ticChrom.ChromIntList[i];
                        double prevIntensity;
                        if (ticMap.TryGetValue(retTime, out prevIntensity)) {
                            ticMap[retTime] = prevIntensity + intensity;
                        } else {
                            ticMap.Add(retTime, intensity);
                        }
                    }
                    usedEventCount++;
                }

                if (ticMap.Count == 0) {
                    return null;
                }

                SeriesPoint[] points = new SeriesPoint[ticMap.Count];
                int index = 0;
                foreach (KeyValuePair<int, double> pair in ticMap) {
                    points[index] = new SeriesPoint();
                    points[index].X = pair.Key / 60000.0;
                    points[index].Y = pair.Value;
                    index++;
                }

                string name = "Total Ion Chromatogram";
                // Counts only events that contributed at least one point, so the name gains "
                // Events=n" only when two or more did.
                if (usedEventCount > 1) {
                    name += " Events=" + usedEventCount.ToString();
                }
                string nameWithComment = "TIC##" + name;

                return new CompoundData(new Compound(nameWithComment, compId - 1)) {
                    SeriesPoints = points,
                    Comment = ExtractCompoundDisplayName(nameWithComment),
                    Comment2 = ""
                };
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadTicCompoundData():" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads three pressure sources in a fixed order and keeps a trace only when no earlier
        /// trace has the same series. Earlier sources therefore win, and kept entries are given
        /// consecutive IDs from firstCompId. Any exception yields an empty list.
        /// </summary>
        private List<CompoundData> ReadPumpPressureCompoundData(DataObject dataObj, short firstCompId) {
            try {
                List<CompoundData> compoundDatas = new List<CompoundData>();
                short nextCompId = firstCompId;

                AddUniquePumpPressureCompounds(compoundDatas, ReadPumpPressureFromParameterIds(dataObj, nextCompId), ref nextCompId);
                AddUniquePumpPressureCompounds(compoundDatas, ReadPumpPressureFromDataItems(dataObj, nextCompId), ref nextCompId);
                AddUniquePumpPressureCompounds(compoundDatas, ReadPumpPressureFromStatusTrace(dataObj, nextCompId), ref nextCompId);
                return compoundDatas;
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadPumpPressureCompoundData():" + ex.Message);
                return new List<CompoundData>();
            }
        }

        /// <summary>
        /// Scans every chromatogram parameter ID that passes the pressure keyword test. IDs are
        /// local to this list and are reassigned by AddUniquePumpPressureCompounds.
        /// </summary>
        private List<CompoundData> ReadPumpPressureFromParameterIds(DataObject dataObj, short firstCompId) {
            List<CompoundData> compoundDatas = new List<CompoundData>();
            List<ChromatogramParameterId> parameterIds;
            if (dataObj.LSSData.LSSDetChInfo.GetChromatogramParameterIDList(out parameterIds) != IoModuleResult.Success ||
                parameterIds == null) {
                return compoundDatas;
            }

            short compId = firstCompId;
            foreach (ChromatogramParameterId parameterId in parameterIds) {
                if (!LooksLikePumpPressure(parameterId)) {
                    continue;
                }

                LSSChromatogramObject chromatogram;
                if (dataObj.LSSData.LSSChromatogram.GetLSSChromatogramFromParameterID(out chromatogram, parameterId) != IoModuleResult.Success ||
                    chromatogram == null) {
                    continue;
                }

                CompoundData compoundData = CreateLssCompoundData(chromatogram, GeneratePumpPressureName(chromatogram, parameterId, null), compId);
                if (compoundData != null) {
                    compoundDatas.Add(compoundData);
                    compId++;
                }
            }
            return compoundDatas;
        }

        /// <summary>
        /// Considers only items of the Chromatogram kind that pass the keyword test. Each item is
        /// tried by its conventional channel ID first and then by its raw data channel.
        /// </summary>
        private List<CompoundData> ReadPumpPressureFromDataItems(DataObject dataObj, short firstCompId) {
            List<CompoundData> compoundDatas = new List<CompoundData>();
            List<LSSDataItemInfo> items;
            if (dataObj.LSSData.LSSDetChInfo.GetLSSDataItemInfo(out items) != IoModuleResult.Success || items == null) {
                return compoundDatas;
            }

            short compId = firstCompId;
            foreach (LSSDataItemInfo item in items) {
                if (item == null || item.DataKind != LSSChromagtogramKind.Chromatogram || !LooksLikePumpPressure(item)) {
                    continue;
                }

                LSSChromatogramObject chromatogram;
                if (!TryReadLssChromatogramByChannelNumber(dataObj, item.ConventionalChannelID, out chromatogram) &&
                    !TryReadLssChromatogramByChannelNumber(dataObj, item.RawDataChannel, out chromatogram)) {
                    continue;
                }

                CompoundData compoundData = CreateLssCompoundData(chromatogram, GeneratePumpPressureName(chromatogram, null, item), compId);
                if (compoundData != null) {
                    compoundDatas.Add(compoundData);
                    compId++;
                }
            }
            return compoundDatas;
        }

        /// <summary>
        /// Creates the raw data object by reflection, connects it to dataObj and loads raw info and
        /// status. It temporarily stores the status-log array in the chromatogram-status field so
        /// LoadChromatogramSub reads status-log channels. The finally block restores the previous
        /// value even after an exception. Errors are logged, and traces built before them are kept.
        /// </summary>
        private List<CompoundData> ReadPumpPressureFromStatusTrace(DataObject dataObj, short firstCompId) {
            List<CompoundData> compoundDatas = new List<CompoundData>();
            object raw = null;
            FieldInfo chromatogramStatusField = null;
            object oldChromStatus = null;

            try {
                Assembly dataAssembly = dataObj.GetType().Assembly;
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                Type rawType = dataAssembly.GetType("Shimadzu.LabSolutions.IO.LSSRawData.LCGCRawDataObject");
                if (rawType == null) {
                    return compoundDatas;
                }

                object cgoData = Activator.CreateInstance(rawType);
                MethodInfo connect = rawType.GetMethod("ConnectFileObj", flags);
                MethodInfo getRaw = rawType.GetMethod("GetLSSRawDataAccess", flags);
                if (cgoData == null || connect == null || getRaw == null) {
                    return compoundDatas;
                }

                connect.Invoke(cgoData, new object[] { dataObj });
                raw = getRaw.Invoke(cgoData, null);
                if (raw == null) {
                    return compoundDatas;
                }

                Type rawAccessType = raw.GetType();
                if (!InvokeIoModuleMethod(raw, "LoadRawDataInfo", flags) ||
                    !InvokeIoModuleMethod(raw, "LoadStatus", flags)) {
                    return compoundDatas;
                }

                FieldInfo statusLogField = rawAccessType.GetField("_StatusLogStausArray", flags);
                FieldInfo rawDataItemField = rawAccessType.GetField("_GUD2DDataItem", flags);
                chromatogramStatusField = rawAccessType.GetField("_ChromatogramStatusArray", flags);
                MethodInfo loadChromatogramSub = rawAccessType.GetMethod("LoadChromatogramSub", flags);
                if (statusLogField == null || rawDataItemField == null || chromatogramStatusField == null || loadChromatogramSub == null) {
                    return compoundDatas;
                }

                Array statusArray = statusLogField.GetValue(raw) as Array;
                object rawDataItems = rawDataItemField.GetValue(raw);
                if (statusArray == null || statusArray.Length == 0 || rawDataItems == null) {
                    return compoundDatas;
                }
                // The previous value is saved before the swap so the finally block can put it
                // back.
                oldChromStatus = chromatogramStatusField.GetValue(raw);
                chromatogramStatusField.SetValue(raw, statusArray);

                int itemCount = GetIntProperty(rawDataItems, "Count");
                short compId = firstCompId;
                for (int i = 0; i < itemCount; i++) {
                    object item = GetIndexedItem(rawDataItems, i, flags);
                    // Keeps only StatusLog items that pass the pressure keyword test and do not
                    // look like a degasser channel.
                    if (item == null || GetPropertyText(item, "DataKind") != "StatusLog" ||
                        !LooksLikePumpPressure(item) || LooksLikeDegasser(item)) {
                        continue;
                    }

                    short rawChannel = GetInt16Property(item, "RawDataChannel");
                    short convChannel = GetInt16Property(item, "ConventionalChannelID");
                    short dataType = GetInt16Property(item, "DataType");
                    // The raw channel must be positive because ApplyStatusTraceScale uses it as a
                    // 1-based index into the status array.
                    if (rawChannel <= 0) {
                        continue;
                    }

                    // The last element is the out parameter of LoadChromatogramSub. Reflection
                    // writes out values back into the argument array, which is why the trace is
                    // read from args[5] after the call.
                    object[] args = new object[] { "StatusLog Ch" + rawChannel.ToString(), rawChannel, convChannel, (short)1, dataType, null };
                    object loadResult = loadChromatogramSub.Invoke(raw, args);
                    if (!IsIoModuleSuccess(loadResult)) {
                        continue;
                    }

                    LSSChromatogramObject statusTrace = args[5] as LSSChromatogramObject;
                    if (statusTrace == null || statusTrace.ChromList == null || statusTrace.ChromList.Count == 0) {
                        continue;
                    }

                    // Scaling changes the trace's values in place and must come before
                    // CreateLssCompoundData copies them into points.
                    ApplyStatusTraceScale(statusTrace, statusArray, rawChannel);
                    CompoundData compoundData = CreateLssCompoundData(statusTrace, GeneratePumpPressureName(statusTrace, null, null, item), compId);
                    if (compoundData != null) {
                        compoundDatas.Add(compoundData);
                        compId++;
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadPumpPressureFromStatusTrace():" + ex.Message);
            } finally {
                if (raw != null && chromatogramStatusField != null) {
                    try {
                        chromatogramStatusField.SetValue(raw, oldChromStatus);
                    } catch {
                    }
                }
            }

            return compoundDatas;
        }

        /// <summary>
        /// Skips null or empty series and any series matching one already kept. Each kept entry is
        /// rebuilt with nextCompId, which advances through the ref argument so the next source
        /// continues the numbering.
        /// </summary>
        private void AddUniquePumpPressureCompounds(List<CompoundData> destination, IEnumerable<CompoundData> source, ref short nextCompId) {
            if (destination == null || source == null) {
                return;
            }

            foreach (CompoundData candidate in source) {
                if (candidate == null || candidate.SeriesPoints == null || candidate.SeriesPoints.Length == 0) {
                    continue;
                }
                if (ContainsSamePumpPressureSeries(destination, candidate)) {
                    continue;
                }

                destination.Add(ReindexCompoundData(candidate, nextCompId));
                nextCompId = (short)(nextCompId + 1);
            }
        }

        /// <summary>
        /// The new entry's name comes from the source Compound's name, then the source Name, then a
        /// fixed default. Only the SeriesPoints array reference and Name are carried over, so both
        /// entries share one point array.
        /// </summary>
        private CompoundData ReindexCompoundData(CompoundData source, short compId) {
            string comment = "Pump pressure##LCD Pump pressure";
            if (source != null && source.Compound != null && !string.IsNullOrWhiteSpace(source.Compound.Name)) {
                comment = source.Compound.Name;
            } else if (source != null && !string.IsNullOrWhiteSpace(source.Name)) {
                comment = source.Name;
            }

            CompoundData data = new CompoundData(new Compound(comment, compId - 1));
            if (source != null) {
                data.SeriesPoints = source.SeriesPoints;
                data.Name = source.Name;
            }
            return data;
        }

        private bool ContainsSamePumpPressureSeries(List<CompoundData> compounds, CompoundData candidate) {
            if (compounds == null || candidate == null) {
                return false;
            }

            foreach (CompoundData existing in compounds) {
                if (HasSamePumpPressureSeries(existing, candidate)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two series match when their lengths are equal and their first, middle and last points
        /// are nearly equal. Length 5 checks indices 0, 2 and 4; length 1 checks index 0 three
        /// times. An empty left series never matches.
        /// </summary>
        private bool HasSamePumpPressureSeries(CompoundData left, CompoundData right) {
            if (left == null || right == null ||
                left.SeriesPoints == null || right.SeriesPoints == null ||
                left.SeriesPoints.Length == 0 ||
                left.SeriesPoints.Length != right.SeriesPoints.Length) {
                return false;
            }

            int lastIndex = left.SeriesPoints.Length - 1;
            int middleIndex = left.SeriesPoints.Length / 2;
            return HasSamePoint(left.SeriesPoints[0], right.SeriesPoints[0]) &&
                   HasSamePoint(left.SeriesPoints[middleIndex], right.SeriesPoints[middleIndex]) &&
                   HasSamePoint(left.SeriesPoints[lastIndex], right.SeriesPoints[lastIndex]);
        }

        private bool HasSamePoint(SeriesPoint left, SeriesPoint right) {
            return NearlyEqual(left.X, right.X) && NearlyEqual(left.Y, right.Y);
        }

        /// <summary>
        /// The tolerance is 1e-9 times the larger magnitude, but never less than 1e-9. For 1000
        /// against 1000.0000005 the difference of 5e-7 is within 1e-6, so the values count as
        /// equal.
        /// </summary>
        private bool NearlyEqual(double left, double right) {
            double scale = Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right)));
            return Math.Abs(left - right) <= scale * 1e-9;
        }

        /// <summary>
        /// Non-positive channel numbers are rejected without calling the library. A chromatogram
        /// counts only when it exists and has at least one value.
        /// </summary>
        private bool TryReadLssChromatogramByChannelNumber(DataObject dataObj, short channelNumber, out LSSChromatogramObject chromatogram) {
            chromatogram = null;
            if (channelNumber <= 0) {
                return false;
            }

            return dataObj.LSSData.LSSChromatogram.GetLSSChromatogramByChannelNumber(out chromatogram, channelNumber) == IoModuleResult.Success &&
                   chromatogram != null &&
                   chromatogram.ChromList != null &&
                   chromatogram.ChromList.Count > 0;
        }

        /// <summary>
        /// Walks the events in order. A Q3Scan event with configured targets that yields XICs uses
        /// those in place of its full-range chromatogram. Every other event is read over its full
        /// mass range and named from the compound table or the event comment. Exceptions are
        /// logged, and entries added before them stay.
        /// </summary>
        private void ReadMassChromatograms(DataObject dataObj, List<CompoundData> data, short firstCompId) {
            try {
                List<MassEventInfo> eventInfoList;
                if (dataObj.MS.Parameters.GetEventInfo(out eventInfoList) != IoModuleResult.Success || eventInfoList == null) {
                    return;
                }

                short compId = firstCompId;
                List<XicTarget> configuredTargets = ReadConfiguredXicTargets();
                Dictionary<int, string> eventCommentNameByEvent = ReadMassEventCommentNames(dataObj);
                // Both dictionaries persist across the loop, keyed by event number. Later unnamed
                // chromatograms of an already named event number get "_qual" suffixes in order.
                Dictionary<int, string> previousNameByEvent = new Dictionary<int, string>();
                Dictionary<int, int> qualIndexByEvent = new Dictionary<int, int>();
                foreach (MassEventInfo eventInfo in eventInfoList) {
                    if (IsQ3ScanEvent(eventInfo) &&
                        TryReadQ3ScanXicChromatograms(dataObj, eventInfo, configuredTargets, data, ref compId)) {
                        continue;
                    }

                    int startRaw = 0;
                    int endRaw = 0;
                    // The return value is not checked; if the call leaves the values unchanged
                    // they stay 0.
                    dataObj.MS.Parameters.GetMassRawRange(ref startRaw, ref endRaw, eventInfo.Segment, eventInfo.Event);

                    MzTransition transition = new MzTransition();
                    transition.Segment = eventInfo.Segment;
                    transition.Event = eventInfo.Event;
                    transition.StartMass = eventInfo.StartMz;
                    transition.StartMassRaw = startRaw;
                    transition.EndMass = eventInfo.EndMz;
                    transition.EndMassRaw = endRaw;
                    transition.Channel = eventInfo.Channel;

                    MassCompoundResults massResult;
                    // The result code is ignored, and a null massResult is handled by
                    // ReadConpoundData.
                    dataObj.Quantitative.MS.GetCompoundTableAndResult(out massResult, eventInfo);

                    MassChromatogramObject massChrom;
                    if (dataObj.MS.Chromatogram.GetChromatogrambyEvent(out massChrom, transition, true, false) == IoModuleResult.Success &&
                        massChrom != null) {
                        CompoundData compoundData = ReadConpoundData(
                            massChrom,
                            eventInfo,
                            massResult,
                            compId,
                            eventCommentNameByEvent,
                            previousNameByEvent,
                            qualIndexByEvent);
                        if (compoundData != null) {
                            data.Add(compoundData);
                            compId++;
                        }
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadMassChromatograms():" + ex.Message);
            }
        }

        /// <summary>
        /// Requires the enum name to equal "Q3Scan" exactly, ignoring case, rather than just
        /// contain it.
        /// </summary>
        private static bool IsQ3ScanEvent(MassEventInfo eventInfo) {
            return eventInfo != null &&
                   string.Equals(eventInfo.AnalysisMode.ToString(), "Q3Scan", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the targets that match the event's polarity and have a precursor inside the
        /// event's mass range. It walks the event's scans once and adds one point per scan to every
        /// target whose time window contains that scan. Returns true when at least one entry was
        /// added; false makes the caller read the event's full-range chromatogram instead.
        /// </summary>
        private bool TryReadQ3ScanXicChromatograms(DataObject dataObj, MassEventInfo eventInfo, List<XicTarget> configuredTargets, List<CompoundData> data, ref short compId) {
            if (dataObj == null || eventInfo == null || configuredTargets == null || configuredTargets.Count == 0 || data == null) {
                return false;
            }

            int eventMassMin = Math.Min(eventInfo.StartMz, eventInfo.EndMz);
            int eventMassMax = Math.Max(eventInfo.StartMz, eventInfo.EndMz);
            // StartMz and EndMz are compared with raw precursor values, so they share the 1/10000
            // scale. With a range of 1000000 to 10000000, a 1500.0 target (raw 15000000) is
            // dropped. A non-positive lower bound turns the range filter off.
            bool hasEventMassRange = eventMassMin > 0 && eventMassMax >= eventMassMin;

            List<Q3ScanXicAccumulator> accumulators = new List<Q3ScanXicAccumulator>();
            foreach (XicTarget target in configuredTargets) {
                if (target == null || !MatchesPolarity(eventInfo, target.Polarity)) {
                    continue;
                }

                if (!IsFinite(target.PrecursorMz) || target.PrecursorMz <= 0) {
                    continue;
                }

                int precursorRaw = ToLcdRawMz(target.PrecursorMz);
                if (hasEventMassRange && (precursorRaw < eventMassMin || precursorRaw > eventMassMax)) {
                    continue;
                }

                accumulators.Add(new Q3ScanXicAccumulator {
                    Target = target,
                    Points = new List<SeriesPoint>()
                });
            }

            if (accumulators.Count == 0) {
                return false;
            }

            MassChromatogramObject ticChrom;
            IoModuleResult result = dataObj.MS.Chromatogram.GetTICChromatogram(out ticChrom, eventInfo.Segment, eventInfo.Event);
            if (result != IoModuleResult.Success || ticChrom == null || ticChrom.EndPoint < ticChrom.StartPoint) {
                return false;
            }

            bool useBasePeak = AppConfig.GetXicBasePeakEnabled();
            for (uint scan = ticChrom.StartPoint; scan <= ticChrom.EndPoint; scan++) {
                int retTime;
                int externalValue;
                int bpIntensity;
                uint dataPt;
                Polarities polarity;
                int segment;
                int eventNo;
                result = dataObj.MS.Spectrum.GetMSSpectrumInfo(
                    scan, out retTime, out externalValue, out bpIntensity, out dataPt, out polarity, out segment, out eventNo);
                // Scans belonging to other segments or events are skipped, with the same
                // wrap-around guard at uint.MaxValue.
                if (result != IoModuleResult.Success || segment != eventInfo.Segment || eventNo != eventInfo.Event) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                MassSpectrumObject massSpec;
                result = dataObj.MS.Spectrum.GetMSSpectrumByScan(out massSpec, scan, true);
                if (result != IoModuleResult.Success || massSpec == null) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                List<MassSpecMzObject> peaks = massSpec.ProfileList;
                if (peaks == null || peaks.Count == 0) {
                    peaks = massSpec.CentroidList;
                }
                if (peaks == null || peaks.Count == 0) {
                    if (scan == uint.MaxValue) {
                        break;
                    }
                    continue;
                }

                double retMin = retTime / 60000.0;
                foreach (Q3ScanXicAccumulator accumulator in accumulators) {
                    if (!accumulator.Target.ContainsTime(retMin)) {
                        continue;
                    }

                    // The centre and half-width depend only on the target, so every scan uses the
                    // same window for that target.
                    int centerRaw = ToLcdRawMz(accumulator.Target.PrecursorMz);
                    int halfWidthRaw = GetXicHalfWidthRaw(
                        accumulator.Target.PrecursorMz,
                        accumulator.Target.Ppm,
                        accumulator.Target.ToleranceDa);

                    double intensity = ExtractXicIntensity(peaks, centerRaw, halfWidthRaw, useBasePeak);
                    accumulator.Points.Add(new SeriesPoint {
                        X = retMin,
                        Y = intensity
                    });
                }

                if (scan == uint.MaxValue) {
                    break;
                }
            }

            bool readAny = false;
            foreach (Q3ScanXicAccumulator accumulator in accumulators) {
                CompoundData xicData = CreateQ3ScanXicCompoundData(accumulator.Target, eventInfo, accumulator.Points, compId);
                if (xicData == null) {
                    continue;
                }

                data.Add(xicData);
                compId++;
                readAny = true;
            }

            return readAny;
        }

        /// <summary>
        /// A positive Da tolerance takes precedence over ppm. The half-width is converted to raw
        /// units and rounded up: m/z 500 at 10 ppm gives 50, 0.01 Da gives 100, and 0.00001 Da
        /// gives 1. Values at or above int range are capped at int.MaxValue.
        /// </summary>
        private static int GetXicHalfWidthRaw(double mz, double ppm, double toleranceDa) {
            double halfWidthMz;
            if (IsFinite(toleranceDa) && toleranceDa > 0) {
                halfWidthMz = toleranceDa;
            } else {
                double effectivePpm = IsFinite(ppm) && ppm > 0 ? ppm : DefaultPpmTolerance;
                halfWidthMz = mz * effectivePpm / 1000000.0;
            }

            double rawHalfWidth = halfWidthMz * 10000.0;
            if (rawHalfWidth >= int.MaxValue) {
                return int.MaxValue;
            }
            return Math.Max(0, (int)Math.Ceiling(rawHalfWidth));
        }

        /// <summary>
        /// A missing centre gives 0. The bounds are computed as long so that a half-width of
        /// int.MaxValue cannot overflow.
        /// </summary>
        private static double ExtractXicIntensity(List<MassSpecMzObject> points, int centerMzRaw, int halfWidthRaw, bool useBasePeak) {
            if (points == null || points.Count == 0 || centerMzRaw <= 0) {
                return 0.0;
            }

            long lowMzRaw = (long)centerMzRaw - halfWidthRaw;
            long highMzRaw = (long)centerMzRaw + halfWidthRaw;
            return ExtractXicIntensityInRange(points, lowMzRaw, highMzRaw, useBasePeak);
        }

        /// <summary>
        /// Finds the first peak at or above the low bound by binary search, so the peaks must be
        /// sorted by ascending Mass. From there it sums intensities, or keeps the maximum in
        /// base-peak mode, until Mass passes the high bound. With masses 4999900, 5000000, 5000040
        /// and 5000100 and a window of 4999950 to 5000050, the middle two peaks are used. No peak
        /// in range gives 0.
        /// </summary>
        private static double ExtractXicIntensityInRange(List<MassSpecMzObject> points, long lowMzRaw, long highMzRaw, bool useBasePeak) {
            int low = 0;
            int high = points.Count;
            while (low < high) {
                int middle = low + (high - low) / 2;
                if (points[middle].Mass < lowMzRaw) {
                    low = middle + 1;
                } else {
                    high = middle;
                }
            }

            double sum = 0.0;
            bool found = false;
            for (int i = low; i < points.Count && points[i].Mass <= highMzRaw; i++) {
                if (useBasePeak) {
                    sum = found ? Math.Max(sum, (double)points[i].Intensity) : points[i].Intensity;
                } else {
                    sum += points[i].Intensity;
                }
                found = true;
            }
            return sum;
        }

        /// <summary>
        /// Empty point lists give null. The window is described in Da when a positive tolerance
        /// exists and in ppm otherwise. A missing target polarity is taken from the event: "-" when
        /// its polarity name contains "neg", otherwise "+". Q3 holds the precursor m/z and Q1 stays
        /// empty.
        /// </summary>
        private CompoundData CreateQ3ScanXicCompoundData(XicTarget target, MassEventInfo eventInfo, List<SeriesPoint> points, short compId) {
            if (target == null || eventInfo == null || points == null || points.Count == 0) {
                return null;
            }

            string targetName = string.IsNullOrWhiteSpace(target.Name)
                ? "XIC " + FormatXicMass(target.PrecursorMz)
                : target.Name.Trim();
            double ppm = IsFinite(target.Ppm) && target.Ppm > 0 ? target.Ppm : DefaultPpmTolerance;
            string window = IsFinite(target.ToleranceDa) && target.ToleranceDa > 0
                ? " Da=+/-" + target.ToleranceDa.ToString("0.#####", CultureInfo.InvariantCulture)
                : " ppm=" + ppm.ToString("0.###", CultureInfo.InvariantCulture);
            string comment = "LCD Q3Scan XIC m/z=" + FormatXicMass(target.PrecursorMz) +
                             window +
                             " Event=" + eventInfo.Event.ToString(CultureInfo.InvariantCulture);
            string polarity = NormalizePolarity(target.Polarity);
            if (polarity.Length == 0) {
                polarity = eventInfo.Polarity.ToString().IndexOf("neg", StringComparison.OrdinalIgnoreCase) >= 0 ? "-" : "+";
            }
            comment += " " + polarity;

            return new CompoundData(new Compound(targetName + "##" + comment, compId - 1)) {
                SeriesPoints = points.ToArray(),
                Q1 = "",
                Q2 = "",
                Q3 = FormatXicMass(target.PrecursorMz),
                Comment = targetName,
                Comment2 = ""
            };
        }

        /// <summary>
        /// Calls GetEvents, GetEventID and GetUniqEventParameter by reflection and keeps the first
        /// non-blank comment for each event number. On failure the base exception is logged, which
        /// unwraps the wrapper that reflection invocation throws, and the names collected so far
        /// are returned.
        /// </summary>
        private Dictionary<int, string> ReadMassEventCommentNames(DataObject dataObj) {
            Dictionary<int, string> names = new Dictionary<int, string>();
            try {
                if (dataObj == null || dataObj.MS == null || dataObj.MS.Parameters == null) {
                    return names;
                }

                object mdp = dataObj.MS.Parameters;
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
                MethodInfo getEvents = mdp.GetType().GetMethod("GetEvents", flags);
                IEnumerable events = getEvents == null ? null : getEvents.Invoke(mdp, null) as IEnumerable;
                if (events == null) {
                    return names;
                }

                foreach (object massEvent in events) {
                    if (massEvent == null) {
                        continue;
                    }

                    Type massEventType = massEvent.GetType();
                    MethodInfo getEventId = massEventType.GetMethod("GetEventID", flags);
                    MethodInfo getUniqEventParameter = massEventType.GetMethod("GetUniqEventParameter", flags);
                    if (getEventId == null || getUniqEventParameter == null) {
                        continue;
                    }

                    int eventNo = Convert.ToInt32(getEventId.Invoke(massEvent, null), CultureInfo.InvariantCulture);
                    string uniqueName = ReadMassEventComment(getUniqEventParameter.Invoke(massEvent, null));
                    if (!string.IsNullOrWhiteSpace(uniqueName) && !names.ContainsKey(eventNo)) {
                        names.Add(eventNo, uniqueName);
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadMassEventCommentNames():" + ex.GetBaseException().Message);
            }
            return names;
        }

        /// <summary>
        /// Reads the _comment field as either text or bytes. Trailing zero bytes are removed before
        /// decoding with code page 932, so a buffer of only zeros gives "". Any other field type
        /// gives "".
        /// </summary>
        private string ReadMassEventComment(object uniqueEventParameter) {
            if (uniqueEventParameter == null) {
                return "";
            }

            FieldInfo field = uniqueEventParameter.GetType().GetField("_comment", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) {
                return "";
            }

            object value = field.GetValue(uniqueEventParameter);
            string text = value as string;
            if (text != null) {
                return CleanText(text);
            }

            byte[] bytes = value as byte[];
            if (bytes == null || bytes.Length == 0) {
                return "";
            }

            int length = bytes.Length;
            while (length > 0 && bytes[length - 1] == 0) {
                length--;
            }
            if (length == 0) {
                return "";
            }

            return CleanText(Encoding.GetEncoding(932).GetString(bytes, 0, length));
        }

        /// <summary>
        /// Reads chromatograms by parameter ID first and stops if that added anything. Otherwise it
        /// falls back to channel numbers 1 through GetChromatogramCount. When pump pressure is
        /// enabled, pressure channels are skipped in the first pass because the optional reader
        /// handles them.
        /// </summary>
        private void ReadLssChromatograms(DataObject dataObj, List<CompoundData> data, short firstCompId) {
            try {
                List<ChromatogramParameterId> parameterIds;
                if (dataObj.LSSData.LSSDetChInfo.GetChromatogramParameterIDList(out parameterIds) == IoModuleResult.Success &&
                    parameterIds != null && parameterIds.Count > 0) {
                    int addedCount = data.Count;
                    short namedCompId = firstCompId;
                    foreach (ChromatogramParameterId parameterId in parameterIds) {
                        if (AppConfig.GetLcdPumpPressureEnabled() && LooksLikePumpPressure(parameterId)) {
                            continue;
                        }
                        LSSChromatogramObject chromatogram;
                        if (dataObj.LSSData.LSSChromatogram.GetLSSChromatogramFromParameterID(out chromatogram, parameterId) != IoModuleResult.Success ||
                            chromatogram == null) {
                            continue;
                        }

                        CompoundData compoundData = ReadLssCompoundData(chromatogram, parameterId, namedCompId);
                        if (compoundData != null) {
                            data.Add(compoundData);
                            namedCompId++;
                        }
                    }
                    // addedCount is the list size before this pass, so the test is true only when
                    // this pass added at least one entry.
                    if (data.Count > addedCount) {
                        return;
                    }
                }

                int chCount = dataObj.LSSData.LSSChromatogram.GetChromatogramCount();
                // Recomputed from the list size, which equals firstCompId when the first pass
                // added nothing and the caller passed Count + 1.
                short compId = (short)(data.Count + 1);
                for (int ch = 1; ch <= chCount; ch++) {
                    LSSChromatogramObject chromatogram;
                    if (dataObj.LSSData.LSSChromatogram.GetLSSChromatogram(out chromatogram, ch) != IoModuleResult.Success ||
                        chromatogram == null) {
                        continue;
                    }

                    CompoundData compoundData = ReadLssCompoundData(chromatogram, null, compId);
                    if (compoundData != null) {
                        data.Add(compoundData);
                        compId++;
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine("Failure ReadLssChromatograms():" + ex.Message);
            }
        }

        private CompoundData ReadLssCompoundData(LSSChromatogramObject chromatogram, ChromatogramParameterId parameterId,
                                                 short compId) {
            return CreateLssCompoundData(chromatogram, GenerateLssName(chromatogram, parameterId, compId), compId);
        }

        /// <summary>
        /// Builds points from the start time and a fixed interval, dividing by 60000 to get
        /// minutes. When Interval is not positive, it is derived from the end and start times. Null
        /// or empty chromatograms give null, and a blank name falls back to a channel label built
        /// from compId.
        /// </summary>
        private CompoundData CreateLssCompoundData(LSSChromatogramObject chromatogram, string name, short compId) {
            if (chromatogram == null || chromatogram.ChromList == null || chromatogram.ChromList.Count == 0) {
                return null;
            }

            int index = compId - 1;
            SeriesPoint[] points = new SeriesPoint[chromatogram.ChromList.Count];
            double startTime = chromatogram.StartRT;
            double interval = chromatogram.Interval;
            if (interval <= 0 && chromatogram.ChromList.Count > 1) {
                // With StartRT 0, EndRT 600000 and 601 values, the interval is 1000, so point i
                // lands at i/60 minutes. A single value keeps the non-positive interval and sits
                // at StartRT.
                interval = (double)(chromatogram.EndRT - chromatogram.StartRT) / (chromatogram.ChromList.Count - 1);
            }

            for (int i = 0; i < chromatogram.ChromList.Count; i++) {
                points[i] = new SeriesPoint();
                points[i].X = (startTime + (interval * i)) / 60000.0;
                points[i].Y = chromatogram.ChromList[i];
            }

            if (string.IsNullOrWhiteSpace(name)) {
                name = "LC/UV Ch" + compId.ToString() + "##LC/UV";
            }

            CompoundData compoundData = new CompoundData(new Compound(name, index));
            compoundData.SeriesPoints = points;
            ApplyLcdLssMetadata(compoundData, name);
            return compoundData;
        }

        private void ApplyLcdLssMetadata(CompoundData compoundData, string name) {
            if (compoundData == null) {
                return;
            }

            // The display part before "##" becomes Comment, and Comment2 is cleared.
            compoundData.Comment = ExtractCompoundDisplayName(name);
            compoundData.Comment2 = "";
        }

        /// <summary>
        /// Returns the cleaned text before the first "##", or the whole cleaned name when there is
        /// none; "TIC##Total Ion Chromatogram" gives "TIC".
        /// </summary>
        private string ExtractCompoundDisplayName(string name) {
            if (string.IsNullOrWhiteSpace(name)) {
                return "";
            }

            int splitIndex = name.IndexOf("##", StringComparison.Ordinal);
            if (splitIndex < 0) {
                return CleanText(name);
            }

            return CleanText(name.Substring(0, splitIndex));
        }

        /// <summary>
        /// The display part is DataName, or "LC/UV Ch" plus compId when it is blank. The comment
        /// appends the source, channel, wavelength and unit that are present. Name "Detector A"
        /// with channel 1 and wavelength 254 gives "Detector A##LC/UV Ch=1 Wave=254".
        /// </summary>
        private string GenerateLssName(LSSChromatogramObject chromatogram, ChromatogramParameterId parameterId, short compId) {
            string displayName = parameterId == null ? "" : parameterId.DataName;
            if (string.IsNullOrWhiteSpace(displayName)) {
                displayName = "LC/UV Ch" + compId.ToString();
            }

            string comment = "LC/UV";
            if (parameterId != null) {
                if (!string.IsNullOrWhiteSpace(parameterId.DataSourceName)) {
                    comment += " " + parameterId.DataSourceName;
                }
                if (parameterId.ChNum > 0) {
                    comment += " Ch=" + parameterId.ChNum.ToString();
                }
            }
            if (chromatogram != null && chromatogram.Wave > 0) {
                comment += " Wave=" + chromatogram.Wave.ToString();
            }
            if (chromatogram != null && !string.IsNullOrWhiteSpace(chromatogram.Unit)) {
                comment += " Unit=" + chromatogram.Unit;
            }

            return displayName + "##" + comment;
        }

        private string GeneratePumpPressureName(LSSChromatogramObject chromatogram, ChromatogramParameterId parameterId, LSSDataItemInfo item) {
            return GeneratePumpPressureName(chromatogram, parameterId, item, null);
        }

        /// <summary>
        /// The display part is always "Pump pressure", so every pressure trace shows the same
        /// Comment. Only the comment differs, collecting text from whichever arguments are
        /// non-null. A conventional channel name is preferred over its ID, and DataName over the
        /// ASCII tag name.
        /// </summary>
        private string GeneratePumpPressureName(LSSChromatogramObject chromatogram, ChromatogramParameterId parameterId, LSSDataItemInfo item, object statusItem) {
            string comment = "LCD Pump pressure";
            if (parameterId != null) {
                if (!string.IsNullOrWhiteSpace(parameterId.DataSourceName)) {
                    comment += " " + parameterId.DataSourceName;
                }
                if (parameterId.ChNum > 0) {
                    comment += " Ch=" + parameterId.ChNum.ToString();
                }
            }
            if (item != null) {
                if (!string.IsNullOrWhiteSpace(item.DataSourceName)) {
                    comment += " " + item.DataSourceName;
                }
                if (!string.IsNullOrWhiteSpace(item.ConventionalChannelName)) {
                    comment += " " + item.ConventionalChannelName;
                } else if (item.ConventionalChannelID > 0) {
                    comment += " Ch=" + item.ConventionalChannelID.ToString();
                }
            }
            if (statusItem != null) {
                string sourceName = GetPropertyText(statusItem, "DataSourceName");
                string dataName = GetPropertyText(statusItem, "DataName");
                string asciiChannel = GetPropertyText(statusItem, "ASCIIChannelTagName");
                if (!string.IsNullOrWhiteSpace(sourceName)) {
                    comment += " " + sourceName;
                }
                if (!string.IsNullOrWhiteSpace(dataName)) {
                    comment += " " + dataName;
                } else if (!string.IsNullOrWhiteSpace(asciiChannel)) {
                    comment += " " + asciiChannel;
                }
            }
            if (chromatogram != null && !string.IsNullOrWhiteSpace(CleanText(chromatogram.Unit))) {
                comment += " Unit=" + CleanText(chromatogram.Unit);
            }

            return "Pump pressure##" + comment;
        }

        /// <summary>
        /// Feeds the descriptive text fields of a parameter ID to the shared keyword test.
        /// </summary>
        private bool LooksLikePumpPressure(ChromatogramParameterId parameterId) {
            if (parameterId == null) {
                return false;
            }

            return LooksLikePumpPressure(new string[] {
                parameterId.DataName,
                parameterId.DataSourceName,
                parameterId.AdditionalDataName,
                parameterId.UserDefinedDataSourceName,
                parameterId.DataSourceChannelName,
                parameterId.ConventionalDetectorName,
                parameterId.ParameterName,
                parameterId.UnitName
            });
        }

        /// <summary>
        /// Feeds the descriptive text fields of a data item to the shared keyword test.
        /// </summary>
        private bool LooksLikePumpPressure(LSSDataItemInfo item) {
            if (item == null) {
                return false;
            }

            return LooksLikePumpPressure(new string[] {
                item.DataName,
                item.AdditionalDataName,
                item.DataSourceName,
                item.DataSourceID,
                item.DataSourceGUM,
                item.UserDefinedDataSourceName,
                item.DataSourceChannelName,
                item.ConventionalDetectorName,
                item.ConventionalChannelName,
                item.ASCIIChannelTagName
            });
        }

        /// <summary>
        /// Reads the same kind of text fields by property name from a reflected status item;
        /// missing properties contribute empty text.
        /// </summary>
        private bool LooksLikePumpPressure(object statusItem) {
            if (statusItem == null) {
                return false;
            }

            return LooksLikePumpPressure(new string[] {
                GetPropertyText(statusItem, "DataName"),
                GetPropertyText(statusItem, "AdditionalDataName"),
                GetPropertyText(statusItem, "DataSourceName"),
                GetPropertyText(statusItem, "DataSourceID"),
                GetPropertyText(statusItem, "DataSourceChannelName"),
                GetPropertyText(statusItem, "ConventionalDetectorName"),
                GetPropertyText(statusItem, "ConventionalChannelName"),
                GetPropertyText(statusItem, "ASCIIChannelTagName"),
                GetPropertyText(statusItem, "UnitName")
            });
        }

        /// <summary>
        /// Joins five text properties and looks for the English or Japanese degasser keyword. A
        /// null item reads as empty text and gives false.
        /// </summary>
        private bool LooksLikeDegasser(object statusItem) {
            string text = (GetPropertyText(statusItem, "DataName") + " " +
                           GetPropertyText(statusItem, "AdditionalDataName") + " " +
                           GetPropertyText(statusItem, "DataSourceName") + " " +
                           GetPropertyText(statusItem, "DataSourceID") + " " +
                           GetPropertyText(statusItem, "ASCIIChannelTagName")).ToLowerInvariant();
            return text.Contains("degasser") || text.Contains("脱気");
        }

        /// <summary>
        /// Joins all non-blank fields in lowercase, so the two keyword halves may come from
        /// different fields. The Japanese pump-pressure keyword alone is enough. Otherwise a
        /// pump-side word and a pressure word are both required: "Pump A" with "Pressure" passes,
        /// while "Column pressure" alone fails.
        /// </summary>
        private bool LooksLikePumpPressure(params string[] values) {
            string text = "";
            if (values != null) {
                foreach (string value in values) {
                    if (!string.IsNullOrWhiteSpace(value)) {
                        text += " " + value.ToLowerInvariant();
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }
            if (text.Contains("ポンプ圧") || text.Contains("ポンプ圧力")) {
                return true;
            }

            bool mentionsPressure = text.Contains("pump") ||
                                    text.Contains("ポンプ") ||
                                    text.Contains("送液") ||
                                    text.Contains("lc-") ||
                                    text.Contains("lc.");
            bool mentionsPressureWord = text.Contains("pressure") ||
                                        text.Contains("press") ||
                                        text.Contains("圧力");
            return mentionsPressure && mentionsPressureWord;
        }

        /// <summary>
        /// Calls a parameterless method by name and reports success from its boxed result; a
        /// missing method gives false.
        /// </summary>
        private bool InvokeIoModuleMethod(object target, string methodName, BindingFlags flags) {
            MethodInfo method = target.GetType().GetMethod(methodName, flags);
            if (method == null) {
                return false;
            }

            object result = method.Invoke(target, null);
            return IsIoModuleSuccess(result);
        }

        /// <summary>
        /// Compares string forms, so any boxed value whose text equals that of
        /// IoModuleResult.Success counts, whatever enum type the reflected call returned. Null
        /// gives false.
        /// </summary>
        private bool IsIoModuleSuccess(object result) {
            return result != null && result.ToString() == IoModuleResult.Success.ToString();
        }

        /// <summary>
        /// Reads the "Item" indexer with one integer argument; a collection without it yields null.
        /// </summary>
        private object GetIndexedItem(object collection, int index, BindingFlags flags) {
            PropertyInfo indexer = collection.GetType().GetProperty("Item", flags);
            if (indexer == null) {
                return null;
            }
            return indexer.GetValue(collection, new object[] { index });
        }

        /// <summary>
        /// A missing property or null value gives 0. Any other value goes through Convert.ToInt32,
        /// which throws when the value cannot be converted.
        /// </summary>
        private int GetIntProperty(object target, string propertyName) {
            object value = GetPropertyValue(target, propertyName);
            if (value == null) {
                return 0;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Like GetIntProperty, but Convert.ToInt16 also throws for values outside short range; the
        /// caller's try block catches that.
        /// </summary>
        private short GetInt16Property(object target, string propertyName) {
            object value = GetPropertyValue(target, propertyName);
            if (value == null) {
                return 0;
            }
            return Convert.ToInt16(value);
        }

        /// <summary>
        /// Null and missing values become "", and other values are passed through CleanText.
        /// </summary>
        private string GetPropertyText(object target, string propertyName) {
            object value = GetPropertyValue(target, propertyName);
            return value == null ? "" : CleanText(value.ToString());
        }

        /// <summary>
        /// Includes non-public instance properties; a null target or unknown name gives null.
        /// </summary>
        private object GetPropertyValue(object target, string propertyName) {
            if (target == null) {
                return null;
            }
            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null) {
                return null;
            }
            return property.GetValue(target, null);
        }

        /// <summary>
        /// Scales the trace in place by c_fact times g_fact divided by dfViewFactor from the
        /// channel's status entry, where each missing field counts as 1. A view factor near zero is
        /// treated as 1. With c_fact 0.1, g_fact 2 and view 4, the scale is 0.05. A scale within
        /// 1e-10 of 1 leaves the data untouched.
        /// </summary>
        private void ApplyStatusTraceScale(LSSChromatogramObject chromatogram, Array statusArray, short rawDataChannel) {
            if (chromatogram == null || chromatogram.ChromList == null || statusArray == null ||
                rawDataChannel <= 0 || rawDataChannel > statusArray.Length) {
                return;
            }

            object status = statusArray.GetValue(rawDataChannel - 1);
            double cFact = GetDoubleField(status, "c_fact", 1.0);
            double gFact = GetDoubleField(status, "g_fact", 1.0);
            double view = GetDoubleField(status, "dfViewFactor", 1.0);
            if (Math.Abs(view) < 1e-10) {
                view = 1.0;
            }
            double scale = cFact * gFact / view;
            if (Math.Abs(scale - 1.0) < 1e-10) {
                return;
            }

            for (int i = 0; i < chromatogram.ChromList.Count; i++) {
                chromatogram.ChromList[i] = chromatogram.ChromList[i] * scale;
            }
        }

        private double GetDoubleField(object target, string fieldName, double defaultValue) {
            if (target == null) {
                return defaultValue;
            }
            FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) {
                return defaultValue;
            }
            object value = field.GetValue(target);
            return value == null ? defaultValue : Convert.ToDouble(value);
        }

        /// <summary>
        /// Removes NUL characters and trims. Null or whitespace-only input gives "".
        /// </summary>
        private string CleanText(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return "";
            }
            return value.Replace("\0", "").Trim();
        }

        /// <summary>
        /// Names the chromatogram from the compound table, then from the event comment, then as a
        /// qualifier of the last name seen for the same event number. It appends "##" and the event
        /// ID, and copies the points with retention times converted to minutes. A null event is
        /// keyed as int.MinValue.
        /// </summary>
        private CompoundData ReadConpoundData(MassChromatogramObject massChrom, MassEventInfo eventInfo,
                                              MassCompoundResults massResult, short compId,
                                              Dictionary<int, string> eventCommentNameByEvent,
                                              Dictionary<int, string> previousNameByEvent,
                                              Dictionary<int, int> qualIndexByEvent) {
            string name = "";
            int eventKey = eventInfo == null ? int.MinValue : eventInfo.Event;
            if (massResult != null) {
                name = CleanText(massResult.Name);
            }
            string commentName;
            // The event comment is used only while no name has been recorded for that event
            // number, so it can name at most the first chromatogram of the event.
            if (string.IsNullOrWhiteSpace(name) &&
                !previousNameByEvent.ContainsKey(eventKey) &&
                eventCommentNameByEvent != null &&
                eventCommentNameByEvent.TryGetValue(eventKey, out commentName)) {
                name = CleanText(commentName);
            }

            if (!string.IsNullOrWhiteSpace(name)) {
                previousNameByEvent[eventKey] = name;
                qualIndexByEvent[eventKey] = 0;
            } else {
                string baseName;
                if (previousNameByEvent.TryGetValue(eventKey, out baseName) && !string.IsNullOrWhiteSpace(baseName)) {
                    int qualIndex;
                    if (!qualIndexByEvent.TryGetValue(eventKey, out qualIndex)) {
                        qualIndex = 0;
                    }
                    // After "Analyte A", later unnamed chromatograms of the same event become
                    // "Analyte A_qual0" and then "Analyte A_qual1". A new non-blank name resets
                    // the counter to 0.
                    name = baseName + "_qual" + qualIndex.ToString();
                    qualIndexByEvent[eventKey] = qualIndex + 1;
                }
            }

            int index = compId - 1;
            SeriesPoint[] points = null;
            points = new SeriesPoint[massChrom.RetTimeList.Length];
            // A space separates a non-empty name from "##". An entry with no name starts directly
            // with "##" and gets an empty display part.
            if (!string.IsNullOrWhiteSpace(name)) {
                name += " ";
            }
            name += "##" + GenerateID(eventInfo);

            for (int i = 0; i < massChrom.RetTimeList.Length; i++) {
                points[i] = new SeriesPoint();
                points[i].X = massChrom.RetTimeList[i] / 60000.0;
                points[i].Y = massChrom.ChromIntList[i];
            }
            CompoundData compoundData = new CompoundData(new Compound(name, index));
            compoundData.SeriesPoints = points;
            ApplyLcdMassMetadata(compoundData, eventInfo, name);

            return compoundData;
        }

        /// <summary>
        /// Q1 and Q3 receive the event's start and end m/z converted from raw units, and Q2 the
        /// floored collision energy. A null event leaves the entry unchanged.
        /// </summary>
        private void ApplyLcdMassMetadata(CompoundData compoundData, MassEventInfo eventInfo, string name) {
            if (compoundData == null || eventInfo == null) {
                return;
            }

            compoundData.Q1 = FormatLcdMass(eventInfo.StartMz);
            compoundData.Q2 = FormatLcdCollisionEnergy(eventInfo.CE);
            compoundData.Q3 = FormatLcdMass(eventInfo.EndMz);
            compoundData.Comment = ExtractCompoundDisplayName(name);
            compoundData.Comment2 = "";
        }

        /// <summary>
        /// Divides raw units by 10000, so 1234567 gives "123.4567". Zero, negative or non-finite
        /// results give "".
        /// </summary>
        private string FormatLcdMass(double rawMz) {
            double mz = rawMz / 10000.0;
            if (double.IsNaN(mz) || double.IsInfinity(mz) || mz <= 0) {
                return "";
            }
            return mz.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Floors toward negative infinity, so 25.7 gives "25" and -10.5 gives "-11". Non-finite
        /// values give "".
        /// </summary>
        private string FormatLcdCollisionEnergy(double collisionEnergy) {
            if (double.IsNaN(collisionEnergy) || double.IsInfinity(collisionEnergy)) {
                return "";
            }
            return Math.Floor(collisionEnergy).ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins analysis mode, start and end m/z, channel and floored collision energy. These
        /// ToString calls use the current culture, so 123.4567 can appear as 123,4567.
        /// </summary>
        private string GenerateID(MassEventInfo eventInfo) {
            double minMz = eventInfo.StartMz / 10000.0;
            double maxMz = eventInfo.EndMz / 10000.0;
            string result = eventInfo.AnalysisMode.ToString() +
                            " Q1=" + minMz.ToString() +
                            " Q3=" + maxMz.ToString() +
                            " Channel=" + eventInfo.Channel.ToString() +
                             " CE=" + Math.Floor(eventInfo.CE).ToString();

            return result;
        }

        /// <summary>
        /// Throws NotSupportedException for every path.
        /// </summary>
        public SortedDictionary<int, Compound> ReadDefinition(string filePath) {
            throw new NotSupportedException();
        }
    }
}
