// Stand-in for RDKit's .NET wrapper (GraphMolWrap): no native RDKit behind it; every call throws DllNotFoundException.
using System;
using System.Collections.Generic;

namespace GraphMolWrap
{
    internal static class NativeRdkit
    {
        public static Exception Missing()
        {
            return new DllNotFoundException("RDKit stand-in: the native RDKit library is not available in this build.");
        }
    }

    public class RWMol : IDisposable
    {
        private RWMol()
        {
        }

        public static RWMol MolFromSmiles(string smiles) => throw NativeRdkit.Missing();

        public void compute2DCoords() => throw NativeRdkit.Missing();

        /// <summary>
        /// Frees nothing here; in RDKit's wrapper, Dispose releases the native object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class MolDrawOptions
    {
        public double maxFontSize { get; set; }
    }

    public class MolDraw2DCairo : IDisposable
    {
        public MolDraw2DCairo(int width, int height) => throw NativeRdkit.Missing();

        public MolDrawOptions drawOptions() => throw NativeRdkit.Missing();

        public void drawMolecule(RWMol mol) => throw NativeRdkit.Missing();

        public void finishDrawing() => throw NativeRdkit.Missing();

        public List<byte> getImage() => throw NativeRdkit.Missing();

        public void Dispose()
        {
        }
    }
}
