/*
 * Shows a structure's name and SMILES text next to an image decoded from PNG bytes, and can copy
 * that image to the clipboard. The constructor decodes the bytes once through LoadBitmap and keeps
 * the frozen bitmap in a field, so the copy handler reuses the same image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ComponentAnalysisEditor
{
    public partial class StructurePreviewWindow : Window
    {
        private readonly BitmapSource imageSource;

        public StructurePreviewWindow(string name, string smiles, byte[] pngBytes)
        {
            InitializeComponent();
            // A null, empty or whitespace name shows "Structure", and a null SMILES string shows
            // as empty text.
            NameText.Text = string.IsNullOrWhiteSpace(name) ? "Structure" : name;
            SmilesText.Text = smiles ?? "";
            imageSource = LoadBitmap(pngBytes);
            StructureImage.Source = imageSource;
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetImage(imageSource);
                StatusText.Text = "Copied.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to copy the image: " + ex.Message);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static BitmapSource LoadBitmap(byte[] pngBytes)
        {
            // Null or empty bytes throw here, so the constructor fails before the window is shown.
            if (pngBytes == null || pngBytes.Length == 0)
                throw new InvalidOperationException("Structure image is empty.");

            using (var ms = new MemoryStream(pngBytes))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the bitmap stays valid after
                // the using block disposes the stream, and Freeze makes it read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
