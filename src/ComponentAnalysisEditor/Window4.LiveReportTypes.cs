/*
 * Defines the nested data types behind this window's live report and principal component analysis.
 * LivePublication applies a run of cell writes to the active workbook under its workbook-set lock
 * and keeps an undo list as it goes. After the constructor, callers make Set or SetColor calls,
 * interleaved with PulseAsync and CalculateAsync. Commit then copies the recorded writes into
 * sheet snapshots, and FinishAsync releases the lock and clears the window's flags. If Commit
 * never ran, FinishAsync first rolls the remembered cells back.
 */
using MCAT.Automation;
using Microsoft.Win32;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;
using Color = SpreadsheetGear.Color;
namespace ComponentAnalysisEditor
{
	public partial class Window4 : Window, IComponentConnector
	{
		private partial class PcaInput
		{
			public List<string> SampleNames { get; set; } = new List<string>();

			public List<string> FeatureNames { get; set; } = new List<string>();

			public string ScoreLabel { get; set; } = "Sample";

			public string FeatureLabel { get; set; } = "Compound";

			public string ScoreTargetDescription { get; set; } = "Samples";

			public List<string> ScoreGroupNames { get; set; } = new List<string>();

			public List<string> RawSampleNames { get; set; } = new List<string>();

			public List<string> RawCompoundNames { get; set; } = new List<string>();

			public List<string> RawSampleGroupNames { get; set; } = new List<string>();
		}

		private class PcaResult
		{
			public double[] EigenValues { get; set; }

			public double[] ExplainedVariance { get; set; }

			public double[] CumulativeVariance { get; set; }

			public double[,] Scores { get; set; }

			public double[,] Loadings { get; set; }

			/// <summary>
			/// Derived from EigenValues alone, so a result whose eigenvalues were never set reports
			/// zero components rather than throwing.
			/// </summary>
			public int ComponentCount
			{
				get
				{
					if (EigenValues != null)
					{
						return EigenValues.Length;
					}
					return 0;
				}
			}
		}

		private sealed class PcaWorkerResult
		{
			public PcaInput Input;

			public PcaResult Result;

			public string Error;
		}

		private sealed class ConcentrationReportGroup
		{
			public global::System.Tuple<string, string> Key;

			public string Identity;

			public int AreaIndex;

			public int FirstRow;

			public List<int> SourceRows;
		}

		private sealed class SampleRequantificationInput
		{
			public readonly CompoundData Data;

			public readonly int AreaIndex;

			public readonly int AreaCount;

			public readonly double Response;

			public readonly double Slope;

			public readonly double Intercept;

			public SampleRequantificationInput(CompoundData data, int areaIndex, int areaCount, double response, double slope, double intercept)
			{
				Data = data;
				AreaIndex = areaIndex;
				AreaCount = areaCount;
				Response = response;
				Slope = slope;
				Intercept = intercept;
			}
		}

		private sealed class ConcentrationDependencyMap
		{
			public readonly HashSet<CompoundData> AllSources = new HashSet<CompoundData>();

			public readonly Dictionary<int, List<LiveSourcePosition>> Sources = new Dictionary<int, List<LiveSourcePosition>>();

			public readonly Dictionary<int, ConcentrationReportGroup> SummaryGroups = new Dictionary<int, ConcentrationReportGroup>();

			public readonly Dictionary<int, ConcentrationReportGroup> CalibrationGroups = new Dictionary<int, ConcentrationReportGroup>();

			public readonly Dictionary<ConcentrationReportGroup, int> SummaryRows = new Dictionary<ConcentrationReportGroup, int>();

			public readonly Dictionary<int, HashSet<int>> NormalizedRows = new Dictionary<int, HashSet<int>>();

			public readonly HashSet<int> Standards = new HashSet<int>();

			public List<ConcentrationReportGroup> Groups;
		}

		private sealed class CalibrationSampleLayout
		{
			public int SummaryOffset;

			public int OutputColumn;

			public string Header;

			public double Concentration;

			public bool IsCalibration;
		}

		private sealed class LiveCell
		{
			public string Sheet;

			public int Row;

			public int Column;

			public object Value;

			public Color? Color;
		}

		/// <summary>
		/// Value key for a report cell; equality and hashing cover sheet name, row and column
		/// together.
		/// </summary>
		private struct LiveCellKey : IEquatable<LiveCellKey>
		{
			public string Sheet;

			public int Row;

			public int Column;

			public bool Equals(LiveCellKey other)
			{
				// Sheet names compare with string ==, which is ordinal and case-sensitive, so
				// "Report" and "report" are different keys.
				if (Sheet == other.Sheet && Row == other.Row)
				{
					return Column == other.Column;
				}
				return false;
			}

			public override bool Equals(object obj)
			{
				if (obj is LiveCellKey)
				{
					return Equals((LiveCellKey)obj);
				}
				return false;
			}

			public override int GetHashCode()
			{
				// Sheet must be non-null whenever the key is hashed. The combine is ((h * 397) ^
				// Row) * 397 ^ Column; for example, row 2 and column 3 give ((h * 397) ^ 2) * 397
				// ^ 3, wrapping on overflow in the default unchecked context.
				return ((Sheet.GetHashCode() * 397) ^ Row) * 397 ^ Column;
			}
		}

		private sealed class LiveInput
		{
			public bool IsPartial;

			public Dictionary<LiveCellKey, LiveCell> Cells = new Dictionary<LiveCellKey, LiveCell>();

			public LiveSourceIndex SourceIndex;

			public string Signature;

			public string StructureSignature;

			public bool HasCellReferences;

			public bool LabSolDbEnabled;

			public bool CalibrationSelectionReset;

			public CancellationToken Cancellation;

			public Action<string> Progress;

			/// <summary>
			/// Keys match case-insensitively, so "STD1" and "std1" share one concentration entry.
			/// </summary>
			public readonly Dictionary<string, double> Concentrations = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

			public int Rows;

			public int Samples;

			public int MetadataRows;

			public int Quant;

			public int Intercept;

			public double Limit;

			public CalibrationWeightingMode Weighting;

			public byte[] Template;

			public List<LiveCalibrationOverride> Overrides;

			public List<TransitionReportRow> TransitionRows;

			public LiveTransitionReferenceMap TransitionReferences;
		}

		private sealed class LiveCalibrationOverride
		{
			public string Name;

			public string Comment;

			public int Occurrence;

			public string[] ExcludedSamples;

			public CalibrationWeightingMode Weighting;
		}

		private sealed class LiveSheet
		{
			public string Name;

			public int Rows;

			public int Columns;

			public object[,] Values;

			public bool[,] Formulas;

			/// <summary>
			/// Values, Formulas and Colors are parallel arrays indexed [row, column]; Commit only
			/// writes positions below Rows and Columns.
			/// </summary>
			public Color[,] Colors;
		}

		/// <summary>
		/// FontColor stays null unless Remember was asked to preserve the font; a null FontColor
		/// means FinishAsync leaves the font untouched on rollback.
		/// </summary>
		private sealed class LiveUndoCell
		{
			public IRange Cell;

			public object Value;

			public bool Formula;

			public Color Color;

			public Color? FontColor;
		}

		private sealed class LiveSourcePosition
		{
			public CompoundData Data;

			public readonly List<global::System.Tuple<int, ReportRowInfo>> Rows = new List<global::System.Tuple<int, ReportRowInfo>>();

			public int SampleIndex;

			public int CompoundIndex;

			public int Areas;

			public string Name;

			public string Comment;

			public string Comment2;

			public string Q1;

			public string Q2;

			public string Q3;

			public string Istd;

			public string Calibration;

			public bool SameMetadata()
			{
				// Compares the metadata captured in this position against the live CompoundData.
				// The && chain short-circuits, so GetReportAreas runs only when every text field
				// still matches. A null Compound yields a null name, which matches only a null
				// Name.
				if (Data.Compound?.Name == Name && Data.Comment == Comment && Data.Comment2 == Comment2 && Data.Q1 == Q1 && Data.Q2 == Q2 && Data.Q3 == Q3 && Data.ISTD == Istd && Data.Calib == Calibration)
				{
					return GetReportAreas(Data).Count == Areas;
				}
				return false;
			}
		}

		private sealed class LiveSourceSample
		{
			public Sample Sample;

			public List<CompoundData> Data;

			public int Count;

			public string Name;

			public string Group;

			public string Concentration;

			public bool IsCurrent()
			{
				// Data is compared by reference, so a replaced list counts as stale even with
				// identical contents. A null Sample.Data counts as zero entries.
				if (Data == Sample.Data && Count == (Sample.Data?.Count ?? 0) && Name == Sample.Name && Group == Sample.GroupName)
				{
					return Concentration == Sample.CalibrationConcentrationText;
				}
				return false;
			}
		}

		private sealed class LiveSourceIndex
		{
			public readonly Dictionary<CompoundData, LiveSourcePosition> Positions = new Dictionary<CompoundData, LiveSourcePosition>();

			public readonly Dictionary<int, CompoundData> LastMetadataSource = new Dictionary<int, CompoundData>();

			public LiveSourceSample[] Samples;

			public int MaxAreas;
		}

		private sealed class LiveTransitionReferenceGroup
		{
			public readonly List<global::System.Tuple<string, int, int, string>> Formats = new List<global::System.Tuple<string, int, int, string>>();

			public int SummaryRow;

			public int PrimarySourceRow;

			public List<TransitionReportRow> Members;

			public Color DefaultColor;
		}

		private sealed class LiveTransitionReferenceMap
		{
			public int[] SourceColumns;

			public int[] CalculatedColumns;

			public int SlopeColumn;

			public int ZeroSlopeColumn;

			public int InterceptColumn;

			public readonly Dictionary<int, LiveTransitionReferenceGroup> Groups = new Dictionary<int, LiveTransitionReferenceGroup>();

			public readonly Dictionary<int, int> SourceGroups = new Dictionary<int, int>();
		}

		private sealed class LiveSnapshotWrite
		{
			public LiveCellKey Key;

			/// <summary>
			/// Holds formula text when Formula is true and the plain value otherwise, mirroring how
			/// Record reads the cell.
			/// </summary>
			public object Value;

			public bool Formula;

			public Color Color;
		}

		private sealed class LivePublication
		{
			/// <summary>
			/// Only one of these is meant to run at a time per window, because the constructor and
			/// FinishAsync set and clear the window's liveReportApplying and
			/// isRefreshingCalibrationQualityColors flags.
			/// </summary>
			private readonly Window4 owner;

			private readonly CancellationToken token;

			private readonly bool allowYield;

			private readonly SheetViewportState viewport;

			private readonly Stopwatch slice = Stopwatch.StartNew();

			private readonly List<LiveUndoCell> undo = new List<LiveUndoCell>();

			private readonly Dictionary<LiveCellKey, LiveSnapshotWrite> writes = new Dictionary<LiveCellKey, LiveSnapshotWrite>();

			internal readonly IWorkbook Book;

			private bool locked;

			private bool committed;

			internal LivePublication(Window4 owner, CancellationToken token, bool allowYield)
			{
				this.owner = owner;
				this.token = token;
				this.allowYield = allowYield;
				// Cancellation is checked before any window state changes, so a cancelled request
				// leaves the flags and locks untouched.
				token.ThrowIfCancellationRequested();
				viewport = owner.CaptureViewportForDocking();
				// wiz4's lock is held only long enough to read ActiveWorkbook. All later work uses
				// the workbook set's own lock, taken at the end of the constructor.
				owner.wiz4.GetLock();
				try
				{
					Book = owner.wiz4.ActiveWorkbook;
				}
				finally
				{
					owner.wiz4.ReleaseLock();
				}
				owner.liveReportApplying = true;
				owner.isRefreshingCalibrationQualityColors = true;
				owner.UpdateLiveReportControls();
				Lock();
			}

			private void Lock()
			{
				// The locked flag makes Lock and Unlock idempotent, so PulseAsync, CalculateAsync
				// and FinishAsync can call them freely without double-acquiring or over-releasing.
				if (!locked)
				{
					Book.WorkbookSet.GetLock();
					locked = true;
				}
			}

			private void Unlock()
			{
				if (locked)
				{
					Book.WorkbookSet.ReleaseLock();
					locked = false;
				}
			}

			internal void Remember(IRange cell, bool preserveFont = false)
			{
				// A formula cell saves its formula text rather than its computed value, so a
				// rollback restores the formula itself.
				bool hasFormula = cell.HasFormula;
				undo.Add(new LiveUndoCell
				{
					Cell = cell,
					Formula = hasFormula,
					Value = (hasFormula ? cell.Formula : cell.Value),
					Color = cell.Interior.Color,
					FontColor = (preserveFont ? new Color?(cell.Font.Color) : null)
				});
			}

			/// <summary>
			/// Snapshots the cell's current state after any write. Repeated calls for one cell
			/// overwrite each other, so Commit sees only the final state.
			/// </summary>
			internal void Record(IRange cell)
			{
				LiveCellKey cellKey = new LiveCellKey
				{
					Sheet = cell.Worksheet.Name,
					Row = cell.Row,
					Column = cell.Column
				};
				bool hasFormula = cell.HasFormula;
				writes[cellKey] = new LiveSnapshotWrite
				{
					Key = cellKey,
					Formula = hasFormula,
					Value = (hasFormula ? cell.Formula : cell.Value),
					Color = cell.Interior.Color
				};
			}

			internal bool Set(IRange cell, object value, bool formula, Color? color = null)
			{
				// A held status cell is neither changed nor recorded, and the call reports no
				// change.
				if (HoldConcentrationReportStatus(cell.Worksheet.Name, cell.Row, cell.Column))
				{
					return false;
				}
				// A held color keeps the value update but drops the requested color, and with it
				// any foreground change.
				if (HoldConcentrationReportColor(cell.Worksheet.Name, cell.Row, cell.Column))
				{
					color = null;
				}
				bool hasFormula = cell.HasFormula;
				object currentValue = (hasFormula ? cell.Formula : cell.Value);
				// A switch between formula and constant counts as a change even when the texts are
				// equal.
				bool valueChanged = formula != hasFormula || !object.Equals(currentValue, value);
				bool colorChanged = color.HasValue && !cell.Interior.Color.Equals(color.Value);
				// The foreground is derived only when a fill color is requested; a value-only
				// write never touches the font.
				Color? reportPublicationForeground = ((!color.HasValue) ? null : GetReportPublicationForeground(cell, color.Value));
				bool fontColorChanged = reportPublicationForeground.HasValue && !cell.Font.Color.Equals(reportPublicationForeground.Value);
				if (valueChanged || colorChanged || fontColorChanged)
				{
					// The prior state is remembered before any mutation, and only for cells that
					// actually change, so the undo list stays small. Font color is captured only
					// when it is about to change.
					Remember(cell, fontColorChanged);
					if (valueChanged)
					{
						SetLiveCellValue(cell, value, formula);
					}
					if (colorChanged)
					{
						cell.Interior.Color = color.Value;
					}
					if (fontColorChanged)
					{
						cell.Font.Color = reportPublicationForeground.Value;
					}
				}
				// Recorded even when nothing changed, so Commit still refreshes the snapshot for
				// every cell this publication touched.
				Record(cell);
				// The return value reflects only the value; a color-only change returns false.
				return valueChanged;
			}

			internal void SetColor(IRange cell, Color color)
			{
				bool hasFormula = cell.HasFormula;
				// Rewrites the cell's current formula or value, so valueChanged is false and only
				// the fill and foreground can differ.
				Set(cell, hasFormula ? cell.Formula : cell.Value, hasFormula, color);
			}

			internal async Task PulseAsync()
			{
				token.ThrowIfCancellationRequested();
				// Without yielding, this is just a cancellation checkpoint. Otherwise it yields
				// only after a 12 ms slice, e.g. at 15 ms elapsed but not at 8 ms.
				if (!allowYield || slice.ElapsedMilliseconds < 12)
				{
					return;
				}
				// The workbook lock is released across the dispatcher yield so the UI can render.
				// Cancellation is rechecked before the lock is retaken.
				Unlock();
				await Dispatcher.Yield(DispatcherPriority.Background);
				token.ThrowIfCancellationRequested();
				Lock();
				slice.Restart();
			}

			internal async Task CalculateAsync()
			{
				token.ThrowIfCancellationRequested();
				if (allowYield)
				{
					// The lock is dropped while waiting so the wait can proceed, then retaken. The
					// non-yielding path calculates synchronously under the held lock.
					Unlock();
					await WaitForLiveWorkbookCalculationAsync(Book.WorkbookSet, token);
					Lock();
				}
				else
				{
					Book.WorkbookSet.Calculate();
				}
				token.ThrowIfCancellationRequested();
			}

			internal void Commit(Dictionary<string, LiveSheet> snapshots)
			{
				// Checked first, so a cancelled commit leaves committed false and FinishAsync
				// rolls everything back.
				token.ThrowIfCancellationRequested();
				foreach (LiveSnapshotWrite write in writes.Values)
				{
					LiveSheet snapshot;
					// Writes for sheets without a snapshot, or outside its bounds, are skipped
					// silently. A null dictionary copies nothing but still marks the publication
					// committed.
					if (snapshots != null && snapshots.TryGetValue(write.Key.Sheet, out snapshot) && write.Key.Row < snapshot.Rows && write.Key.Column < snapshot.Columns)
					{
						snapshot.Values[write.Key.Row, write.Key.Column] = write.Value;
						snapshot.Formulas[write.Key.Row, write.Key.Column] = write.Formula;
						snapshot.Colors[write.Key.Row, write.Key.Column] = write.Color;
					}
				}
				committed = true;
			}

			internal async Task FinishAsync()
			{
				LiveUndoCell c;
				try
				{
					if (!committed && !owner.liveReportClosed)
					{
						Lock();
						// Restores newest-first, so a cell changed twice is left at its earliest
						// remembered state. For undo entries [original, afterFirst], afterFirst is
						// restored first and original last.
						for (int i = undo.Count - 1; i >= 0; i--)
						{
							c = undo[i];
							SetLiveCellValue(c.Cell, c.Value, c.Formula);
							c.Cell.Interior.Color = c.Color;
							if (c.FontColor.HasValue)
							{
								c.Cell.Font.Color = c.FontColor.Value;
							}
							if (allowYield && slice.ElapsedMilliseconds >= 12)
							{
								Unlock();
								await Dispatcher.Yield(DispatcherPriority.Background);
								// If the window closed during the yield, restoration stops without
								// relocking. The following recalculation is then skipped because
								// locked is false.
								if (owner.liveReportClosed)
								{
									break;
								}
								Lock();
								slice.Restart();
							}
						}
						if (locked)
						{
							Book.WorkbookSet.Calculate();
						}
					}
				}
				finally
				{
					// Runs on every path, including cancellation, so the lock and flags never stay
					// set. The viewport is restored only while the same workbook remains active.
					Unlock();
					owner.isRefreshingCalibrationQualityColors = false;
					owner.liveReportApplying = false;
					if (!owner.liveReportClosed && Book == owner.wiz4.ActiveWorkbook)
					{
						owner.RestoreViewportForDocking(viewport);
					}
					owner.UpdateLiveReportControls();
				}
			}
		}

		private sealed class TransitionReportRow
		{
			/// <summary>
			/// Row and AreaIndex tie this entry to its sheet row and report area. Minimum and
			/// Maximum pair with Role for the transition's range.
			/// </summary>
			public int Row;

			public int AreaIndex;

			public string Name;

			public string Group;

			public string Comment;

			public string Transition;

			public string Istd;

			public string Calibration;

			public TransitionRole Role;

			public double Minimum;

			public double Maximum;
		}
	}
}
