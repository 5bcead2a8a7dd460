/*
 * Loads RT reference rows from an Excel workbook into a RetentionTimeTable. Read copies the file
 * into a size-capped in-memory snapshot and checks ZIP limits for xlsx. It then opens the snapshot
 * with NPOI, picks the sheet and header row by matching normalized labels, and hands that header
 * to ReadRows to parse each data row. A header label may carry a minutes or seconds unit, which
 * becomes a per-column factor to minutes. Cell text may carry its own unit or a "center ± half"
 * pair. Size, format and value problems are raised as InvalidDataException with a sheet/row
 * location, and formula cells use their saved cached results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ComponentAnalysisEditor;

/// <summary>
/// test-data/RT.xlsx と同じ構造（先頭シートの 1 行目がヘッダー）の RT 情報ファイルを読み込む。
/// 列はヘッダー名で解決するため、列順・位置の変更に依存しない。
/// </summary>
internal static class RetentionTimeSheetReader
{
    /// <summary>
    /// Limits: 64 MB raw file, 256 sheets, at most 100000 rows, since the check rejects a 0-based
    /// LastRowNum of 100000 or more. The header search looks only at the first 100 rows and 256
    /// columns.
    /// </summary>
    private const long MaxFileBytes = 67108864L;
    private const int MaxSheets = 256;
    private const int MaxRows = 100000;
    private const int HeaderScanRows = 100;
    private const int HeaderScanColumns = 256;

    /// <summary>
    /// Runs snapshot, archive check, NPOI load, sheet count, header selection, header errors, unit
    /// errors and then rows, in that order. A null or blank sheetName means the single visible
    /// sheet with a usable header is chosen.
    /// </summary>
    internal static RetentionTimeTable Read(string path, string sheetName = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("RT 情報を読み込む Excel ファイルを指定してください。", nameof(path));
        // The full path is what ReadRows stores as the table's SourcePath.
        string fullPath = Path.GetFullPath(path);
        string extension = Path.GetExtension(fullPath);
        // Only the file name is checked here; the actual container type is detected later from the
        // bytes.
        if (!string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("RT 情報は .xlsx または .xls ファイルから読み込めます。");

        // 検証から解析までを同じ内容に固定する。外部ファイルは検証後に変更され得るため、
        // 一度メモリに読み込んだ内容だけを検証・解析する。
        using MemoryStream snapshot = ReadSnapshot(fullPath);
        // ValidateArchiveSize leaves the stream at position 0, so NPOI reads from the start.
        ValidateArchiveSize(snapshot);
        NPOI.SS.UserModel.IWorkbook workbook;
        try
        {
            workbook = NPOI.SS.UserModel.WorkbookFactory.Create(snapshot, true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new InvalidDataException("Excel ファイルを読み込めません。破損、暗号化、または非対応の形式をご確認ください。", ex);
        }
        try
        {
            if (workbook.NumberOfSheets > MaxSheets)
                throw new InvalidDataException("Excel のシート数が上限 (256) を超えています。");
            Header header = SelectHeader(workbook, sheetName);
            // Error is set when a header row has two columns of the same kind; FindHeader still
            // returns such a row, and it is rejected here.
            if (!string.IsNullOrEmpty(header.Error))
                throw new InvalidDataException(header.Error);
            // HalfWindow and PeakWidth are null when their columns are absent, hence the ?.
            // operator. The name column never gets a UnitError, because a name label with a unit
            // is not classified at all.
            foreach (Column optionalColumn in new[] { header.Rt, header.HalfWindow, header.PeakWidth })
            {
                if (optionalColumn?.UnitError != null)
                    throw new InvalidDataException("シート「" + header.Sheet.SheetName + "」: " + optionalColumn.UnitError);
            }
            // ReadRows reads cells from header.Sheet, so it must run before the workbook is closed
            // in the finally block.
            return ReadRows(fullPath, header);
        }
        finally
        {
            workbook.Close();
        }
    }

    /// <summary>
    /// Checks for the ZIP signature bytes 0x50 0x4B. Streams shorter than 4 bytes, or starting with
    /// anything else, are passed through as legacy .xls. Only the uncompressed sizes declared by
    /// each entry are summed; nothing is extracted.
    /// </summary>
    private static void ValidateArchiveSize(MemoryStream snapshot)
    {
        // xlsx/xlsm は ZIP コンテナー。NPOI は展開内容をメモリに載せるため、
        // 展開後の合計と項目数を NPOI 本体へ渡す前に検査する。
        if (snapshot.Length < 4L || snapshot.ReadByte() != 0x50 || snapshot.ReadByte() != 0x4B)
        {
            // ReadByte advanced the position by up to two bytes, so it is rewound before
            // returning.
            snapshot.Position = 0L;
            return; // 旧 .xls は OLE コンテナー。
        }
        snapshot.Position = 0L;
        try
        {
            // IsStreamOwner = false keeps the snapshot open after the ZipFile is disposed, because
            // NPOI still has to read it.
            var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(snapshot)
            {
                IsStreamOwner = false,
            };
            using (zip)
            {
                long total = 0L;
                if (zip.Count > 10000L)
                    throw new InvalidDataException("Excel 内部ファイル数が上限 (10000) を超えています。");
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zip)
                {
                    if (entry.IsCrypted)
                        throw new InvalidDataException("暗号化された Excel は読み込めません。暗号化を解除したコピーを使用してください。");
                    // Comparing against 256 MB minus the running total avoids overflow in total +
                    // Size. For example, a total of 200 MB plus a 100 MB entry gives 100 MB > 56
                    // MB, so it throws. Negative sizes are rejected as well.
                    if (entry.Size < 0 || entry.Size > 268435456L - total)
                        throw new InvalidDataException("Excel の展開後サイズが上限 (256 MB) を超えています。");
                    total += entry.Size;
                }
            }
        }
        catch (ICSharpCode.SharpZipLib.Zip.ZipException ex)
        {
            // Only ZipException is converted here; the InvalidDataException thrown for limits
            // inside the try passes through unchanged.
            throw new InvalidDataException("Excel ファイルを読み込めません。破損した ZIP コンテナーです。", ex);
        }
        finally
        {
            // Rewinds on every path through the try, whether it passed or threw.
            snapshot.Position = 0L;
        }
    }

    /// <summary>
    /// Copies the whole file into memory, failing once the copy would exceed 64 MB.
    /// FileShare.ReadWrite allows reading a file that another process still holds open for writing.
    /// </summary>
    private static MemoryStream ReadSnapshot(string path)
    {
        var memory = new MemoryStream();
        try
        {
            using (FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The declared length is checked first so empty or oversized files fail before any
                // copying.
                if (input.Length == 0 || input.Length > MaxFileBytes)
                    throw new InvalidDataException("Excel ファイルは空ではない 64 MB 以下のファイルを指定してください。");
                byte[] buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The running total is checked again while copying, because the file can grow
                    // after its Length was read.
                    if (memory.Length + read > MaxFileBytes)
                        throw new InvalidDataException("Excel ファイルのサイズが上限 (64 MB) を超えています。");
                    memory.Write(buffer, 0, read);
                }
            }
            // Rewound so the caller's first read starts at byte 0.
            memory.Position = 0L;
            return memory;
        }
        catch
        {
            // On any failure the buffer is disposed before the exception is rethrown, since no
            // caller will receive it.
            memory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A named sheet is matched after trimming and case-insensitively, and it may be hidden.
    /// Without a name, only visible sheets are scanned, and exactly one of them must contain a
    /// header; otherwise the error lists the candidate sheet names.
    /// </summary>
    private static Header SelectHeader(NPOI.SS.UserModel.IWorkbook workbook, string sheetName)
    {
        if (!string.IsNullOrWhiteSpace(sheetName))
        {
            NPOI.SS.UserModel.ISheet sheet = Enumerable.Range(0, workbook.NumberOfSheets)
                .Select(workbook.GetSheetAt)
                .FirstOrDefault(s => string.Equals(s.SheetName, sheetName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (sheet == null) throw new InvalidDataException("Excel にシート「" + sheetName + "」がありません。");
            Header named = FindHeader(sheet);
            if (named == null) throw MissingHeader(sheet.SheetName);
            return named;
        }
        var candidates = new List<Header>();
        for (int i = 0; i < workbook.NumberOfSheets; i++)
        {
            if (!workbook.IsSheetHidden(i) && !workbook.IsSheetVeryHidden(i))
            {
                Header header = FindHeader(workbook.GetSheetAt(i));
                if (header != null) candidates.Add(header);
            }
        }
        if (candidates.Count == 0) throw MissingHeader(null);
        if (candidates.Count > 1) throw new InvalidDataException(
            "RT 情報を含むシートが複数あります。sheet を指定してください: "
            + string.Join(", ", candidates.Select(h => h.Sheet.SheetName)));
        return candidates[0];
    }

    /// <summary>
    /// A null sheetName produces the message for the search across all visible sheets.
    /// </summary>
    private static InvalidDataException MissingHeader(string sheetName)
    {
        return new InvalidDataException(
            (sheetName == null ? "可視シート" : "シート「" + sheetName + "」")
            + "の先頭 100 行に、化合物名と RT 中心値の列見出しがありません。"
            + "例: 化合物名 / RT (分)。");
    }

    /// <summary>
    /// Builds a fresh Header for each row, so columns found on a row lacking either the name or RT
    /// column are discarded. The first row with both columns wins; half-window and peak-width
    /// columns are optional. Missing rows are skipped.
    /// </summary>
    private static Header FindHeader(NPOI.SS.UserModel.ISheet sheet)
    {
        int lastRow = Math.Min(sheet.LastRowNum, HeaderScanRows - 1);
        for (int rowIndex = 0; rowIndex <= lastRow; rowIndex++)
        {
            NPOI.SS.UserModel.IRow row = sheet.GetRow(rowIndex);
            if (row == null) continue;
            var header = new Header { Sheet = sheet, RowIndex = rowIndex };
            // LastCellNum is one past the last cell index and negative for an empty row, in which
            // case the loop does not run.
            int lastColumn = Math.Min((int)row.LastCellNum, HeaderScanColumns);
            for (int columnIndex = 0; columnIndex < lastColumn; columnIndex++)
            {
                string label = CachedHeaderText(row.GetCell(columnIndex));
                if (string.IsNullOrWhiteSpace(label)) continue;
                ColumnKind kind = ClassifyHeader(label, out double minutesPerUnit, out string unitError);
                if (kind == ColumnKind.None) continue;
                var column = new Column { Index = columnIndex, MinutesPerUnit = minutesPerUnit, UnitError = unitError };
                // A repeated kind records Error but does not stop the scan. The later column still
                // replaces the earlier one, and Read rejects the header afterwards.
                if ((kind == ColumnKind.CompoundName && header.Name != null)
                    || (kind == ColumnKind.RetentionTime && header.Rt != null)
                    || (kind == ColumnKind.HalfWindow && header.HalfWindow != null)
                    || (kind == ColumnKind.PeakWidth && header.PeakWidth != null))
                {
                    header.Error = "シート「" + sheet.SheetName + "」の " + (rowIndex + 1)
                        + " 行に同じ種類の列見出しが複数あります。列を一つにしてください。";
                }
                switch (kind)
                {
                    case ColumnKind.CompoundName: header.Name = column; break;
                    case ColumnKind.RetentionTime: header.Rt = column; break;
                    case ColumnKind.HalfWindow: header.HalfWindow = column; break;
                    case ColumnKind.PeakWidth: header.PeakWidth = column; break;
                }
            }
            if (header.Name != null && header.Rt != null) return header;
        }
        return null;
    }

    /// <summary>
    /// Only string cells, or formulas whose cached result is a string, can be headers; numeric or
    /// date header cells are ignored.
    /// </summary>
    private static string CachedHeaderText(NPOI.SS.UserModel.ICell cell)
    {
        if (cell == null) return null;
        NPOI.SS.UserModel.CellType type = cell.CellType == NPOI.SS.UserModel.CellType.Formula
            ? cell.CachedFormulaResultType
            : cell.CellType;
        return type == NPOI.SS.UserModel.CellType.String ? cell.StringCellValue : null;
    }

    /// <summary>
    /// Splits a label into a base name and an optional unit, then maps the unit to a factor in
    /// minutes. For example, "RT (sec)" normalizes to "rt(sec)", giving base "rt", unit "sec",
    /// RetentionTime and factor 1/60. "RT分" has no bracket, so the suffix 分 splits off to give base
    /// "rt" and factor 1.
    /// </summary>
    private static ColumnKind ClassifyHeader(string label, out double factor, out string unitError)
    {
        string normalized = NormalizeHeader(label);
        string baseName = normalized;
        string unit = null;
        factor = 1.0;
        unitError = null;
        int parenthesis = normalized.IndexOfAny(new[] { '(', '[', '{' });
        if (parenthesis >= 0 && (normalized.EndsWith(")", StringComparison.Ordinal) || normalized.EndsWith("]", StringComparison.Ordinal) || normalized.EndsWith("}", StringComparison.Ordinal)))
        {
            baseName = normalized.Substring(0, parenthesis);
            // The length minus the bracket position minus 2 leaves out both the opening and the
            // closing bracket.
            unit = normalized.Substring(parenthesis + 1, normalized.Length - parenthesis - 2);
        }
        else
        {
            // A suffix is split off only when the remaining text is a known base name, so labels
            // that merely end in these letters are left whole. Bare "m" and "s" are accepted only
            // inside brackets.
            foreach (string candidate in new[] { "minutes", "minute", "seconds", "second", "mins", "min", "secs", "sec", "分", "秒" })
            {
                if (!normalized.EndsWith(candidate, StringComparison.Ordinal)) continue;
                string candidateBase = normalized.Substring(0, normalized.Length - candidate.Length);
                if (BaseHeaderKind(candidateBase) != ColumnKind.None)
                {
                    baseName = candidateBase;
                    unit = candidate;
                    break;
                }
            }
        }

        ColumnKind kind = BaseHeaderKind(baseName);
        // Unknown labels return None with factor 1 and no error, so the column is simply ignored.
        if (kind == ColumnKind.None) return kind;
        // A compound-name label with a unit is not treated as a header column.
        if (kind == ColumnKind.CompoundName && unit != null) return ColumnKind.None;
        if (unit != null)
        {
            // An unsupported unit still returns the kind with UnitError set, so the column counts
            // toward the header and Read then throws its message.
            if (new[] { "min", "mins", "minute", "minutes", "m", "分" }.Contains(unit)) factor = 1.0;
            else if (new[] { "sec", "secs", "second", "seconds", "s", "秒" }.Contains(unit)) factor = 1.0 / 60.0;
            else unitError = "列「" + label + "」の単位は非対応です。分 (min) または秒 (sec) を指定してください。";
        }
        return kind;
    }

    /// <summary>
    /// Applies NormalizeValue and lowercasing, then drops whitespace, '_', '-' and '.'. For
    /// example, "Retention_Time (min)" becomes "retentiontime(min)".
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return new string(NormalizeValue(value)
            .ToLowerInvariant()
            .Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-' && c != '.')
            .ToArray());
    }

    /// <summary>
    /// Requires an exact match of the normalized base name; a bare "±" counts as a half-window
    /// column.
    /// </summary>
    private static ColumnKind BaseHeaderKind(string name) => name switch
    {
        "compound" or "compoundname" or "name" or "化合物名" or "化合物" or "物質名"
            => ColumnKind.CompoundName,
        "rtcenter" or "targetrt" or "保持時間" or "rt" or "retentiontime"
            or "retentiontimecenter" or "expectedrt" or "rt中心値" or "保持時間中心値"
            => ColumnKind.RetentionTime,
        "検索半幅" or "rt±" or "±rt" or "rt許容幅" or "rt許容差" or "検索窓半幅"
            or "保持時間±" or "±保持時間" or "rttolerance" or "searchhalfwindow"
            or "rtsearchhalfwindow" or "±" or "retentiontime±" or "±retentiontime"
            => ColumnKind.HalfWindow,
        "ピーク幅" or "全ピーク幅" or "peakwidth" => ColumnKind.PeakWidth,
        _ => ColumnKind.None,
    };

    /// <summary>
    /// Reads every row below the header. A row is skipped only when its name, RT, half-window and
    /// peak-width cells are all empty; other columns are ignored. Names are deduplicated
    /// case-insensitively: an identical repeat is merged and counted for a warning, a conflicting
    /// repeat throws, and the first occurrence is kept.
    /// </summary>
    private static RetentionTimeTable ReadRows(string path, Header header)
    {
        if (header.Sheet.LastRowNum >= MaxRows)
            throw new InvalidDataException("シート「" + header.Sheet.SheetName + "」の行数が上限 (100000) を超えています。");
        var table = new RetentionTimeTable { SourcePath = path, SheetName = header.Sheet.SheetName };
        var seen = new Dictionary<string, RetentionTimeEntry>(StringComparer.OrdinalIgnoreCase);
        int formulaCacheUsed = 0;
        int duplicates = 0;
        for (int rowIndex = header.RowIndex + 1; rowIndex <= header.Sheet.LastRowNum; rowIndex++)
        {
            NPOI.SS.UserModel.IRow row = header.Sheet.GetRow(rowIndex);
            if (row == null) continue;
            NPOI.SS.UserModel.ICell nameCell = row.GetCell(header.Name.Index);
            NPOI.SS.UserModel.ICell rtCell = row.GetCell(header.Rt.Index);
            // An absent optional column yields a null cell, which IsEmpty treats as empty.
            NPOI.SS.UserModel.ICell halfCell = header.HalfWindow == null ? null : row.GetCell(header.HalfWindow.Index);
            NPOI.SS.UserModel.ICell widthCell = header.PeakWidth == null ? null : row.GetCell(header.PeakWidth.Index);
            string rowLabel = "シート「" + header.Sheet.SheetName + "」 " + (rowIndex + 1) + " 行";
            if (IsEmpty(nameCell) && IsEmpty(rtCell) && IsEmpty(halfCell) && IsEmpty(widthCell)) continue;

            string compoundName = ReadName(nameCell, rowLabel, ref formulaCacheUsed);
            // The RT cell may itself hold "center ± half"; that half-width comes back through
            // embeddedHalfWindow.
            double rt = ReadRetentionTime(rtCell, header.Rt, rowLabel, ref formulaCacheUsed, out double? embeddedHalfWindow);
            double? halfWindow = ReadNumber(halfCell, header.HalfWindow, "RT 許容幅 (半幅)", rowLabel, optional: true, ref formulaCacheUsed, allowPlusMinusPrefix: true);
            // Both sources may be given only if they agree. For example, "5.2 ± 0.1" beside a
            // half-window cell of 0.1 is accepted.
            if (embeddedHalfWindow != null && halfWindow != null && !SameNumber(embeddedHalfWindow.Value, halfWindow.Value))
                throw new InvalidDataException(rowLabel + ": RT セル内の ±半幅と別列の RT 許容幅が異なります。どちらか一方、または同じ値を指定してください。");
            // The embedded half-width is used only when the half-window column is empty.
            halfWindow ??= embeddedHalfWindow;
            double? peakWidth = ReadNumber(widthCell, header.PeakWidth, "ピーク幅 (全幅)", rowLabel, optional: true, ref formulaCacheUsed);
            var entry = new RetentionTimeEntry
            {
                CompoundName = compoundName,
                RtMinutes = rt,
                SearchHalfWindowMinutes = halfWindow,
                PeakWidthMinutes = peakWidth,
                SourceRow = rowIndex + 1,
                SheetName = header.Sheet.SheetName,
            };
            // RT and both optional widths are compared with SameNumber's tolerance, so tiny
            // floating differences still count as the same row.
            if (seen.TryGetValue(compoundName, out RetentionTimeEntry existing))
            {
                if (!SameNumber(rt, existing.RtMinutes)
                    || !SameOptional(halfWindow, existing.SearchHalfWindowMinutes)
                    || !SameOptional(peakWidth, existing.PeakWidthMinutes))
                    throw new InvalidDataException(rowLabel + ": 化合物「" + compoundName + "」が " + existing.SourceRow + " 行と重複し、RT または幅の値が異なります。どちらか一方にしてください。");
                duplicates++;
                continue;
            }
            seen.Add(compoundName, entry);
            table.Entries.Add(entry);
        }
        // A sheet that has a header but only blank rows below it is rejected.
        if (table.Entries.Count == 0) throw new InvalidDataException("シート「" + table.SheetName + "」に有効な RT データがありません。");
        if (duplicates > 0) table.Warnings.Add("同じ化合物名と同じ RT・幅を持つ重複行 " + duplicates + " 件を一つにまとめました。");
        if (formulaCacheUsed > 0) table.Warnings.Add("数式セル " + formulaCacheUsed + " 件は Excel に保存済みの計算結果を使用しました。数式を更新した場合は Excel で再計算し、保存してください。");
        return table;
    }

    /// <summary>
    /// For formula cells, returns the cached result type and counts the cell for the final warning.
    /// An xlsx cell with no stored raw value has no cached result to use and is rejected; .xls
    /// formula cells are not checked this way.
    /// </summary>
    private static NPOI.SS.UserModel.CellType EffectiveType(NPOI.SS.UserModel.ICell cell, string location, ref int cachedFormulaCount)
    {
        if (cell.CellType != NPOI.SS.UserModel.CellType.Formula) return cell.CellType;
        if (cell is NPOI.XSSF.UserModel.XSSFCell xssf && string.IsNullOrEmpty(xssf.GetRawValue()))
            throw new InvalidDataException(location + ": 数式の保存済み計算結果がありません。Excel で再計算して保存してください。");
        cachedFormulaCount++;
        return cell.CachedFormulaResultType;
    }

    /// <summary>
    /// Whitespace-only strings count as empty, but a formula cell never does, whatever its cached
    /// result.
    /// </summary>
    private static bool IsEmpty(NPOI.SS.UserModel.ICell cell)
        => cell == null || cell.CellType == NPOI.SS.UserModel.CellType.Blank
           || (cell.CellType == NPOI.SS.UserModel.CellType.String && string.IsNullOrWhiteSpace(cell.StringCellValue));

    /// <summary>
    /// Requires a string or a string-valued formula. The name is trimmed, must be at most 512
    /// characters and must contain no control characters.
    /// </summary>
    private static string ReadName(NPOI.SS.UserModel.ICell cell, string location, ref int cachedFormulaCount)
    {
        if (cell == null || EffectiveType(cell, location, ref cachedFormulaCount) != NPOI.SS.UserModel.CellType.String
            || string.IsNullOrWhiteSpace(cell.StringCellValue))
            throw new InvalidDataException(location + ": 化合物名が空、または文字列ではありません。");
        string name = cell.StringCellValue.Trim();
        if (name.Length > 512 || name.Any(char.IsControl))
            throw new InvalidDataException(location + ": 化合物名は制御文字を含まない 512 文字以下の文字列を指定してください。");
        return name;
    }

    /// <summary>
    /// Numeric cells are scaled by the column factor. String cells are normalized and may contain
    /// one "center ± half" pair, each part with its own optional unit. For example, under "RT
    /// (min)", the cell "300 s ± 6 s" gives center 300/60 = 5 minutes and half 6/60 = 0.1 minutes.
    /// </summary>
    private static double ReadRetentionTime(NPOI.SS.UserModel.ICell cell, Column column, string location,
        ref int cachedFormulaCount, out double? halfWindow)
    {
        halfWindow = null;
        if (IsEmpty(cell)) throw new InvalidDataException(location + ": RT 中心値 が空です。");
        NPOI.SS.UserModel.CellType type = EffectiveType(cell, location, ref cachedFormulaCount);
        if (type == NPOI.SS.UserModel.CellType.Numeric)
            return ReadNumericTime(cell, column.MinutesPerUnit, "RT 中心値", location, positive: false);
        if (type != NPOI.SS.UserModel.CellType.String) throw InvalidNumber(location, "RT 中心値");

        string text = NormalizeValue(cell.StringCellValue);
        int plusMinus = text.IndexOf('±');
        if (plusMinus < 0)
        {
            double value = ParseTimeToken(text, "RT 中心値", location, out double? unit);
            return ValidateTime(value * (unit ?? column.MinutesPerUnit), "RT 中心値", location, positive: false);
        }
        if (text.IndexOf('±', plusMinus + 1) >= 0)
            throw new InvalidDataException(location + ": RT は「中心値 ± 半幅」の一組で指定してください。");
        double center = ParseTimeToken(text.Substring(0, plusMinus), "RT 中心値", location, out double? centerUnit);
        string half = text.Substring(plusMinus + 1).Trim();
        if (half.Length == 0) throw new InvalidDataException(location + ": RT の ±半幅が空です。「中心値 ± 半幅」を完全に指定してください。");
        double halfValue = ParseTimeToken(half, "RT 許容幅 (半幅)", location, out double? halfUnit);
        // The half-width must be greater than zero, unlike the center.
        halfWindow = ValidateTime(halfValue * (halfUnit ?? column.MinutesPerUnit), "RT 許容幅 (半幅)", location, positive: true);
        return ValidateTime(center * (centerUnit ?? column.MinutesPerUnit), "RT 中心値", location, positive: false);
    }

    /// <summary>
    /// The optional flag is also passed as ValidateTime's positive flag, so optional values such as
    /// half-window and peak width must be greater than zero.
    /// </summary>
    private static double? ReadNumber(NPOI.SS.UserModel.ICell cell, Column column, string title, string location,
        bool optional, ref int cachedFormulaCount, bool allowPlusMinusPrefix = false)
    {
        if (column == null || IsEmpty(cell))
        {
            if (optional) return null;
            throw new InvalidDataException(location + ": " + title + " が空です。");
        }
        NPOI.SS.UserModel.CellType type = EffectiveType(cell, location, ref cachedFormulaCount);
        if (type == NPOI.SS.UserModel.CellType.Numeric)
            return ReadNumericTime(cell, column.MinutesPerUnit, title, location, optional);
        if (type != NPOI.SS.UserModel.CellType.String) throw InvalidNumber(location, title);

        string text = NormalizeValue(cell.StringCellValue);
        if (optional && text.Length == 0) return null;
        // Allows half-window cells written as, for example, "±0.2".
        if (allowPlusMinusPrefix && text.StartsWith("±", StringComparison.Ordinal))
            text = text.Substring(1).Trim();
        double value = ParseTimeToken(text, title, location, out double? unit);
        return ValidateTime(value * (unit ?? column.MinutesPerUnit), title, location, optional);
    }

    /// <summary>
    /// Date-formatted numbers are rejected because their stored value is a date serial rather than
    /// a duration.
    /// </summary>
    private static double ReadNumericTime(NPOI.SS.UserModel.ICell cell, double minutesPerUnit, string title,
        string location, bool positive)
    {
        if (NPOI.SS.UserModel.DateUtil.IsCellDateFormatted(cell))
            throw new InvalidDataException(location + ": " + title + " は日時ではなく、分または秒の数値を指定してください。");
        return ValidateTime(cell.NumericCellValue * minutesPerUnit, title, location, positive);
    }

    /// <summary>
    /// ParseTimeToken accepts "NaN" and "Infinity" tokens so that they fail here with this range
    /// message rather than as a parse error.
    /// </summary>
    private static double ValidateTime(double value, string title, string location, bool positive)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || (positive && value == 0))
            throw new InvalidDataException(location + ": " + title + " は " + (positive ? "0 より大きい" : "0 以上の") + "有限の数値を指定してください。");
        return value;
    }

    /// <summary>
    /// NFKC turns full-width digits and signs into ASCII, U+2212 becomes '-', and "+/-" with
    /// optional spaces becomes "±". Null gives an empty string.
    /// </summary>
    private static string NormalizeValue(string value)
    {
        string normalized = (value ?? "").Normalize(NormalizationForm.FormKC).Replace('−', '-');
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\+\s*/\s*-", "±",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return normalized.Trim();
    }

    /// <summary>
    /// Splits the text into a leading number and a trailing unit, optionally in parentheses or
    /// brackets. For example, "0.5 min" gives 0.5 with explicitUnit 1.0, and "30秒" gives 30 with
    /// 1/60. Without a unit, explicitUnit stays null and the caller applies the column factor.
    /// </summary>
    private static double ParseTimeToken(string text, string title, string location, out double? explicitUnit)
    {
        explicitUnit = null;
        if (text.Length > 512) throw InvalidNumber(location, title);
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
            text.Trim(),
            @"^(?<number>[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?|[+-]?(?:NaN|Infinity))\s*(?<unit>.*?)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success
            || !double.TryParse(match.Groups["number"].Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double value))
            throw InvalidNumber(location, title);
        string unit = match.Groups["unit"].Value.Trim().ToLowerInvariant();
        if (unit.Length > 1 && ((unit[0] == '(' && unit[unit.Length - 1] == ')')
            || (unit[0] == '[' && unit[unit.Length - 1] == ']')))
            unit = unit.Substring(1, unit.Length - 2).Trim();
        if (unit.Length == 0) return value;
        if (new[] { "min", "mins", "minute", "minutes", "m", "分" }.Contains(unit)) explicitUnit = 1.0;
        else if (new[] { "sec", "secs", "second", "seconds", "s", "秒" }.Contains(unit)) explicitUnit = 1.0 / 60.0;
        else throw new InvalidDataException(location + ": " + title + " の単位が不明です。分 (min) または秒 (sec) を指定してください。");
        return value;
    }

    private static InvalidDataException InvalidNumber(string location, string title)
        => new(location + ": " + title + " は数値を指定してください。数式のエラーや真偽値は使用できません。");

    /// <summary>
    /// Uses a relative tolerance of 1e-12 above magnitude 1 and an absolute one below it. For
    /// example, 5.0 and 5.000000000001 differ by 1e-12, which is within 5e-12, so they are the
    /// same.
    /// </summary>
    private static bool SameNumber(double left, double right)
        => left == right || Math.Abs(left - right) <= 1e-12 * Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right)));

    /// <summary>
    /// Two absent values are equal; one absent and one present are not.
    /// </summary>
    private static bool SameOptional(double? left, double? right)
        => left.HasValue == right.HasValue && (!left.HasValue || SameNumber(left.Value, right.Value));

    private sealed class Column
    {
        internal int Index;
        /// <summary>
        /// Set to 1/60 when the header declares seconds, so seconds are converted to minutes at
        /// read time.
        /// </summary>
        internal double MinutesPerUnit = 1.0;
        internal string UnitError;
    }

    private sealed class Header
    {
        internal NPOI.SS.UserModel.ISheet Sheet;
        /// <summary>
        /// A 0-based sheet row index; data rows start at RowIndex + 1.
        /// </summary>
        internal int RowIndex;
        internal Column Name, Rt, HalfWindow, PeakWidth;
        internal string Error;
    }

    private enum ColumnKind { None, CompoundName, RetentionTime, HalfWindow, PeakWidth }
}
