/*
 * Opens a Bruker analysis.tdf SQLite file read-only through the Windows-supplied winsqlite3.dll
 * and runs parameterised queries on it. The constructor first rejects a file whose journal still
 * holds data, then opens it as an immutable URI. Prepare compiles SQL into a nested Statement that
 * binds text, steps rows and reads columns. Each Statement keeps its owner so that failures carry
 * the connection's SQLite error message.
 */
using System;
using System.Runtime.InteropServices;

namespace ComponentAnalysisEditor {
    internal sealed class BrukerSqliteReader : IDisposable {
        private const string Dll = "winsqlite3.dll";
        /// <summary>
        /// Native connection; IntPtr.Zero means not opened or already closed, and Error relies on
        /// that to choose its message.
        /// </summary>
        private IntPtr database;

        internal BrukerSqliteReader(string path) {
            if (!System.IO.File.Exists(path)) {
                throw new System.IO.FileNotFoundException("Bruker metadata file was not found.", path);
            }
            // Checked before opening because immutable=1 makes SQLite ignore journals, so rows
            // still held in a non-empty -wal or -journal file would be silently missing.
            EnsureComplete(path);
            try {
                var uri = new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri;
                // Read-only and immutable: never acquire a write lock on the
                // acquisition's database.
                if (Native.sqlite3_open_v2(Utf8(uri + "?mode=ro&immutable=1"), out database, 0x00000001 | 0x00000040, IntPtr.Zero) != 0) {
                    // SQLite usually returns a connection even when opening fails, so Error can
                    // report its message; the catch-all below then closes it.
                    throw Error("open metadata");
                }
            } catch (DllNotFoundException e) {
                Dispose();
                throw new InvalidOperationException("Bruker TDF metadata requires Windows 10 or later (winsqlite3.dll).", e);
            } catch { Dispose(); throw; }
        }

        internal static void EnsureComplete(string path) {
            // A sidecar file that is absent or zero-length is accepted; only one holding data
            // throws.
            foreach (string suffix in new[] { "-wal", "-journal" }) {
                System.IO.FileInfo info = new System.IO.FileInfo(path + suffix);
                if (info.Exists && info.Length > 0) {
                    throw new System.IO.IOException("The Bruker metadata has an outstanding SQLite journal. Finish acquisition and close the acquisition software before copying/loading the complete .d folder. Do not delete the journal manually.");
                }
            }
        }

        internal bool HasTable(string name) {
            using (Statement statement = Prepare("SELECT 1 FROM sqlite_master WHERE type='table' AND name=?1")) {
                statement.BindText(1, name);
                return statement.Read();
            }
        }

        internal Statement Prepare(string sql) {
            IntPtr pointer;
            byte[] bytes = Utf8(sql);
            // The byte count includes the null appended by Utf8; only the first statement in sql
            // is compiled, since no tail pointer is requested.
            if (Native.sqlite3_prepare_v2(database, bytes, bytes.Length, out pointer, IntPtr.Zero) != 0) {
                throw Error("read metadata schema");
            }
            return new Statement(this, pointer);
        }

        private System.IO.InvalidDataException Error(string operation) {
            return new System.IO.InvalidDataException("Could not " + operation + " in the Bruker analysis.tdf: " +
                (database == IntPtr.Zero ? "SQLite could not open the file." : Decode(Native.sqlite3_errmsg(database))));
        }

        public void Dispose() {
            if (database != IntPtr.Zero) { Native.sqlite3_close(database); database = IntPtr.Zero; }
        }

        private static byte[] Utf8(string text) { return System.Text.Encoding.UTF8.GetBytes(text + "\0"); }
        private static string Decode(IntPtr pointer) {
            if (pointer == IntPtr.Zero) { return ""; }
            int length = 0;
            // Scans for the terminating null but stops after 1 MiB, so text without a terminator
            // within that range is truncated there.
            while (length < 1024 * 1024 && Marshal.ReadByte(pointer, length) != 0) { length++; }
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Wraps one prepared statement; BindText indexes start at 1 while column indexes start at
        /// 0, and column readers are meaningful only after Read has returned true.
        /// </summary>
        internal sealed class Statement : IDisposable {
            private readonly BrukerSqliteReader owner;
            private IntPtr statement;
            internal Statement(BrukerSqliteReader owner, IntPtr statement) { this.owner = owner; this.statement = statement; }
            internal void BindText(int index, string text) {
                byte[] bytes = Utf8(text);
                // The length excludes Utf8's trailing null, and the -1 destructor is
                // SQLITE_TRANSIENT, so SQLite copies the bytes and the managed array need not
                // outlive this call.
                if (Native.sqlite3_bind_text(statement, index, bytes, bytes.Length - 1, new IntPtr(-1)) != 0) {
                    throw owner.Error("bind metadata query");
                }
            }
            internal bool Read() {
                int result = Native.sqlite3_step(statement);
                // 100 is SQLITE_ROW and 101 is SQLITE_DONE; any other result code becomes an
                // exception.
                if (result == 100) { return true; }
                if (result == 101) { return false; }
                throw owner.Error("read metadata rows");
            }
            internal long Integer(int column) { return Native.sqlite3_column_int64(statement, column); }
            internal double Number(int column) { return Native.sqlite3_column_double(statement, column); }
            internal string Text(int column) { return Decode(Native.sqlite3_column_text(statement, column)); }
            public void Dispose() { if (statement != IntPtr.Zero) { Native.sqlite3_finalize(statement); statement = IntPtr.Zero; } }
        }

        private static class Native {
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int sqlite3_open_v2(byte[] path, out IntPtr db, int flags, IntPtr vfs);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int sqlite3_close(IntPtr db);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr sqlite3_errmsg(IntPtr db);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int sqlite3_bind_text(IntPtr statement, int column, byte[] text, int length, IntPtr destructor);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int sqlite3_step(IntPtr statement);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int sqlite3_finalize(IntPtr statement);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern long sqlite3_column_int64(IntPtr statement, int column);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern double sqlite3_column_double(IntPtr statement, int column);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
        }
    }
}
