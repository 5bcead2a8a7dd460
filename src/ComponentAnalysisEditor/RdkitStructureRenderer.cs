/*
 * Renders chemical structures from SMILES strings to PNG with RDKit. RenderStructuresFromXicSheet
 * reads name and SMILES targets from an XIC sheet and writes one numbered PNG per target into a
 * folder beside the sheet. It collects the written paths and per-target error messages in a
 * RenderResult. RenderSmilesToPngBytes does the parsing, 2D layout and Cairo drawing, and can be
 * called on its own to get the image bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ComponentAnalysisEditor
{
    internal static class RdkitStructureRenderer
    {
        public sealed class RenderResult
        {
            public string OutputDirectory { get; set; }
            public List<string> RenderedFiles { get; } = new List<string>();
            public List<string> Failures { get; } = new List<string>();
        }

        public static RenderResult RenderStructuresFromXicSheet(string csvPath)
        {
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                throw new ArgumentException("XIC sheet path is empty.", nameof(csvPath));
            }

            List<XicSheetUtility.StructureTarget> targets = XicSheetUtility.ReadStructureTargets(csvPath);
            string outputDirectory = Path.Combine(
                Path.GetDirectoryName(csvPath) ?? AppDomain.CurrentDomain.BaseDirectory,
                Path.GetFileNameWithoutExtension(csvPath) + "_structures");
            Directory.CreateDirectory(outputDirectory);

            RenderResult result = new RenderResult { OutputDirectory = outputDirectory };
            int index = 1;
            foreach (XicSheetUtility.StructureTarget target in targets)
            {
                // Files are numbered from 1 with three digits in sheet order; for example, the
                // seventh target named Caffeine becomes 007_Caffeine.png. The counter also
                // advances on failures, so each number stays tied to its target's position.
                string fileName = MakeSafeFileName(index.ToString("000", CultureInfo.InvariantCulture) + "_" + target.Name) + ".png";
                string outputPath = Path.Combine(outputDirectory, fileName);
                try
                {
                    RenderSmilesToPng(target.Smiles, outputPath, 420, 300);
                    result.RenderedFiles.Add(outputPath);
                }
                catch (Exception ex)
                {
                    // A failed target is recorded with its message, and the loop carries on with
                    // the next one.
                    result.Failures.Add(target.Name + ": " + ex.Message);
                }
                index++;
            }

            return result;
        }

        private static void RenderSmilesToPng(string smiles, string outputPath, int width, int height)
        {
            File.WriteAllBytes(outputPath, RenderSmilesToPngBytes(smiles, width, height));
        }

        public static byte[] RenderSmilesToPngBytes(string smiles, int width, int height)
        {
            if (string.IsNullOrWhiteSpace(smiles))
            {
                throw new InvalidOperationException("SMILES is empty.");
            }

            using (GraphMolWrap.RWMol mol = GraphMolWrap.RWMol.MolFromSmiles(smiles.Trim()))
            {
                if (mol == null)
                {
                    throw new InvalidOperationException("RDKit could not parse SMILES.");
                }
                // 2D coordinates are generated before drawing, because the parsed SMILES gives
                // only connectivity.
                mol.compute2DCoords();

                using (GraphMolWrap.MolDraw2DCairo drawer = new GraphMolWrap.MolDraw2DCairo(width, height))
                {
                    drawer.drawOptions().maxFontSize = 18;
                    drawer.drawMolecule(mol);
                    drawer.finishDrawing();
                    return drawer.getImage().ToArray();
                }
            }
        }

        /// <summary>
        /// Blank text becomes "structure", and each character that is invalid in a file name is
        /// replaced by an underscore.
        /// </summary>
        private static string MakeSafeFileName(string text)
        {
            string name = string.IsNullOrWhiteSpace(text) ? "structure" : text.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
