/*
 * Reads chromatogram traces from a raw file through the native reader and returns them as managed
 * float arrays. Each public method wraps its native call in a lambda that matches ReadTrace and
 * hands it to Read. Read checks the status code and the length, copies both native buffers into
 * new arrays, and frees the native memory whether or not an exception occurred.
 */
using System;
using System.Runtime.InteropServices;

namespace ComponentAnalysisEditor.WatersApi
{
    internal sealed class MassLynxRawChromatogramReader : MassLynxRawReader
    {
        public MassLynxRawChromatogramReader(string path) : base(path, 3) { }

        public void ReadTICChromatogram(int function, ref float[] times, ref float[] intensities)
        {
            Read("readTICChromatogram", (out IntPtr timePointer, out IntPtr intensityPointer, out int count)
                => NativeRaw.ReadTicChromatogram(Handle, function, out timePointer, out intensityPointer, out count), ref times, ref intensities);
        }

        public void ReadMRMChromatogram(int function, int mrm, ref float[] times, ref float[] intensities)
        {
            // The native call takes a list of channels; a one-element array with a count of 1
            // requests a single trace.
            Read("readMRMChromatograms", (out IntPtr timePointer, out IntPtr intensityPointer, out int count)
                => NativeRaw.ReadMrmChromatograms(Handle, function, new[] { mrm }, 1, out timePointer, out intensityPointer, out count), ref times, ref intensities);
        }

        public void ReadMassChromatogram(
            int function,
            float mass,
            ref float[] times,
            ref float[] intensities,
            float massWindow,
            bool products)
        {
            // The mass is likewise sent as a one-element array, and massWindow and products pass
            // straight through to the native call.
            Read("readMassChromatograms", (out IntPtr timePointer, out IntPtr intensityPointer, out int count)
                => NativeRaw.ReadMassChromatograms(
                    Handle,
                    function,
                    new[] { mass },
                    1,
                    out timePointer,
                    out intensityPointer,
                    massWindow,
                    products,
                    out count), ref times, ref intensities);
        }

        private static void Read(
            string operation,
            ReadTrace read,
            ref float[] times,
            ref float[] intensities)
        {
            // Starting both pointers at zero lets the finally block run even if the call throws
            // before any buffer comes back, because ReleaseOwnedMemory skips zero pointers.
            IntPtr timePointer = IntPtr.Zero;
            IntPtr intensityPointer = IntPtr.Zero;
            try
            {
                CheckCode(read(out timePointer, out intensityPointer, out int count), operation);
                CheckArrayLength(count, sizeof(float));
                // A positive count with a null buffer can't be copied, so it is rejected; a count
                // of 0 is accepted even with null pointers and yields empty arrays.
                if (count > 0 && (timePointer == IntPtr.Zero || intensityPointer == IntPtr.Zero))
                {
                    throw new System.IO.InvalidDataException("Waters SDK returned an incomplete chromatogram array.");
                }

                float[] readTimes = new float[count];
                float[] readIntensities = new float[count];
                if (count > 0)
                {
                    Marshal.Copy(timePointer, readTimes, 0, count);
                    Marshal.Copy(intensityPointer, readIntensities, 0, count);
                }

                // The ref parameters are replaced only after both copies succeed, so after any
                // exception the caller still holds its previous arrays.
                times = readTimes;
                intensities = readIntensities;
            }
            finally
            {
                NativeRaw.ReleaseOwnedMemory(timePointer);
                // If both pointers point to the same block, it is released only once so it is not
                // freed twice; the data was copied first, so the returned arrays stay valid.
                if (intensityPointer != timePointer)
                {
                    NativeRaw.ReleaseOwnedMemory(intensityPointer);
                }
            }
        }

        /// <summary>
        /// Native trace reads return a status code and pass back the two buffer pointers and the
        /// point count as out values.
        /// </summary>
        private delegate int ReadTrace(out IntPtr times, out IntPtr intensities, out int count);
    }
}
