/*
 * Finds the folder shown by an explorer window: it creates the Shell.Application object and walks
 * its open windows for the one whose HWND equals the tracked handle. It then returns that window's
 * folder path as the document and its last folder name as the group, with results cached by
 * document name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// The document of a File Explorer window is the folder it shows, read through the shell's
    /// late-bound automation objects.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByDocumentName)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true));
            try
            {
                foreach (var window in shell.Windows())
                {
                    // Windows are matched on the 64-bit handle; when none matches, null is
                    // returned.
                    if ((long)window.HWND != application.WindowHandle.ToInt64())
                        continue;

                    string folder = window.Document.Folder.Self.Path;
                    // TrimEnd turns a path ending in a separator into its last folder name; a
                    // drive root such as C:\ becomes C: and gives an empty group.
                    return new DocumentInfo
                    {
                        DocumentName = folder,
                        DocumentGroupName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)),
                        DocumentType = "folder"
                    };
                }

                return null;
            }
            finally
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }
}
