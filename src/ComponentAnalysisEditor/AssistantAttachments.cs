using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ComponentAnalysisEditor
{
    // An image sent inline with one AI-support request (Responses API input_image as a data URL).
    internal sealed class AssistantImageAttachment
    {
        internal const long MaximumCharacters = 30L * 1024 * 1024;
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".webp", "image/webp" }
        };

        internal string Name { get; private set; }
        internal string DataUrl { get; private set; }
        internal long CharacterCount { get { return DataUrl.Length; } }

        internal static AssistantImageAttachment FromFile(string path)
        {
            string mime;
            if (!Kinds.TryGetValue(Path.GetExtension(path ?? ""), out mime)) throw new InvalidOperationException("Attach images as PNG, JPEG, GIF or WebP, or documents as PDF, CSV, TSV, TXT, MD, JSON, DOCX or Excel.");
            return new AssistantImageAttachment { Name = Path.GetFileName(path), DataUrl = AttachmentData.DataUrl(path, mime) };
        }

        internal static AssistantImageAttachment FromBitmap(BitmapSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return new AssistantImageAttachment { Name = "clipboard-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png", DataUrl = AttachmentData.DataUrl(stream.ToArray(), "image/png") };
            }
        }

        internal static IEnumerable<AssistantImageAttachment> ValidateRequest(IList<AssistantImageAttachment> images)
        {
            return AttachmentData.Validate(images, item => item.CharacterCount);
        }
    }

    // A document sent inline with one AI-support request (Responses API input_file as a data URL).
    internal sealed class AssistantReferenceAttachment
    {
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", "application/pdf" }, { ".csv", "text/csv" }, { ".tsv", "text/tab-separated-values" }, { ".txt", "text/plain" },
            { ".md", "text/markdown" }, { ".json", "application/json" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }, { ".xls", "application/vnd.ms-excel" }
        };

        internal string Name { get; private set; }
        internal string FileData { get; private set; }
        internal long CharacterCount { get { return FileData.Length; } }

        internal static AssistantReferenceAttachment FromFile(string path)
        {
            string mime;
            if (!Kinds.TryGetValue(Path.GetExtension(path ?? ""), out mime)) throw new InvalidOperationException("Attach documents as PDF, CSV, TSV, TXT, MD, JSON, DOCX or Excel files.");
            return new AssistantReferenceAttachment { Name = Path.GetFileName(path), FileData = AttachmentData.DataUrl(path, mime) };
        }

        internal static IEnumerable<AssistantReferenceAttachment> ValidateRequest(IList<AssistantReferenceAttachment> references)
        {
            return AttachmentData.Validate(references, item => item.CharacterCount);
        }
    }

    internal static class AttachmentData
    {
        internal static string DataUrl(string path, string mime)
        {
            var file = new FileInfo(Path.GetFullPath(path));
            if (!file.Exists) throw new FileNotFoundException("The attached file was not found.", file.Name);
            if (file.Length == 0) throw new InvalidOperationException("The attached file is empty: " + file.Name);
            if ((file.Length + 2) / 3 * 4 > AssistantImageAttachment.MaximumCharacters) throw new InvalidOperationException("Attachments sent to the API must stay within 30 MiB: " + file.Name);
            return DataUrl(File.ReadAllBytes(file.FullName), mime);
        }

        internal static string DataUrl(byte[] bytes, string mime) { return "data:" + mime + ";base64," + Convert.ToBase64String(bytes); }

        internal static IEnumerable<T> Validate<T>(IList<T> items, Func<T, long> characters) where T : class
        {
            if (items.Any(item => item == null)) throw new ArgumentException("An attachment is missing.");
            if (items.Sum(characters) > AssistantImageAttachment.MaximumCharacters) throw new InvalidOperationException("Images and reference files sent to the API must stay within 30 MiB in total.");
            return items;
        }
    }
}
