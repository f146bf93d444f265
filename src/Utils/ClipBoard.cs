/*
 * Reads and writes plain text on the macOS general pasteboard. The pasteboard is captured once in
 * the static constructor and shared by both methods. Reading asks only for NSString items, so
 * other content on the clipboard is ignored.
 */
using System.Linq;
using System.Text;
using WebKit;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace LorbeLia.Utils
{
    public static class ClipBoard
    {
        private static Class[] nsStringClass = { new Class("NSString") };
        private static NSPasteboard pasterBoard;
        static ClipBoard()
        {
            pasterBoard = NSPasteboard.GeneralPasteboard;
        }
        public static void SetToClipBoard(string aText)
        {
            // Clearing comes first, so a null or empty text leaves the clipboard empty instead of
            // keeping old content.
            pasterBoard.ClearContents();
            if (string.IsNullOrEmpty(aText))
            {
                return;
            }
            pasterBoard.WriteObjects(new NSString[] { new NSString(aText) });
        }
        public static string GetFromClipBoard()
        {
            var sb = new StringBuilder();
            if (pasterBoard.CanReadObjectForClasses(nsStringClass, null))
            {
                NSObject[] objects = pasterBoard.ReadObjectsForClasses(nsStringClass, null);
                for (int i = 0; i < objects.Length; i++)
                {
                    var str = objects[i] as NSString;
                    if (str != null)
                    {
                        // Items are joined with line breaks, with none after the last. For
                        // example, two strings "a" and "b" give "a", a newline, then "b".
                        if (i == objects.Length - 1)
                        {
                            sb.Append((string)str);
                        }
                        else
                        {
                            sb.AppendLine((string)str);
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }
}
