/*
 * Binds the native raw-file library by P/Invoke and wraps the reader it creates.
 * CreateRawReaderFromPath returns a raw pointer that a NativeReaderHandle can own, and the runtime
 * then calls DestroyRawReader once when the handle is disposed or finalized. The other entry
 * points take that handle, return an int status code and pass their results back as out values.
 * Native buffers can be freed only through ReleaseOwnedMemory, and the enums name numeric codes
 * with explicit values.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ComponentAnalysisEditor.WatersApi
{
    internal sealed class NativeReaderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle own the pointer and release it. As a
        /// SafeHandleZeroOrMinusOneIsInvalid, the handle treats a zero or -1 pointer as invalid,
        /// and the runtime does not call ReleaseHandle for it.
        /// </summary>
        internal NativeReaderHandle(IntPtr pointer) : base(true)
        {
            SetHandle(pointer);
        }

        protected override bool ReleaseHandle()
        {
            // The status code from destroyRawReader is not checked. Any exception becomes false,
            // which tells the runtime the release failed, so the exception does not escape the
            // release path.
            try
            {
                NativeRaw.DestroyRawReader(handle);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static class NativeRaw
    {
        /// <summary>
        /// Every entry point below is loaded from this library name. ExactSpelling makes the
        /// runtime look up each EntryPoint exactly as written, and StdCall must match the library's
        /// calling convention.
        /// </summary>
        private const string Library = "MassLynxRaw.dll";

        /// <summary>
        /// The path goes in as raw bytes, so the caller chooses the encoding and any terminator;
        /// the new reader comes back as a raw pointer.
        /// </summary>
        [DllImport(Library, EntryPoint = "createRawReaderFromPath", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CreateRawReaderFromPath([In] byte[] path, out IntPtr reader, int readerType);

        /// <summary>
        /// This takes a raw IntPtr rather than a NativeReaderHandle because ReleaseHandle calls it,
        /// and only the raw handle value exists there.
        /// </summary>
        [DllImport(Library, EntryPoint = "destroyRawReader", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int DestroyRawReader(IntPtr reader);

        /// <summary>
        /// This is private, so other code frees native memory through ReleaseOwnedMemory.
        /// </summary>
        [DllImport(Library, EntryPoint = "releaseMemory", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReleaseMemory(IntPtr pointer);

        [DllImport(Library, EntryPoint = "getErrorMessage", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetErrorMessage(int code, out IntPtr message);

        /// <summary>
        /// Passing a NativeReaderHandle makes the marshaller hold a reference on the handle for the
        /// length of the call, so the reader can't be released while native code is using it.
        /// </summary>
        [DllImport(Library, EntryPoint = "getFunctionCount", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetFunctionCount(NativeReaderHandle reader, out int count);

        [DllImport(Library, EntryPoint = "getScanCount", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetScanCount(NativeReaderHandle reader, int function, out int count);

        [DllImport(Library, EntryPoint = "getMRMCount", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetMRMCount(NativeReaderHandle reader, int function, out int count);

        [DllImport(Library, EntryPoint = "getFunctionType", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetFunctionType(NativeReaderHandle reader, int function, out int type);

        [DllImport(Library, EntryPoint = "getFunctionTypeString", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetFunctionTypeString(NativeReaderHandle reader, int type, out IntPtr value);

        [DllImport(Library, EntryPoint = "getIonMode", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetIonMode(NativeReaderHandle reader, int function, out int mode);

        [DllImport(Library, EntryPoint = "getIonModeString", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetIonModeString(NativeReaderHandle reader, int mode, out IntPtr value);

        [DllImport(Library, EntryPoint = "getAcquisitionTimeRange", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetAcquisitionTimeRange(NativeReaderHandle reader, int function, out float start, out float end);

        [DllImport(Library, EntryPoint = "getAcquisitionMassRange", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetAcquisitionMassRange(NativeReaderHandle reader, int function, int mrm, out float low, out float high);

        [DllImport(Library, EntryPoint = "getRetentionTime", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetRetentionTime(NativeReaderHandle reader, int function, int scan, out float time);

        /// <summary>
        /// items holds itemCount item codes; the values come back through a single pointer,
        /// together with a delimiter byte.
        /// </summary>
        [DllImport(Library, EntryPoint = "getScanItems", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetScanItems(
            NativeReaderHandle reader,
            int function,
            int scan,
            [In] int[] items,
            out IntPtr values,
            int itemCount,
            out byte delimiter);

        [DllImport(Library, EntryPoint = "getItemsInFunction", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetItemsInFunction(NativeReaderHandle reader, int function, out IntPtr items, out int itemCount);

        [DllImport(Library, EntryPoint = "readTICChromatogram", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ReadTicChromatogram(
            NativeReaderHandle reader,
            int function,
            out IntPtr times,
            out IntPtr intensities,
            out int count);

        [DllImport(Library, EntryPoint = "readMRMChromatograms", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ReadMrmChromatograms(
            NativeReaderHandle reader,
            int function,
            [In] int[] mrms,
            int mrmCount,
            out IntPtr times,
            out IntPtr intensities,
            out int count);

        /// <summary>
        /// products is marshalled as a single byte (I1) rather than the default four-byte Win32
        /// BOOL, so the width must match the native parameter. massWindow sits between the out
        /// buffers and count to follow the native parameter order.
        /// </summary>
        [DllImport(Library, EntryPoint = "readMassChromatograms", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ReadMassChromatograms(
            NativeReaderHandle reader,
            int function,
            [In] float[] masses,
            int massCount,
            out IntPtr times,
            out IntPtr intensities,
            float massWindow,
            [MarshalAs(UnmanagedType.I1)] bool products,
            out int count);

        [DllImport(Library, EntryPoint = "readScan", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ReadScan(
            NativeReaderHandle reader,
            int function,
            int scan,
            out IntPtr masses,
            out IntPtr intensities,
            out int count);

        /// <summary>
        /// Skipping zero lets callers release pointers that were never set, such as when a call
        /// throws before returning them.
        /// </summary>
        internal static void ReleaseOwnedMemory(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                ReleaseMemory(pointer);
            }
        }
    }

    /// <summary>
    /// The values are explicit, so reordering the members leaves the numbers unchanged;
    /// UNINITIALISED stands apart at 1000.
    /// </summary>
    internal enum MassLynxIonMode
    {
        EI_POS = 0,
        EI_NEG = 1,
        CI_POS = 2,
        CI_NEG = 3,
        FB_POS = 4,
        FB_NEG = 5,
        TS_POS = 6,
        TS_NEG = 7,
        ES_POS = 8,
        ES_NEG = 9,
        AI_POS = 10,
        AI_NEG = 11,
        LD_POS = 12,
        LD_NEG = 13,
        FI_POS = 14,
        FI_NEG = 15,
        GENERIC = 16,
        UNINITIALISED = 1000
    }

    /// <summary>
    /// The values are numbered explicitly from 0 to 32, with UNINITIALISED at 1000.
    /// </summary>
    internal enum MassLynxFunctionType
    {
        MS = 0,
        SIR = 1,
        DLY = 2,
        CAT = 3,
        OFF = 4,
        PAR = 5,
        DAU = 6,
        NL = 7,
        NG = 8,
        MRM = 9,
        Q1F = 10,
        MS2 = 11,
        DAD = 12,
        TOF = 13,
        PSD = 14,
        TOFS = 15,
        TOFD = 16,
        MTOF = 17,
        TOFM = 18,
        TOFP = 19,
        ASVS = 20,
        ASMS = 21,
        ASVSIR = 22,
        ASMSIR = 23,
        QUADD = 24,
        ASBE = 25,
        ASB2E = 26,
        ASCNL = 27,
        ASMIKES = 28,
        ASMRM = 29,
        ASNRMS = 30,
        ASMRMQ = 31,
        GENERIC = 32,
        UNINITIALISED = 1000
    }

    /// <summary>
    /// The codes are sparse and explicit, so each name is tied to its fixed number and not to its
    /// position.
    /// </summary>
    internal enum MassLynxScanItem
    {
        COLLISION_ENERGY = 62,
        ION_ENERGY = 63,
        SET_MASS = 77,
        COLLISION_ENERGY2 = 78,
        SONAR_ENABLED = 81,
        QUAD_START_MASS = 82,
        QUAD_STOP_MASS = 83,
        QUAD_PEAK_WIDTH = 84,
        REFERENCE_SCAN = 100,
        USE_LOCKMASS_CORRECTION = 101,
        LOCKMASS_CORRECTION = 102,
        RAW_EE_CV = 110,
        RAW_EE_CE = 111,
        ACCURATE_MASS = 112,
        TOTAL_ION_CURRENT = 252,
        BASE_PEAK_MASS = 253,
        BASE_PEAK_INTENSITY = 254,
        PEAKS_IN_SCAN = 255,
        UNINITIALISED = 1000
    }

    /// <summary>
    /// Five kinds are numbered 0 to 4, with UNINITIALISED at 1000.
    /// </summary>
    internal enum MassLynxAcquisitionType
    {
        DDA = 0,
        MSE = 1,
        HDDDA = 2,
        HDMSE = 3,
        SONAR = 4,
        UNINITIALISED = 1000
    }
}
