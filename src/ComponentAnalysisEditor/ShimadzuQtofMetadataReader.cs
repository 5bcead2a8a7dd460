/*
 * Decodes Protocol Buffers–encoded QTOF metadata into plain objects: event parameters keyed by
 * event number, and data-dependent acquisition results. A private ProtoReader walks a byte range
 * tag by tag. Each message-level method loops over the fields of one message, decodes the field
 * numbers it knows and skips all others, and recurses into sub-messages through child readers over
 * the same byte array. ReadEvents collects an id table and an event array in one pass, then joins
 * them by key. Malformed input raises InvalidDataException, or OverflowException from checked
 * conversions.
 */
using System.Collections.Generic;
using System.IO;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Filled by ReadEvent from varint fields; fields absent from the message keep their default of
    /// zero or false.
    /// </summary>
    internal sealed class QtofEventParam
    {
        public uint KeyID { get; set; }
        public bool PolarityPositive { get; set; }
        public QtofAcquisitionMode AcqMode { get; set; }
        public long StartMz { get; set; }
        public long EndMz { get; set; }
        public uint PulserInjectionTimes { get; set; }
    }

    /// <summary>
    /// One entry per field-10 sub-message of the DDA stream; ScanInfo keeps the order in which
    /// scans appear in the stream.
    /// </summary>
    internal sealed class QtofDdaResultInfo
    {
        public int SurveyEventNo { get; set; }

        public List<QtofDdaScanInfo> ScanInfo { get; } = new List<QtofDdaScanInfo>();
    }

    internal sealed class QtofDdaScanInfo
    {
        public int DependentEventNo { get; set; }

        public uint ScanLoopNo { get; set; }

        public List<QtofDdaPrecursorInfo> PrecursorInfo { get; } = new List<QtofDdaPrecursorInfo>();
    }

    internal sealed class QtofDdaPrecursorInfo
    {
        public long PrecursorMz1Nmz { get; set; }
        public ulong PrecursorIntensity { get; set; }
    }

    internal static class ShimadzuQtofMetadataReader
    {
        /// <summary>
        /// Top-level field numbers in the mass parameter stream for the id table and the event
        /// array sub-messages.
        /// </summary>
        private const int IdTableField = 80;
        private const int EventArrayField = 120;

        /// <summary>
        /// The two-stage read is needed because the id table maps event numbers to keys and the
        /// event array holds parameters by key. Both stages must yield entries, or the method
        /// throws.
        /// </summary>
        public static Dictionary<uint, QtofEventParam> ReadEvents(byte[] data, int headerSize)
        {
            // The check rejects a header that would leave no bytes to parse, so the ProtoReader
            // range below is never empty.
            if (data == null || headerSize < 0 || data.Length <= headerSize)
            {
                throw new InvalidDataException("The QTOF mass parameter stream is invalid.");
            }

            List<EventId> eventNumbers = new List<EventId>();
            Dictionary<uint, QtofEventParam> eventsByKey = new Dictionary<uint, QtofEventParam>();
            ProtoReader reader = new ProtoReader(data, headerSize, data.Length - headerSize);

            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == IdTableField && wireType == ProtoReader.LengthDelimited)
                {
                    ReadIdTable(reader.ReadSubMessage(), eventNumbers);
                }
                else if (field == EventArrayField && wireType == ProtoReader.LengthDelimited)
                {
                    ReadEventArray(reader.ReadSubMessage(), eventsByKey);
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }

            // The join cannot produce anything if either side is empty, so it fails early with a
            // distinct message.
            if (eventNumbers.Count == 0 || eventsByKey.Count == 0)
            {
                throw new InvalidDataException("The QTOF mass parameters could not be decoded.");
            }

            // The keys of the result are event numbers, not key IDs. If two ids share a KeyID,
            // both event numbers map to the same QtofEventParam instance. A repeated EventNo keeps
            // the last match, and ids with no matching key are dropped.
            Dictionary<uint, QtofEventParam> events = new Dictionary<uint, QtofEventParam>();
            foreach (EventId eventId in eventNumbers)
            {
                QtofEventParam param;
                if (eventsByKey.TryGetValue(eventId.KeyID, out param))
                {
                    events[eventId.EventNo] = param;
                }
            }

            if (events.Count == 0)
            {
                throw new InvalidDataException("The QTOF event table is empty.");
            }

            return events;
        }

        /// <summary>
        /// Unlike ReadEvents, a null or empty stream is not an error here and yields an empty list.
        /// Only top-level field 10 is decoded.
        /// </summary>
        public static List<QtofDdaResultInfo> ReadDdaResults(byte[] data)
        {
            List<QtofDdaResultInfo> results = new List<QtofDdaResultInfo>();
            if (data == null || data.Length == 0)
            {
                return results;
            }

            ProtoReader reader = new ProtoReader(data, 0, data.Length);
            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == 10 && wireType == ProtoReader.LengthDelimited)
                {
                    results.Add(ReadDdaResult(reader.ReadSubMessage()));
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }

            return results;
        }

        /// <summary>
        /// Appends every field-10 entry in stream order. Duplicates are kept here and resolved
        /// later by the join in ReadEvents.
        /// </summary>
        private static void ReadIdTable(ProtoReader reader, List<EventId> eventNumbers)
        {
            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == 10 && wireType == ProtoReader.LengthDelimited)
                {
                    eventNumbers.Add(ReadEventId(reader.ReadSubMessage()));
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }
        }

        private static EventId ReadEventId(ProtoReader reader)
        {
            EventId value = new EventId();

            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                // Only varint fields are decoded, whatever their number. A length-delimited field
                // 10 or 20 is skipped rather than misread as a number.
                if (wireType != ProtoReader.Varint)
                {
                    reader.SkipField(wireType);
                    continue;
                }

                switch (field)
                {
                    case 10:
                        value.KeyID = reader.ReadUInt32();
                        break;
                    case 20:
                        value.EventNo = reader.ReadUInt32();
                        break;
                    default:
                        reader.SkipField(wireType);
                        break;
                }
            }

            return value;
        }

        /// <summary>
        /// When KeyIDs repeat, the first event wins and later ones are discarded without error.
        /// Events that lack field 10 all share KeyID 0.
        /// </summary>
        private static void ReadEventArray(ProtoReader reader, Dictionary<uint, QtofEventParam> eventsByKey)
        {
            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == 10 && wireType == ProtoReader.LengthDelimited)
                {
                    QtofEventParam param = ReadEvent(reader.ReadSubMessage());
                    if (!eventsByKey.ContainsKey(param.KeyID))
                    {
                        eventsByKey.Add(param.KeyID, param);
                    }
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }
        }

        private static QtofEventParam ReadEvent(ProtoReader reader)
        {
            QtofEventParam value = new QtofEventParam();

            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (wireType != ProtoReader.Varint)
                {
                    reader.SkipField(wireType);
                    continue;
                }

                switch (field)
                {
                    case 10:
                        value.KeyID = reader.ReadUInt32();
                        break;
                    case 20:
                        // Any nonzero varint counts as positive polarity.
                        value.PolarityPositive = reader.ReadUInt64() != 0;
                        break;
                    case 30:
                        // The varint is truncated to int and cast straight to the enum, so numbers
                        // outside its defined members are kept as they are.
                        value.AcqMode = (QtofAcquisitionMode)reader.ReadInt32();
                        break;
                    case 80:
                        value.StartMz = reader.ReadInt64();
                        break;
                    case 90:
                        value.EndMz = reader.ReadInt64();
                        break;
                    case 140:
                        value.PulserInjectionTimes = reader.ReadUInt32();
                        break;
                    default:
                        reader.SkipField(wireType);
                        break;
                }
            }

            return value;
        }

        private static QtofDdaResultInfo ReadDdaResult(ProtoReader reader)
        {
            QtofDdaResultInfo result = new QtofDdaResultInfo();

            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == 10 && wireType == ProtoReader.Varint)
                {
                    // Only varint field 10 is read as the survey event number and length-delimited
                    // field 60 as a scan. Anything else, including those numbers with another wire
                    // type, is skipped.
                    result.SurveyEventNo = reader.ReadInt32();
                }
                else if (field == 60 && wireType == ProtoReader.LengthDelimited)
                {
                    result.ScanInfo.Add(ReadDdaScan(reader.ReadSubMessage()));
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }

            return result;
        }

        /// <summary>
        /// Fields 10 and 40 must be varints, and field 70 must be a length-delimited precursor
        /// message. Each precursor is appended in order.
        /// </summary>
        private static QtofDdaScanInfo ReadDdaScan(ProtoReader reader)
        {
            QtofDdaScanInfo scan = new QtofDdaScanInfo();

            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == 10 && wireType == ProtoReader.Varint)
                {
                    scan.DependentEventNo = reader.ReadInt32();
                }
                else if (field == 40 && wireType == ProtoReader.Varint)
                {
                    scan.ScanLoopNo = reader.ReadUInt32();
                }
                else if (field == 70 && wireType == ProtoReader.LengthDelimited)
                {
                    scan.PrecursorInfo.Add(ReadDdaPrecursor(reader.ReadSubMessage()));
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }

            return scan;
        }

        /// <summary>
        /// Both values are varints taken as they are; no scaling is applied to the m/z value here.
        /// </summary>
        private static QtofDdaPrecursorInfo ReadDdaPrecursor(ProtoReader reader)
        {
            QtofDdaPrecursorInfo precursor = new QtofDdaPrecursorInfo();

            int field;
            int wireType;
            while (reader.TryReadField(out field, out wireType))
            {
                if (field == 10 && wireType == ProtoReader.Varint)
                {
                    precursor.PrecursorMz1Nmz = reader.ReadInt64();
                }
                else if (field == 20 && wireType == ProtoReader.Varint)
                {
                    precursor.PrecursorIntensity = reader.ReadUInt64();
                }
                else
                {
                    reader.SkipField(wireType);
                }
            }

            return precursor;
        }

        private sealed class EventId
        {
            public uint KeyID { get; set; }
            public uint EventNo { get; set; }
        }

        /// <summary>
        /// Reads Protocol Buffers wire format within the half-open range from position to end of a
        /// shared byte array. Every read advances position and fails rather than read past end.
        /// Child readers from ReadSubMessage cover a sub-range, so a nested message can never
        /// consume its parent's bytes.
        /// </summary>
        private sealed class ProtoReader
        {
            public const int Varint = 0;
            public const int LengthDelimited = 2;

            private readonly byte[] data;
            private readonly int end;
            private int position;

            public ProtoReader(byte[] data, int offset, int length)
            {
                // Comparing offset with data.Length minus length avoids the int overflow that
                // offset plus length could cause.
                if (data == null || offset < 0 || length < 0 || offset > data.Length - length)
                {
                    throw new InvalidDataException("A QTOF metadata message has an invalid length.");
                }

                this.data = data;
                this.position = offset;
                this.end = offset + length;
            }

            /// <summary>
            /// A tag is a varint whose low three bits are the wire type and the rest the field
            /// number. For example, the bytes 0x82 0x05 give tag 642, which is field 80 with wire
            /// type 2. Returns false only at the exact end of the range.
            /// </summary>
            public bool TryReadField(out int fieldNumber, out int wireType)
            {
                if (position >= end)
                {
                    fieldNumber = 0;
                    wireType = 0;
                    return false;
                }

                ulong tag = ReadUInt64();
                // The checked cast throws OverflowException for field numbers beyond int.MaxValue,
                // and field number 0 is rejected below.
                fieldNumber = checked((int)(tag >> 3));
                wireType = (int)(tag & 0x7);
                if (fieldNumber <= 0)
                {
                    throw new InvalidDataException("A QTOF metadata field number is invalid.");
                }

                return true;
            }

            public uint ReadUInt32()
            {
                // Checked, so a varint above uint.MaxValue throws OverflowException instead of
                // wrapping.
                return checked((uint)ReadUInt64());
            }

            public int ReadInt32()
            {
                // Unchecked truncation keeps the low 32 bits, which restores negative int32 values
                // that protobuf writes as ten-byte sign-extended varints.
                return (int)ReadUInt64();
            }

            public long ReadInt64()
            {
                return (long)ReadUInt64();
            }

            /// <summary>
            /// Little-endian base-128: each byte adds its low seven bits at the next shift, and a
            /// clear high bit ends the value. Ten bytes at most cover 64 bits.
            /// </summary>
            public ulong ReadUInt64()
            {
                ulong result = 0;
                for (int shift = 0; shift < 64; shift += 7)
                {
                    if (position >= end)
                    {
                        throw new InvalidDataException("A QTOF metadata varint is truncated.");
                    }

                    byte value = data[position++];
                    // At the tenth byte only one bit still fits into a ulong. Any larger value,
                    // including one with the continuation bit set, would overflow.
                    if (shift == 63 && value > 1)
                    {
                        throw new InvalidDataException("A QTOF metadata varint is too long.");
                    }

                    result |= (ulong)(value & 0x7f) << shift;
                    if ((value & 0x80) == 0)
                    {
                        return result;
                    }
                }

                throw new InvalidDataException("A QTOF metadata varint is too long.");
            }

            /// <summary>
            /// Reads the length prefix, checks that the whole body lies inside this reader's range,
            /// and returns a reader over just those bytes. It then moves its own position past
            /// them, so the parent can continue whether or not the child is fully read.
            /// </summary>
            public ProtoReader ReadSubMessage()
            {
                ulong lengthValue = ReadUInt64();
                if (lengthValue > int.MaxValue)
                {
                    throw new InvalidDataException("A QTOF metadata message is too large.");
                }

                int length = (int)lengthValue;
                // Comparing position with end minus length avoids overflowing position plus
                // length.
                if (length < 0 || position > end - length)
                {
                    throw new InvalidDataException("A QTOF metadata message is truncated.");
                }

                ProtoReader child = new ProtoReader(data, position, length);
                position += length;
                return child;
            }

            /// <summary>
            /// Wire type 1 is a fixed 64-bit value and 5 a fixed 32-bit value. The group wire types
            /// 3 and 4, and anything above 5, are rejected.
            /// </summary>
            public void SkipField(int wireType)
            {
                switch (wireType)
                {
                    case Varint:
                        ReadUInt64();
                        break;
                    case 1:
                        SkipBytes(8);
                        break;
                    case LengthDelimited:
                        ulong lengthValue = ReadUInt64();
                        if (lengthValue > int.MaxValue)
                        {
                            throw new InvalidDataException("A QTOF metadata field is too large.");
                        }

                        SkipBytes((int)lengthValue);
                        break;
                    case 5:
                        SkipBytes(4);
                        break;
                    default:
                        throw new InvalidDataException("The QTOF metadata wire type is not supported.");
                }
            }

            /// <summary>
            /// Bounds are checked before moving, so a skip past the end throws without changing
            /// position.
            /// </summary>
            private void SkipBytes(int count)
            {
                if (count < 0 || position > end - count)
                {
                    throw new InvalidDataException("A QTOF metadata field is truncated.");
                }

                position += count;
            }
        }
    }
}
