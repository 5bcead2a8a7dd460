/*
 * Builds the items the assistant composer holds: an Excel workbook, an image or a reference
 * document. Each kind has its own static factory. The private constructor is the only place a new
 * Id is made, so each item gets its own Id. Items are never changed after they are built.
 * WithExcelReference returns a copy of an Excel item that keeps the same Id and adds or drops a
 * reference built from the same file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace ComponentAnalysisEditor
{
    // Represents one item in the assistant composer: an Excel file, a picture or a document.
    internal sealed class AssistantComposerAttachment
    {
        internal string Id { get; private set; }
        internal string Name { get; private set; }
        internal string ExcelPath { get; private set; }
        internal AssistantImageAttachment Image { get; private set; }
        internal AssistantReferenceAttachment Reference { get; private set; }
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private AssistantComposerAttachment() { Id = Guid.NewGuid().ToString("N"); }
        internal static AssistantComposerAttachment Excel(string path)
        {
            // Making the path absolute first means later checks and the stored ExcelPath do not
            // depend on the current directory.
            var full = Path.GetFullPath(path);
            // The extension is compared without regard to case, so "Book.XLSX" passes and
            // "Book.csv" is rejected.
            if (!File.Exists(full) || (!string.Equals(Path.GetExtension(full), ".xlsx", StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetExtension(full), ".xls", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Excel 添付には既存の .xlsx または .xls ファイルを指定してください。");
            // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, and a file of exactly that size is
            // still accepted.
            if (new FileInfo(full).Length > 64L * 1024 * 1024) throw new InvalidOperationException("Excel ファイルは64 MiB以内で添付してください。");
            return new AssistantComposerAttachment { Name = Path.GetFileName(full), ExcelPath = full };
        }
        internal static AssistantComposerAttachment Picture(AssistantImageAttachment image)
        {
            if (image == null) throw new ArgumentNullException("image");
            return new AssistantComposerAttachment { Name = image.Name, Image = image };
        }
        internal static AssistantComposerAttachment Document(AssistantReferenceAttachment reference)
        {
            if (reference == null) throw new ArgumentNullException("reference");
            return new AssistantComposerAttachment { Name = reference.Name, Reference = reference };
        }
        internal AssistantComposerAttachment WithExcelReference(bool enabled)
        {
            if (ExcelPath == null) throw new InvalidOperationException("This attachment is not an Excel RT sheet.");
            // Passing false leaves Reference null, which turns a referenced sheet back into a
            // plain Excel item.
            return new AssistantComposerAttachment { Id = Id, Name = Name, ExcelPath = ExcelPath, Reference = enabled ? AssistantReferenceAttachment.FromFile(ExcelPath) : null };
        }
    }

}
