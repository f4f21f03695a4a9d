/*
 * Asks TWAINBridge for one scanned page as a GDI bitmap handle and writes it as a PNG to the path
 * in args[0]. A thrown exception prints its message to standard error and exits with 1. A zero
 * handle means the scan was cancelled and exits with 0, as does a saved page.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Library;

namespace Example
{
    /// <summary>
    /// Scans one page and saves it as a PNG at the path given on the command line.
    /// </summary>
    public class Program
    {
        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern IntPtr DeleteObject(IntPtr hObject);

        public static int Main(string[] args)
        {
            IntPtr bitmap;
            try
            {
                bitmap = TWAINBridge.Image();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // A zero handle is how a cancelled scan is reported, not an error, so the exit code
            // stays 0.
            if (bitmap == IntPtr.Zero)
            {
                Console.WriteLine("The scan was cancelled.");
                return 0;
            }
            using (Image page = Image.FromHbitmap(bitmap))
            {
                page.Save(args[0], ImageFormat.Png);
                Console.WriteLine("Scanned a page of {0} x {1} pixels into {2}.", page.Width, page.Height, args[0]);
            }
            // Image.FromHbitmap does not take over the GDI handle, so it is released here after
            // the Image built from it is disposed.
            DeleteObject(bitmap);
            return 0;
        }
    }
}
