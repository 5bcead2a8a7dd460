/*
 * Writes a file by having the caller fill a new temporary file in the target's directory, flushing
 * it to disk, then swapping it in with File.Replace when the target exists or File.Move when it
 * does not. The target therefore holds either its old content or the full new content. If the
 * callback or the swap throws, the temporary file is deleted and the exception still reaches the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ComponentAnalysisEditor
{
    internal static class AtomicFile
    {
        internal static void Write(string path, Action<Stream> write)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (write == null)
            {
                throw new ArgumentNullException(nameof(write));
            }

            string finalPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(finalPath);
            bool finalExists = File.Exists(finalPath);
            // The temporary file sits in the target's directory so the replace or move stays on
            // one volume. CreateNew with a random name means no existing file is overwritten.
            string temporaryPath = Path.Combine(
                directory,
                ".mcat-save-" + Guid.NewGuid().ToString("N") + ".tmp");

            bool temporaryWasCreated = false;
            try
            {
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    temporaryWasCreated = true;
                    write(stream);
                    stream.Flush(true);
                }

                if (finalExists)
                {
                    File.Replace(temporaryPath, finalPath, null);
                }
                else
                {
                    File.Move(temporaryPath, finalPath);
                }
            }
            finally
            {
                if (temporaryWasCreated)
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Could not remove temporary save file: " + ex.Message);
                    }
                }
            }
        }
    }
}
