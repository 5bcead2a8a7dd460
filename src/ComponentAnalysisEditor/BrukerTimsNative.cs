/*
 * Binds five exports of Bruker's timsdata.dll at run time and exposes frame reading and
 * mass-to-index conversion for one opened analysis folder. The first constructor call locates and
 * loads the DLL, then caches its delegates in a static Library shared by every instance; once
 * loaded, the module is never freed. Each instance owns one SDK handle from tims_open, which
 * ReadFrame and MzToIndex pass on and Dispose closes. ReadFrame grows a per-instance buffer on
 * demand and returns that same array, so the next read overwrites it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ComponentAnalysisEditor {
    /// <summary>
    /// Safe wrapper around Bruker's native timsdata.dll.  The SDK library is
    /// loaded on first use, so timsTOF files can still be opened for TIC-only
    /// work when the proprietary runtime is not installed.
    /// </summary>
    internal sealed class BrukerTimsNative : IDisposable {
        /// <summary>
        /// Serialises the first load so concurrent constructors do not load the DLL twice; if
        /// loading throws, loadedLibrary stays null and the next constructor retries.
        /// </summary>
        private static readonly object LibraryGate = new object();
        private static Library loadedLibrary;
        private readonly Library library;
        /// <summary>
        /// Cap of 160 MiB on the byte count the SDK may report for one frame, which bounds how far
        /// ReadFrame grows its buffer.
        /// </summary>
        private const int MaximumFrameBytes = 160 * 1024 * 1024;
        private ulong handle;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong OpenDelegate(byte[] folder, uint recalibration);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CloseDelegate(ulong handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint ReadDelegate(ulong handle, long frame, uint begin, uint end, [Out] uint[] data, uint bytes);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint ConvertDelegate(ulong handle, long frame, double[] input, [Out] double[] output, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint ErrorDelegate([Out] byte[] text, uint bytes);

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet=CharSet.Ansi, ExactSpelling=true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        internal string LibraryPath { get { return library.Path; } }

        internal BrukerTimsNative(string folder) {
            // Checked before any load attempt, so a 32-bit process gets this message rather than a
            // failure loading the x64 DLL.
            if (!Environment.Is64BitProcess) {
                throw new InvalidOperationException("Bruker timsTOF reading requires the x64 build of MCAT.");
            }
            lock (LibraryGate) { library = loadedLibrary ?? (loadedLibrary = LoadLibrary()); }
            handle = library.Open(Encoding.UTF8.GetBytes(folder + "\0"), 0);
            if (handle == 0) {
                throw new System.IO.InvalidDataException("Bruker SDK could not open this TDF analysis: " + library.LastError());
            }
        }

        /// <summary>
        /// Starts at 64 Ki words (256 KiB) and is kept between calls, so one instance must not read
        /// frames on two threads at once.
        /// </summary>
        private uint[] buffer = new uint[64 * 1024];
        internal uint[] ReadFrame(long frameId, int numScans, out int words) {
            if (numScans < 0 || numScans > 1000000) {
                throw new System.IO.InvalidDataException("Invalid Bruker mobility-scan count.");
            }
            uint odd;
            while (true) {
                // Scans 0 to numScans are requested; the SDK returns the byte count the frame
                // needs, which can exceed the capacity passed in.
                odd = library.Read(handle, frameId, 0, (uint)numScans, buffer, checked((uint)(buffer.Length * 4)));
                if (odd == 0) { throw new System.IO.InvalidDataException("Bruker SDK could not read frame " + frameId + ": " + library.LastError()); }
                if (odd > MaximumFrameBytes || odd % 4 != 0) {
                    throw new System.IO.InvalidDataException("Bruker frame data is too large or malformed.");
                }
                if (odd <= (ulong)buffer.Length * 4) { break; }
                // For example, a reported 400,000 bytes against the initial 262,144-byte buffer
                // gives 100,001 words, and the second pass fits.
                buffer = new uint[checked((int)(odd / 4) + 1)];
            }
            words = checked((int)(odd / 4));
            // At least one word per requested scan is required; only the first words entries of
            // the returned array belong to this frame.
            if (words < numScans) {
                throw new System.IO.InvalidDataException("Bruker frame does not contain its mobility-scan header.");
            }
            return buffer;
        }

        internal void MzToIndex(long frameId, double[] masses, double[] indices) {
            // masses.Length is passed as the count for both arrays, so indices must be at least
            // that long; a zero return means failure.
            if (library.MzToIndex(handle, frameId, masses, indices, checked((uint)masses.Length)) == 0) {
                throw new System.IO.InvalidDataException("Bruker mass calibration failed for frame " + frameId + ": " + library.LastError());
            }
        }

        public void Dispose() {
            if (handle != 0) { library.Close(handle); handle = 0; }
        }

        /// <summary>
        /// Candidates are lib\Bruker and then lib under the application directory, then the package
        /// folder beside the solution file found in the application directory or one of its five
        /// nearest parents; the first existing one wins.
        /// </summary>
        internal static string FindLibraryPath() {
            List<string> candidates = new List<string>();
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            candidates.Add(System.IO.Path.Combine(baseDirectory, "lib", "Bruker", "timsdata.dll"));
            candidates.Add(System.IO.Path.Combine(baseDirectory, "lib", "timsdata.dll"));
            var solution = new System.IO.DirectoryInfo(baseDirectory);
            for (int depth = 0; solution != null && depth < 6; depth++, solution = solution.Parent) {
                if (System.IO.File.Exists(System.IO.Path.Combine(solution.FullName,
                        "MCAT60_float.sln"))) {
                    candidates.Add(System.IO.Path.Combine(solution.FullName,
                        "packages", "Hive API", "ConvertLib", "Bruker", "TIMS",
                        "timsdata.dll"));
                    break;
                }
            }
            foreach (string candidate in candidates) {
                if (System.IO.File.Exists(candidate)) {
                    return System.IO.Path.GetFullPath(candidate);
                }
            }
            return null;
        }

        private static Library LoadLibrary() {
            string path = FindLibraryPath();
            if (path == null) {
                throw new InvalidOperationException("Bruker XIC extraction requires the x64 timsdata.dll from the Bruker TDF SDK. After obtaining the SDK and accepting its license, place the permitted runtime files in lib\\Bruker beside MCAT. See Bruker_TDF_README.md. TIC can be read without the SDK by disabling Scan XIC.");
            }
            // These flags let Windows resolve the DLL's own dependencies from its folder as well
            // as the default directories.
            IntPtr module = LoadLibraryEx(path, IntPtr.Zero, 0x1100 /*LOAD_LIBRARY_SEARCH_DEFAULT_DIRS|LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR*/);
            if (module == IntPtr.Zero) {
                throw new InvalidOperationException("Could not load the x64 Bruker SDK: " + new Win32Exception(Marshal.GetLastWin32Error()).Message +
                    ". Check its official runtime dependencies. Library: " + path);
            }
            // If any export is missing, the module is freed before the error propagates, so a
            // failed load leaves nothing resident.
            try { return new Library(module, path); } catch { FreeLibrary(module); throw; }
        }

        private sealed class Library {
            internal readonly string Path;
            internal readonly OpenDelegate Open;
            internal readonly CloseDelegate Close;
            internal readonly ReadDelegate Read;
            internal readonly ConvertDelegate MzToIndex;
            private readonly ErrorDelegate error;

            internal Library(IntPtr module, string path) {
                Path = path; Open = Get<OpenDelegate>(module, "tims_open");
                Close = Get<CloseDelegate>(module, "tims_close"); Read = Get<ReadDelegate>(module, "tims_read_scans_v2");
                MzToIndex = Get<ConvertDelegate>(module, "tims_mz_to_index"); error = Get<ErrorDelegate>(module, "tims_get_last_error_string");
            }
            internal string LastError() {
                // The first call, with a null buffer, returns the needed size, clamped to 1 to
                // 65,536 bytes; the text is cut at its first null, or kept whole if it has none.
                uint bytes = error(null, 0); var text = new byte[Math.Max(1u, Math.Min(bytes, 65536))];
                error(text, (uint)text.Length); int length = Array.IndexOf(text, (byte)0);
                return Encoding.UTF8.GetString(text, 0, length < 0 ? text.Length : length);
            }
            static T Get<T>(IntPtr module, string name) where T : class {
                IntPtr p = GetProcAddress(module, name);
                if (p == IntPtr.Zero) { throw new InvalidOperationException("Bruker SDK does not provide " + name + ". Install a compatible TDF SDK."); }
                return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
            }
        }
    }
}
