/*
 * Turns chromatogram data into ONNX model input and output for peak picking, and builds a
 * placeholder model file by hand-encoding protobuf bytes. The Create*Bytes helpers nest messages
 * from the inside out, and all of them write through the same varint, tag and length-prefix
 * writers. The training side turns each CompoundData into one JSON record: metadata, the raw x/y
 * series, and peak ranges shifted by the compound's Alignment. The prediction side matches each
 * model file to compounds by file name, then either copies the model's text metadata or runs
 * inference. Predicted ranges are filtered by intensity and signal-to-noise before Alignment is
 * added back and they are stored as areas. Progress text goes through IProgress, and the Windows
 * taskbar state is set on every open window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Shell;
using Arction.Wpf.Charting;
using Microsoft.ML.OnnxRuntime;

namespace ComponentAnalysisEditor
{
	public partial class Window2 : Window, IComponentConnector
	{
		/// <summary>
		/// Builds the bytes of a minimal ONNX model whose graph passes "input" straight to "output"
		/// through one Identity node, using field numbers from the ONNX protobuf schema. The graph
		/// and opset sub-messages are fully serialized first, because a length-delimited field
		/// needs its byte length before its payload.
		/// </summary>
		private static byte[] CreateMetadataOnlyOnnxBytes()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				WriteProtoInt64(memoryStream, 1, 7L);
				WriteProtoString(memoryStream, 2, "Multi-ChromatoAnalysT");
				WriteProtoMessage(memoryStream, 7, CreateMetadataOnlyGraphBytes());
				WriteProtoMessage(memoryStream, 8, CreateDefaultOpsetBytes());
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Serializes the opset-import sub-message as a single varint field.
		/// </summary>
		private static byte[] CreateDefaultOpsetBytes()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				WriteProtoInt64(memoryStream, 2, 13L);
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Graph message: the Identity node, a graph name, and value-info entries for the input and
		/// the output, both of the same tensor type.
		/// </summary>
		private static byte[] CreateMetadataOnlyGraphBytes()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				WriteProtoMessage(memoryStream, 1, CreateIdentityNodeBytes());
				WriteProtoString(memoryStream, 2, "mcat_metadata_only_graph");
				WriteProtoMessage(memoryStream, 11, CreateTensorValueInfoBytes("input"));
				WriteProtoMessage(memoryStream, 12, CreateTensorValueInfoBytes("output"));
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Node message: fields 1 and 2 name the tensors the node reads and writes, which must
		/// match the value-info names used in the graph.
		/// </summary>
		private static byte[] CreateIdentityNodeBytes()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				WriteProtoString(memoryStream, 1, "input");
				WriteProtoString(memoryStream, 2, "output");
				WriteProtoString(memoryStream, 3, "metadata_only_identity");
				WriteProtoString(memoryStream, 4, "Identity");
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Value-info message pairing a tensor name with the shared type built by
		/// CreateTensorTypeProtoBytes.
		/// </summary>
		private static byte[] CreateTensorValueInfoBytes(string name)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				WriteProtoString(memoryStream, 1, name);
				WriteProtoMessage(memoryStream, 2, CreateTensorTypeProtoBytes());
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Two levels of nesting: tensorStream holds the element type and the shape, and the
		/// finished bytes are then wrapped as field 1 of the outer type message.
		/// </summary>
		private static byte[] CreateTensorTypeProtoBytes()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (MemoryStream tensorStream = new MemoryStream())
				{
					WriteProtoInt64(tensorStream, 1, 1L);
					WriteProtoMessage(tensorStream, 2, CreateTensorShapeBytes(1L, 1L, 1L));
					WriteProtoMessage(memoryStream, 1, tensorStream.ToArray());
				}
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Each dimension becomes its own nested message holding one varint, so the call with (1,
		/// 1, 1) writes three repeated entries.
		/// </summary>
		private static byte[] CreateTensorShapeBytes(params long[] dimensions)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				foreach (long dimension in dimensions)
				{
					using (MemoryStream dimensionStream = new MemoryStream())
					{
						WriteProtoInt64(dimensionStream, 1, dimension);
						WriteProtoMessage(memoryStream, 1, dimensionStream.ToArray());
					}
				}
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Writes a length-delimited field (wire type 2): tag, varint byte length, then the
		/// payload. A null message is written as an empty field of length 0 instead of being
		/// skipped.
		/// </summary>
		private static void WriteProtoMessage(Stream output, int fieldNumber, byte[] message)
		{
			WriteProtoTag(output, fieldNumber, 2);
			WriteProtoVarint(output, (ulong)((message != null) ? message.Length : 0L));
			if (message != null && message.Length != 0)
			{
				output.Write(message, 0, message.Length);
			}
		}

		/// <summary>
		/// Strings are UTF-8 encoded, so the length prefix counts bytes, not chars; null is written
		/// as an empty string.
		/// </summary>
		private static void WriteProtoString(Stream output, int fieldNumber, string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			WriteProtoTag(output, fieldNumber, 2);
			WriteProtoVarint(output, (ulong)bytes.Length);
			output.Write(bytes, 0, bytes.Length);
		}

		private static void WriteProtoInt64(Stream output, int fieldNumber, long value)
		{
			WriteProtoTag(output, fieldNumber, 0);
			// A negative long casts to a very large ulong and therefore always takes the full ten
			// varint bytes.
			WriteProtoVarint(output, (ulong)value);
		}

		/// <summary>
		/// Protobuf tag: field number shifted left by 3, with the wire type in the low 3 bits;
		/// field 7 with wire type 2 gives (7 &lt;&lt; 3) | 2 = 58.
		/// </summary>
		private static void WriteProtoTag(Stream output, int fieldNumber, int wireType)
		{
			WriteProtoVarint(output, ((ulong)fieldNumber << 3) | (uint)wireType);
		}

		/// <summary>
		/// Base-128 varint, least significant group first, with the high bit set on every byte
		/// except the last. Example: 300 is written as 0xAC (low 7 bits 44 plus the continuation
		/// bit) followed by 0x02.
		/// </summary>
		private static void WriteProtoVarint(Stream output, ulong value)
		{
			while (value >= 128)
			{
				output.WriteByte((byte)(value | 0x80));
				value >>= 7;
			}
			output.WriteByte((byte)value);
		}

		/// <summary>
		/// Reverses WriteProtoVarint and advances position past the bytes it consumed. It throws if
		/// the array ends before a byte without the continuation bit, or if ten bytes go by without
		/// one.
		/// </summary>
		private static ulong ReadProtoVarint(byte[] bytes, ref int position)
		{
			ulong result = 0uL;
			for (int shift = 0; position < bytes.Length && shift < 64; shift += 7)
			{
				byte b = bytes[position++];
				result |= (ulong)((long)(b & 0x7F) << shift);
				if ((b & 0x80) == 0)
				{
					return result;
				}
			}
			throw new InvalidDataException("Invalid ONNX varint.");
		}

		/// <summary>
		/// Moves position past one field value of the given wire type and reports that value's byte
		/// span. It handles varint and the fixed 8- and 4-byte types; any other wire type,
		/// including length-delimited, throws.
		/// </summary>
		private static void SkipProtoField(byte[] bytes, int wireType, ref int position, out int valueStart, out int valueEnd)
		{
			valueStart = position;
			switch (wireType)
			{
			// The varint branch returns early because ReadProtoVarint already throws rather than
			// read past the array, so no separate bounds check is needed.
			case 0:
				ReadProtoVarint(bytes, ref position);
				valueEnd = position;
				return;
			case 1:
				position = checked(position + 8);
				break;
			case 5:
				position = checked(position + 4);
				break;
			default:
				throw new InvalidDataException("Unsupported ONNX protobuf wire type: " + wireType.ToString(CultureInfo.InvariantCulture));
			}
			// The fixed-width cases only move the cursor, so this check rejects a value that would
			// run past the end of the buffer.
			if (position > bytes.Length)
			{
				throw new InvalidDataException("Invalid ONNX protobuf field.");
			}
			valueEnd = position;
		}

		/// <summary>
		/// Returns each sheet area's range relative to the compound's Alignment; a null compound
		/// gives an empty list.
		/// </summary>
		private static List<Tuple<double, double>> GetTrainableRanges(CompoundData data)
		{
			List<Tuple<double, double>> list = new List<Tuple<double, double>>();
			if (data == null)
			{
				return list;
			}
			foreach (AreaData item in GetSheetAreas(data))
			{
				double from = item.TimeFrom;
				double to = item.TimeTo;
				// TimeFrom/TimeTo are preferred, and RT_From/RT_To are used when the start is not
				// positive or the range is empty or reversed. Example: TimeFrom 0 and TimeTo 5.6
				// fall back to the RT pair.
				if (from <= 0.0 || to <= from)
				{
					from = item.RT_From;
					to = item.RT_To;
				}
				if (to > from)
				{
					// Subtracting Alignment stores the range in unaligned time. Example: an area
					// from 5.2 to 5.6 with Alignment 0.1 becomes [5.1, 5.5], and prediction later
					// adds Alignment back.
					list.Add(Tuple.Create(from - data.Alignment, to - data.Alignment));
				}
			}
			return list;
		}

		/// <summary>
		/// Builds a retention-time correction context from this one compound alone, so its
		/// reference shift is computed without the other samples.
		/// </summary>
		private static void AppendTrainingRecordJson(StringBuilder sb, CompoundData data)
		{
			RetentionTimeCorrectionContext retentionTimeCorrection = CreateRetentionTimeCorrection(new CompoundData[1] { data }, null, CancellationToken.None);
			AppendTrainingRecordJsonCore(sb, data, GetTrainingReferenceShift(data, retentionTimeCorrection));
		}

		/// <summary>
		/// Writes one JSON object with names, a metadata object of string values, x and y arrays of
		/// equal length taken from SeriesPoints, and the trainable ranges as [from, to] pairs.
		/// </summary>
		private static void AppendTrainingRecordJsonCore(StringBuilder sb, CompoundData data, double referenceShift)
		{
			sb.Append('{');
			sb.Append("\"compound_name\":");
			AppendJsonString(sb, data.Compound.Name);
			sb.Append(",\"sample_name\":");
			AppendJsonString(sb, (data.OwnerSample != null) ? data.OwnerSample.Name : "");
			sb.Append(",\"metadata\":{");
			// Only the first metadata property passes true, which suppresses the leading comma
			// that every later property writes.
			AppendJsonProperty(sb, "Comment", data.Comment, true);
			AppendJsonProperty(sb, "Comment2", data.Comment2, false);
			AppendJsonProperty(sb, "Status", data.Status, false);
			AppendJsonProperty(sb, "Q1", data.Q1, false);
			AppendJsonProperty(sb, "Q2", data.Q2, false);
			AppendJsonProperty(sb, "Q3", data.Q3, false);
			AppendJsonProperty(sb, "Chromato_color", data.Chromato_color, false);
			AppendJsonProperty(sb, "ISTD", data.ISTD, false);
			AppendJsonProperty(sb, "Area_value", data.Area_value, false);
			AppendJsonProperty(sb, "Intensity_threshold", data.Intensity_threshold, false);
			AppendJsonProperty(sb, "Calib", data.Calib, false);
			AppendJsonProperty(sb, "Range_Start_End", FormatAreaRanges(data, 9), false);
			AppendJsonProperty(sb, "RT_Reference_Alignment", data.Alignment.ToString("R", CultureInfo.InvariantCulture), false);
			AppendJsonProperty(sb, "RT_Reference_Shift", referenceShift.ToString("R", CultureInfo.InvariantCulture), false);
			List<AreaData> sheetAreas = GetSheetAreas(data);
			// Start and End are the first sheet area's raw TimeFrom/TimeTo without the Alignment
			// shift, unlike the ranges array below; a compound with no areas gets empty strings.
			AppendJsonProperty(sb, "Start", (sheetAreas.Count > 0) ? FormatDouble(sheetAreas[0].TimeFrom, 9) : "", false);
			AppendJsonProperty(sb, "End", (sheetAreas.Count > 0) ? FormatDouble(sheetAreas[0].TimeTo, 9) : "", false);
			sb.Append('}');
			sb.Append(",\"x\":[");
			for (int i = 0; i < data.SeriesPoints.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(',');
				}
				sb.Append(FormatJsonDouble(data.SeriesPoints[i].X));
			}
			sb.Append(']');
			sb.Append(",\"y\":[");
			for (int j = 0; j < data.SeriesPoints.Length; j++)
			{
				if (j > 0)
				{
					sb.Append(',');
				}
				sb.Append(FormatJsonDouble(data.SeriesPoints[j].Y));
			}
			sb.Append(']');
			// These pairs come from GetTrainableRanges, so they use the RT fallback and are
			// already Alignment-relative.
			sb.Append(",\"ranges\":[");
			List<Tuple<double, double>> trainableRanges = GetTrainableRanges(data);
			for (int k = 0; k < trainableRanges.Count; k++)
			{
				if (k > 0)
				{
					sb.Append(',');
				}
				sb.Append('[');
				sb.Append(FormatJsonDouble(trainableRanges[k].Item1));
				sb.Append(',');
				sb.Append(FormatJsonDouble(trainableRanges[k].Item2));
				sb.Append(']');
			}
			sb.Append(']');
			sb.Append('}');
		}

		/// <summary>
		/// Every value is written as a JSON string, numbers included, and null becomes "".
		/// </summary>
		private static void AppendJsonProperty(StringBuilder sb, string name, string value, bool first)
		{
			if (!first)
			{
				sb.Append(',');
			}
			AppendJsonString(sb, name);
			sb.Append(':');
			AppendJsonString(sb, value ?? "");
		}

		private static void AppendJsonString(StringBuilder sb, string value)
		{
			sb.Append('"');
			if (!string.IsNullOrEmpty(value))
			{
				foreach (char c in value)
				{
					switch (c)
					{
					case '"':
						sb.Append("\\\"");
						break;
					case '\\':
						sb.Append("\\\\");
						break;
					case '\r':
						sb.Append("\\r");
						break;
					case '\n':
						sb.Append("\\n");
						break;
					case '\t':
						sb.Append("\\t");
						break;
					default:
						if (char.IsControl(c))
						{
							sb.Append("\\u");
							int code = c;
							sb.Append(code.ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							sb.Append(c);
						}
						break;
					}
				}
			}
			sb.Append('"');
		}

		/// <summary>
		/// JSON has no literal for NaN or infinity, so these values are written as 0. Finite values
		/// use round-trip "R" format with the invariant culture, so the decimal separator is always
		/// a dot.
		/// </summary>
		private static string FormatJsonDouble(double value)
		{
			if (double.IsNaN(value) || double.IsInfinity(value))
			{
				return "0";
			}
			return value.ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reloads configuration before capturing default training settings, so the settings object
		/// reflects the current config; resume defaults to "auto".
		/// </summary>
		private static AiTrainingProcessResult RunAiTrainingProcess(string inputPath, string modelDir, IProgress<string> progress, string resume = "auto")
		{
			AppConfig.Load();
			return RunAiTrainingProcessWithSettings(inputPath, modelDir, progress, resume, new CapturedSupportTrainingSettings());
		}

		private static AiTrainingProcessResult RunAiTrainingProcessWithSettings(string inputPath, string modelDir, IProgress<string> progress, string resume, CapturedSupportTrainingSettings settings)
		{
			return RunAiTrainingProcessControlled(inputPath, modelDir, progress, resume, settings, null);
		}

		/// <summary>
		/// Quotes one command-line argument using the backslash rules of the Windows argument
		/// parser. Backslashes are counted and written only once the next character shows whether
		/// they need doubling.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			StringBuilder stringBuilder = new StringBuilder("\"");
			int backslashes = 0;
			string text = value ?? "";
			foreach (char c in text)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					// Backslashes before a quote are doubled and one more is added to escape the
					// quote itself, so a\"b becomes "a\\\"b".
					stringBuilder.Append('\\', backslashes * 2 + 1).Append(c);
					backslashes = 0;
					continue;
				}
				// Backslashes that are not followed by a quote are literal and are written
				// unchanged.
				stringBuilder.Append('\\', backslashes).Append(c);
				backslashes = 0;
			}
			// Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\
			// becomes "C:\dir\\".
			return stringBuilder.Append('\\', backslashes * 2).Append('"').ToString();
		}

		/// <summary>
		/// Shows a normal-state progress bar at half full on every open window and on the main
		/// window.
		/// </summary>
		private void SetTaskbarIndeterminate()
		{
			foreach (Window window in Application.Current.Windows)
			{
				SetWindowTaskbarProgress(window, TaskbarItemProgressState.Normal, 0.5);
			}
			SetWindowTaskbarProgress(Application.Current.MainWindow, TaskbarItemProgressState.Normal, 0.5);
		}

		private void ClearTaskbarProgress()
		{
			foreach (Window window in Application.Current.Windows)
			{
				SetWindowTaskbarProgress(window, TaskbarItemProgressState.None, 0.0);
			}
			SetWindowTaskbarProgress(Application.Current.MainWindow, TaskbarItemProgressState.None, 0.0);
		}

		/// <summary>
		/// Creates TaskbarItemInfo the first time it is needed, so a window without one can still
		/// show progress; a null window is ignored.
		/// </summary>
		private static void SetWindowTaskbarProgress(Window window, TaskbarItemProgressState state, double value)
		{
			if (window == null)
			{
				return;
			}
			if (window.TaskbarItemInfo == null)
			{
				window.TaskbarItemInfo = new TaskbarItemInfo();
			}
			window.TaskbarItemInfo.ProgressState = state;
			window.TaskbarItemInfo.ProgressValue = value;
		}

		/// <summary>
		/// Prefixes the message with the local time of day; it does nothing until the status text
		/// block exists.
		/// </summary>
		private void SetAiStatus(string message)
		{
			if (TextBlockAIStatus != null)
			{
				TextBlockAIStatus.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
			}
		}

		/// <summary>
		/// Copies only the text metadata from each model file onto its matching compounds and
		/// returns how many compound entries were updated. Cancellation is checked before each
		/// model and each compound and ends the whole run with an exception.
		/// </summary>
		private static int ApplyOnnxMetadataOnly(List<CompoundData> selectedCompounds, string[] modelFiles, IProgress<string> progress, string intensityThresholdText = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			AppConfig.Load();
			bool applyThreshold = intensityThresholdText != null;
			string threshold = (applyThreshold ? NormalizeThreshold(intensityThresholdText) : null);
			// Null entries and entries without a Compound are dropped, and duplicate references
			// are removed so no compound is updated twice.
			List<CompoundData> compounds = (from d in selectedCompounds
				where d != null && d.Compound != null
				select d).Distinct().ToList();
			RetentionTimeCorrectionContext retentionTimeCorrection = CreateRetentionTimeCorrection(compounds, progress, cancellationToken);
			List<string> targetNames = (from d in compounds
				select d.Compound.Name).Distinct<string>(StringComparer.OrdinalIgnoreCase).ToList();
			int updated = 0;
			int modelIndex = 0;
			foreach (string modelFile in modelFiles)
			{
				cancellationToken.ThrowIfCancellationRequested();
				modelIndex++;
				string target = Path.GetFileNameWithoutExtension(modelFile);
				// The target compound is taken from the file name, with any "unet1d_" prefix
				// removed in any letter case: unet1d_Caffeine.onnx targets "Caffeine".
				if (target.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase))
				{
					target = target.Substring("unet1d_".Length);
				}
				string compoundName = FindMatchingCompoundName(target, targetNames);
				if (string.IsNullOrEmpty(compoundName))
				{
					if (progress != null)
					{
						progress.Report(string.Concat("Metadata pick: model ", modelIndex.ToString(), "/", modelFiles.Length.ToString(), " skipped, target=", target, " has no matching compound."));
					}
					continue;
				}
				// Each session is disposed after its model, so only one model is loaded at a time.
				using (InferenceSession session = new InferenceSession(modelFile))
				{
					IReadOnlyDictionary<string, string> onnxMetadata = GetOnnxMetadata(session);
					List<CompoundData> matches = (from d in compounds
						where string.Equals(d.Compound.Name, compoundName, StringComparison.OrdinalIgnoreCase)
						select d).ToList();
					int selected = 0;
					foreach (CompoundData item in matches)
					{
						cancellationToken.ThrowIfCancellationRequested();
						selected++;
						// Compounds the correction context refuses are skipped and are not counted
						// as updated; the helper may report progress on its own.
						if (!CanApplyRetentionTimeCorrection(item, retentionTimeCorrection, progress, out var referenceRt))
						{
							continue;
						}
						ApplyOnnxTextMetadata(item, onnxMetadata, true, retentionTimeCorrection.Enabled, referenceRt);
						// Threshold filtering runs only when threshold text was given, and its
						// count is used only in the progress message.
						int thresholdFiltered = (applyThreshold ? ApplyMainIntensityThresholdToAreas(item, threshold) : 0);
						updated++;
						if (progress != null)
						{
							progress.Report("Metadata pick: model " + modelIndex + "/" + modelFiles.Length + ", compound=" + compoundName + ", selected=" + selected + "/" + matches.Count + ", threshold_filtered=" + thresholdFiltered + ", updated=" + updated);
						}
					}
				}
			}
			if (progress != null)
			{
				progress.Report("Metadata pick finished. Models: " + modelFiles.Length + ", Updated: " + updated);
			}
			return updated;
		}

		/// <summary>
		/// Runs prediction inside a PeakJudgementCalculationScope that is disposed when the core
		/// returns or throws.
		/// </summary>
		private static int ApplyOnnxPredictions(List<CompoundData> selectedCompounds, string[] modelFiles, IProgress<string> progress, bool applyMetadataOnlyModels = false, string intensityThresholdText = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			using (PeakJudgementCalculationScope.Begin())
			{
				return ApplyOnnxPredictionsCore(selectedCompounds, modelFiles, progress, applyMetadataOnlyModels, intensityThresholdText, cancellationToken, null);
			}
		}

		/// <summary>
		/// For each model file it finds the matching compounds and replaces their areas with
		/// filtered model predictions. Metadata-only models are either skipped or used like
		/// ApplyOnnxMetadataOnly. Each compound handled is counted and, when given, added to
		/// analyzed.
		/// </summary>
		private static int ApplyOnnxPredictionsCore(List<CompoundData> selectedCompounds, string[] modelFiles, IProgress<string> progress, bool applyMetadataOnlyModels, string intensityThresholdText, CancellationToken cancellationToken, ISet<CompoundData> analyzed = null)
		{
			AppConfig.Load();
			bool applyThreshold = intensityThresholdText != null;
			string threshold = (applyThreshold ? NormalizeThreshold(intensityThresholdText) : null);
			List<CompoundData> compounds = (from d in selectedCompounds
				where d != null && d.Compound != null
				select d).Distinct().ToList();
			RetentionTimeCorrectionContext retentionTimeCorrection = CreateRetentionTimeCorrection(compounds, progress, cancellationToken);
			double searchTolerance = AppConfig.config_RtCorrectionSearchToleranceMinutes;
			List<string> targetNames = (from d in compounds
				select d.Compound.Name).Distinct<string>(StringComparer.OrdinalIgnoreCase).ToList();
			int updated = 0;
			int modelIndex = 0;
			foreach (string modelFile in modelFiles)
			{
				cancellationToken.ThrowIfCancellationRequested();
				modelIndex++;
				string target = Path.GetFileNameWithoutExtension(modelFile);
				if (target.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase))
				{
					target = target.Substring("unet1d_".Length);
				}
				if (progress != null)
				{
					progress.Report("AI prediction: model " + modelIndex + "/" + modelFiles.Length + " loading, target=" + target + ", updated=" + updated);
				}
				string compoundName = FindMatchingCompoundName(target, targetNames);
				if (string.IsNullOrEmpty(compoundName))
				{
					if (progress != null)
					{
						progress.Report(string.Concat("AI prediction: model ", modelIndex.ToString(), "/", modelFiles.Length.ToString(), " skipped, target=", target, " has no matching compound."));
					}
					continue;
				}
				using (InferenceSession session = new InferenceSession(modelFile))
				{
					IReadOnlyDictionary<string, string> onnxMetadata = GetOnnxMetadata(session);
					List<CompoundData> matches = (from d in compounds
						where string.Equals(d.Compound.Name, compoundName, StringComparison.OrdinalIgnoreCase)
						select d).ToList();
					// Metadata-only models are skipped unless the caller asks for them, in which
					// case this branch copies metadata exactly as ApplyOnnxMetadataOnly does.
					if (IsMetadataOnlyOnnx(session))
					{
						if (!applyMetadataOnlyModels)
						{
							if (progress != null)
							{
								progress.Report("AI prediction: model " + modelIndex + "/" + modelFiles.Length + " skipped, metadata-only ONNX, target=" + target + ".");
							}
							continue;
						}
						int metadataSelected = 0;
						foreach (CompoundData item in matches)
						{
							cancellationToken.ThrowIfCancellationRequested();
							metadataSelected++;
							if (!CanApplyRetentionTimeCorrection(item, retentionTimeCorrection, progress, out var referenceRt))
							{
								continue;
							}
							ApplyOnnxTextMetadata(item, onnxMetadata, true, retentionTimeCorrection.Enabled, referenceRt);
							int metadataThresholdFiltered = (applyThreshold ? ApplyMainIntensityThresholdToAreas(item, threshold) : 0);
							updated++;
							if (progress != null)
							{
								progress.Report("Metadata pick: model " + modelIndex + "/" + modelFiles.Length + ", compound=" + compoundName + ", selected=" + metadataSelected + "/" + matches.Count + ", threshold_filtered=" + metadataThresholdFiltered + ", updated=" + updated);
							}
						}
					}
					else
					{
						// Only the first declared input is fed. Lengths, peak width, normalization
						// and postprocess version are read from the model's metadata, with the
						// fallbacks shown.
						string inputName = session.InputMetadata.Keys.First();
						int targetLength = GetOnnxTargetLength(session, inputName);
						int referenceLength = GetOnnxMetadataInt(session, "len_ref", 0);
						int p95Length = GetOnnxMetadataInt(session, "len_p95", referenceLength);
						// The model's peak count is capped at the configured maximum number of
						// areas per compound.
						int peakCount = Math.Min(GetOnnxPeakCount(session), CompoundData.GetConfiguredMaxAreaCount());
						int peakWidthPoints = GetOnnxMetadataInt(session, "peak_width_points_median", 0);
						double peakWidthMinutes = GetOnnxMetadataDouble(session, "peak_width_minutes_median", 0.0);
						bool robustNormalization = string.Equals(GetOnnxMetadataString(session, "input_normalization", ""), "robust_p10_p99_v1", StringComparison.OrdinalIgnoreCase);
						bool postprocessV2 = GetOnnxMetadataInt(session, "postprocess_version", 0) >= 2;
						double minConfidence = AppConfig.config_AiMinConfidence;
						double minSnr = AppConfig.config_AiMinSnr;
						bool useTrainedPeakWidth = AppConfig.config_AiUseTrainedPeakWidth != 0;
						if (progress != null)
						{
							progress.Report("AI prediction: model " + modelIndex + "/" + modelFiles.Length + " running, compound=" + compoundName + ", selected=0/" + matches.Count + ", updated=" + updated);
						}
						int selected = 0;
						foreach (CompoundData match in matches)
						{
							cancellationToken.ThrowIfCancellationRequested();
							selected++;
							if (match == null || match.Compound == null || match.SeriesPoints == null || !CanApplyRetentionTimeCorrection(match, retentionTimeCorrection, progress, out var searchReferenceRt))
							{
								continue;
							}
							// Search windows are built only when RT correction is enabled, and
							// null otherwise. An empty list means the model stores no reference
							// RT, so the compound is skipped and its existing peaks stay.
							List<Tuple<double, double>> searchWindows = (retentionTimeCorrection.Enabled ? GetRetentionTimeSearchWindows(onnxMetadata, searchReferenceRt, searchTolerance) : null);
							if (searchWindows != null && searchWindows.Count == 0)
							{
								if (progress != null)
								{
									progress.Report("RT correction: skipped compound=" + compoundName + "; the model has no reference RT. Use AI Train or Meta Train to save reference ranges. Existing peaks retained.");
								}
								continue;
							}
							// Metadata is applied without the flags used in the metadata-only
							// path, and the threshold is assigned directly because all areas are
							// rebuilt and filtered below.
							ApplyOnnxTextMetadata(match, onnxMetadata, false, false, 0.0);
							if (applyThreshold)
							{
								match.Intensity_threshold = threshold;
							}
							// When no range is predicted, a model with postprocess version 2 or
							// higher clears the areas and marks the compound unselected, and that
							// counts as an update. An older model leaves the existing areas
							// untouched and is not counted.
							if (!PredictRangesWithOnnx(session, inputName, match, targetLength, referenceLength, p95Length, peakCount, peakWidthPoints, peakWidthMinutes, robustNormalization, postprocessV2, minConfidence, useTrainedPeakWidth, out var predictedRanges, searchWindows))
							{
								if (postprocessV2)
								{
									match.ClearAreas(match.Intensity_threshold, match.Area_value);
									match.SetUnselectedPeakJudgement();
									match.ReevaluatePeakJudgements();
									updated++;
									if (analyzed != null)
									{
										analyzed.Add(match);
									}
								}
								if (progress != null)
								{
									progress.Report("AI prediction: no range, compound=" + compoundName + ", selected=" + selected + "/" + matches.Count);
								}
								continue;
							}
							// Old areas are cleared before the new ones are added, so each
							// compound ends up holding only the ranges accepted from this model.
							match.ClearAreas(match.Intensity_threshold, match.Area_value);
							int accepted = 0;
							int thresholdFiltered = 0;
							int qualityFiltered = 0;
							// The cap is applied before filtering, so a range rejected here is not
							// replaced by a later prediction.
							foreach (AiPredictionRange range in predictedRanges.Take(CompoundData.GetConfiguredMaxAreaCount()))
							{
								if (!PassesAiPickIntensityThreshold(match, range, match.Intensity_threshold))
								{
									thresholdFiltered++;
									continue;
								}
								if (!PassesAiPickSignalToNoise(match, range, minSnr))
								{
									qualityFiltered++;
									continue;
								}
								// Predicted ranges are Alignment-relative, like the training
								// ranges, so Alignment is added back to store absolute times.
								match.AddArea(range.TimeFrom + match.Alignment, range.TimeTo + match.Alignment, match.Intensity_threshold, match.Area_value);
								accepted++;
							}
							// Marked unselected only when every range was filtered out; an empty
							// prediction list leaves no areas but keeps its judgement.
							if (accepted == 0 && (thresholdFiltered > 0 || qualityFiltered > 0))
							{
								match.SetUnselectedPeakJudgement();
								match.ReevaluatePeakJudgements();
							}
							updated++;
							if (analyzed != null)
							{
								analyzed.Add(match);
							}
							if (progress != null)
							{
								progress.Report("AI prediction: model " + modelIndex + "/" + modelFiles.Length + ", compound=" + compoundName + ", selected=" + selected + "/" + matches.Count + ", peak_count=" + peakCount + ", ranges=" + accepted + ", threshold_filtered=" + thresholdFiltered + ", quality_filtered=" + qualityFiltered + ", updated=" + updated);
							}
						}
					}
				}
			}
			if (progress != null)
			{
				progress.Report("AI prediction finished. Models: " + modelFiles.Length + ", Updated: " + updated);
			}
			return updated;
		}

		/// <summary>
		/// Converts the range to absolute time and checks it against the baseline over that span.
		/// Threshold text that cannot be parsed counts as 0.
		/// </summary>
		private static bool PassesAiPickIntensityThreshold(CompoundData data, AiPredictionRange range, string thresholdText)
		{
			if (data == null || range == null)
			{
				return false;
			}
			if (!TryParseDoubleFlexible(thresholdText, out var value))
			{
				value = 0.0;
			}
			double from = range.TimeFrom + data.Alignment;
			double to = range.TimeTo + data.Alignment;
			double baseline = data.CalculateBaseline(from, to, data.Area_value);
			return data.PassesIntensityThreshold(from, to, value, baseline);
		}

		/// <summary>
		/// A minimum of zero or less turns the check off. A NaN ratio, with no data or no points
		/// inside the range, fails; an infinite ratio passes.
		/// </summary>
		private static bool PassesAiPickSignalToNoise(CompoundData data, AiPredictionRange range, double minimumSnr)
		{
			if (minimumSnr <= 0.0)
			{
				return true;
			}
			double baseline;
			double noise;
			double peakHeight;
			double snr = CalculateAiSignalToNoise(data, range, out baseline, out noise, out peakHeight);
			if (!double.IsNaN(snr))
			{
				return snr >= minimumSnr;
			}
			return false;
		}

		/// <summary>
		/// Signal is the highest point inside the range minus a median baseline from nearby points.
		/// Noise is the median absolute deviation scaled by 1.4826, the usual factor that matches a
		/// Gaussian standard deviation. Example: peak 1000, baseline 100 and noise 30 give an SNR
		/// of 30.
		/// </summary>
		private static double CalculateAiSignalToNoise(CompoundData data, AiPredictionRange range, out double baseline, out double noise, out double peakHeight)
		{
			baseline = 0.0;
			noise = 0.0;
			peakHeight = 0.0;
			if (data == null || range == null || data.SeriesPoints == null || data.SeriesPoints.Length == 0)
			{
				return double.NaN;
			}
			// Reversed bounds are swapped, and the width gets a tiny floor so the nearby bands
			// still exist for a zero-width range.
			double from = Math.Min(range.TimeFrom, range.TimeTo);
			double to = Math.Max(range.TimeFrom, range.TimeTo);
			double width = Math.Max(to - from, 1E-09);
			List<double> inside = new List<double>();
			List<double> nearby = new List<double>();
			List<double> outside = new List<double>();
			foreach (SeriesPoint point in data.SeriesPoints)
			{
				double x = point.X;
				double y = point.Y;
				if (!double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(y) && !double.IsInfinity(y))
				{
					if (x >= from && x <= to)
					{
						inside.Add(y);
						continue;
					}
					outside.Add(y);
					// Nearby means within two range widths on either side: for 5.0 to 5.2 that is
					// 4.6 to 5.0 and 5.2 to 5.6. Non-finite points are ignored entirely.
					if ((x >= from - 2.0 * width && x < from) || (x > to && x <= to + 2.0 * width))
					{
						nearby.Add(y);
					}
				}
			}
			if (inside.Count == 0)
			{
				return double.NaN;
			}
			peakHeight = inside.Max();
			// At least six nearby points are needed for a local estimate; otherwise every point
			// outside the range is used. With none at all the ratio is infinite.
			List<double> noiseSource = ((nearby.Count >= 6) ? nearby : outside);
			if (noiseSource.Count == 0)
			{
				return double.PositiveInfinity;
			}
			baseline = CalculateMedian(noiseSource);
			double baselineValue = baseline;
			List<double> deviations = (from value in noiseSource
				select Math.Abs(value - baselineValue)).ToList();
			// Example: nearby values 10, 12, 11, 13, 9, 11 have median 11 and deviations 1, 1, 0,
			// 2, 2, 0, whose median is 1, so noise is 1.4826.
			noise = 1.4826 * CalculateMedian(deviations);
			if (noise <= 1E-12)
			{
				double[] values = noiseSource.OrderBy((double value) => value).ToArray();
				// When at least half the values equal the median, the MAD is zero. The spread
				// between the 10th and 90th percentiles is used instead, divided by 2.563, the
				// width of that interval for a Gaussian in standard deviations.
				noise = (CalculatePercentile(values, 0.9) - CalculatePercentile(values, 0.1)) / 2.563;
			}
			double signal = peakHeight - baseline;
			// A flat baseline with zero noise gives an infinite ratio for a positive signal, and 0
			// for a zero, negative or NaN signal.
			if (noise <= 1E-12)
			{
				if (!(signal > 0.0))
				{
					return 0.0;
				}
				return double.PositiveInfinity;
			}
			return signal / noise;
		}
	}
}
