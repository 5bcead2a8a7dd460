/*
 * Wraps a native MassLynx reader created from a .raw folder path and turns the native status codes
 * into exceptions. The base constructor creates the reader once and keeps it in Handle. Each query
 * of the info reader passes that handle back with an out parameter and runs the returned code
 * through CheckCode before the value is used. Queries therefore belong between construction and
 * Dispose, which releases the handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ComponentAnalysisEditor.WatersApi
{
    // Base of the MassLynxRaw.dll readers: opens the .raw folder as reader type 1 (scan) or 3 (chromatogram).
    internal abstract class MassLynxRawReader : IDisposable
    {
        protected NativeReaderHandle Handle { get; }

        protected MassLynxRawReader(string path, int readerType)
        {
            IntPtr reader;
            // The path goes to the SDK as UTF-8 bytes with an explicit NUL terminator. A nonzero
            // code throws before Handle is assigned, so a failed construction leaves no object to
            // dispose.
            CheckCode(NativeRaw.CreateRawReaderFromPath(Encoding.UTF8.GetBytes(path + "\0"), out reader, readerType), "createRawReaderFromPath");
            Handle = new NativeReaderHandle(reader);
        }

        /// <summary>
        /// Zero means success. For any other code, the native message text is copied to a managed
        /// string and then released, when the SDK returns one. The call then throws an IOException
        /// that names the operation and the code.
        /// </summary>
        protected static void CheckCode(int code, string operation)
        {
            if (code == 0)
            {
                return;
            }

            string message = null;
            IntPtr text;
            if (NativeRaw.GetErrorMessage(code, out text) == 0 && text != IntPtr.Zero)
            {
                message = Marshal.PtrToStringAnsi(text);
                NativeRaw.ReleaseOwnedMemory(text);
            }
            throw new IOException("Waters SDK " + operation + " failed (" + code + "): " + (message ?? "unknown error"));
        }

        protected static void CheckArrayLength(int count, int elementSize)
        {
            // Rejects a negative count, or one whose byte size would exceed int.MaxValue. The
            // product is taken in long so it cannot overflow: a count of 600,000,000 with element
            // size 4 gives 2.4e9 and throws.
            if (count < 0 || (long)count * elementSize > int.MaxValue)
            {
                throw new InvalidDataException("Waters SDK returned an invalid array length: " + count);
            }
        }

        public void Dispose()
        {
            Handle?.Dispose();
        }
    }

    // The info functions of MassLynxRaw.dll (reader type 2).
    internal sealed class MassLynxRawInfoReader : MassLynxRawReader
    {
        public MassLynxRawInfoReader(string path) : base(path, 2) { }

        public int FunctionCount() { int value; CheckCode(NativeRaw.GetFunctionCount(Handle, out value), "getFunctionCount"); return value; }

        public int FunctionType(int function) { int value; CheckCode(NativeRaw.GetFunctionType(Handle, function, out value), "getFunctionType"); return value; }

        public MassLynxIonMode IonMode(int function) { int value; CheckCode(NativeRaw.GetIonMode(Handle, function, out value), "getIonMode"); return (MassLynxIonMode)value; }

        public int MrmCount(int function) { int value; CheckCode(NativeRaw.GetMRMCount(Handle, function, out value), "getMRMCount"); return value; }

        /// <summary>
        /// Writes the acquisition mass range of one transition of a function into low and high,
        /// with both indices zero-based.
        /// </summary>
        public void MassRange(int function, int mrm, out float low, out float high) { CheckCode(NativeRaw.GetAcquisitionMassRange(Handle, function, mrm, out low, out high), "getAcquisitionMassRange"); }
    }
}
