/*
 * Wraps the AppKit panels for choosing a document to open, choosing where to save text, and
 * printing. Open and save return the chosen NSUrl, or null when the panel is cancelled. Printing
 * goes through a temporary text file, which is loaded as an NSDocument and printed with a modal
 * print operation.
 */
using System;
using System.IO;
using AppKit;
using Foundation;
using ObjCRuntime;
using LorbeLia.Entities;

namespace LorbeLia.Utils
{
    public class FileDialogs
    {
        /// <summary>
        /// Open accepts these document types. Saving is limited to txt.
        /// </summary>
        internal static string[] allowedExtensions = { "docx", "xlsx", "pptx", "odt", "pdf", "txt", "html", "htm" };
        private static string[] allowedExtensionsToSave = { "txt" };
        public static NSUrl OpenFile()
        {
            using (var dlg = new NSOpenPanel())
            {
                dlg.ShowsResizeIndicator = true;
                dlg.ShowsHiddenFiles = false;
                dlg.CanChooseDirectories = false;
                dlg.CanChooseFiles = true;
                dlg.CanCreateDirectories = false;
                dlg.AllowsMultipleSelection = false;
                dlg.AllowedFileTypes = allowedExtensions;
                // RunModal returns 1 for OK. Only the first URL is used, since multiple selection
                // is off.
                if (dlg.RunModal() == 1 && dlg.Urls.Length > 0)
                {
                    return dlg.Urls[0];
                }
                else
                {
                    return null;
                }
            }
        }
        public static NSUrl SaveFile()
        {
            using (var dlg = new NSSavePanel())
            {
                dlg.ShowsResizeIndicator = true;
                dlg.ShowsHiddenFiles = false;
                dlg.CanCreateDirectories = true;
                dlg.AllowedFileTypes = allowedExtensionsToSave;

                // Cancel or any other response gives null.
                if (dlg.RunModal() == 1)
                {
                    return dlg.Url;
                }

                return null;
            }
        }
        public static void Print(NSString aSource)
        {
            var printInfo = new NSPrintOperation();
            // The text to print is written to the print file, and that file is printed.
            var file = new NSUrl(AppConstants.GetTempFileForPrint(), false);
            File.WriteAllText(file.Path, aSource);
            NSError error = new NSError();
            var doc = new NSDocument(file, "txt", out error);
            // If the document can't be loaded, printing stops without any notice.
            if (error != null)
            {
                return;
            }
            doc.RunModalPrintOperation(printInfo, null, null, IntPtr.Zero);
        }
    }
}
