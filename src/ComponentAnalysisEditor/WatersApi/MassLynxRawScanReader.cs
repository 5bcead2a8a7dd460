/*
 * Reads one spectrum scan through the native reader. The status code and the length are checked,
 * both buffers must be non-null when the count is positive, and their floats are then copied into
 * new managed arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace ComponentAnalysisEditor.WatersApi
{
    internal sealed class MassLynxRawScanReader : MassLynxRawReader
    {
        public MassLynxRawScanReader(string path) : base(path, 1) { }

        public void ReadScan(int function, int scan, out float[] masses, out float[] intensities)
        {
            IntPtr massPointer = IntPtr.Zero;
            IntPtr intensityPointer = IntPtr.Zero;
            CheckCode(NativeRaw.ReadScan(Handle, function, scan, out massPointer, out intensityPointer, out int count), "readScan");
            CheckArrayLength(count, sizeof(float));
            if (count > 0 && (massPointer == IntPtr.Zero || intensityPointer == IntPtr.Zero))
            {
                throw new System.IO.InvalidDataException("Waters SDK returned an incomplete spectrum array.");
            }

            // A count of 0 yields two empty arrays; if a check above throws, the out arrays never
            // reach the caller.
            masses = new float[count];
            intensities = new float[count];
            if (count > 0)
            {
                Marshal.Copy(massPointer, masses, 0, count);
                Marshal.Copy(intensityPointer, intensities, 0, count);
            }
        }
    }
}
