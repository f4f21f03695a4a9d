/*
 * Tests TWAINBridge.Image() through the environment variables TWAIN_PAGE, TWAIN_CANCEL and
 * TWAIN_FAIL. Scan cases write a small BMP to a temporary file in several pixel formats, then
 * compare the returned bitmap with a colour formula pixel by pixel. Cancel cases expect a zero
 * handle, and failure cases expect an exception with a fixed message. Both then prove that a
 * normal scan still works afterwards. The constructor and Dispose, which xUnit runs around every
 * case, restore the variables and the default page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs TWAINBridge.Image() against the stand-ins in stubs/. They and the environment variables
    /// that steer them are process-wide, so every case lives in this one class.
    /// </summary>
    public class TWAINBridgeTests : IDisposable
    {
        /// <summary>
        /// A width of 3 leaves rows that are not a multiple of 4 bytes in the 8-bit and 24-bit
        /// formats, so row padding gets tested.
        /// </summary>
        private const int Width = 3;

        private const int Height = 2;

        /// <summary>
        /// One fixed temporary path is shared by every case and is deleted in Dispose.
        /// </summary>
        private static readonly string Page = Path.Combine(Path.GetTempPath(), "twainbridge-test-page.bmp");

        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern IntPtr DeleteObject(IntPtr hObject);

        public TWAINBridgeTests()
        {
            // Cases that write no page of their own still scan a valid 24-bit page.
            WritePage(24, 0);
            Reset();
        }

        public void Dispose()
        {
            Reset();
            File.Delete(Page);
        }

        /// <summary>
        /// Puts the page on the glass and lets the user and the device go through every step.
        /// </summary>
        private static void Reset()
        {
            Environment.SetEnvironmentVariable("TWAIN_PAGE", Page);
            Environment.SetEnvironmentVariable("TWAIN_CANCEL", null);
            Environment.SetEnvironmentVariable("TWAIN_FAIL", null);
        }

        private static Color Expected(int x, int y)
        {
            // Gives every pixel its own colour: red is 40, 120 or 200 across x, green is 200 or
            // 110 down y, blue runs from 0 to 90. All stay within 0 to 255.
            return Color.FromArgb(40 + 80 * x, 200 - 90 * y, 30 * (x + y));
        }

        /// <summary>
        /// Writes a bottom-up page of Expected colours after a table of tableEntries 4-byte entries:
        /// 8 bits with a palette entry for each pixel, all 256 or only those named in biClrUsed,
        /// 24 bits, or 32 bits, plain or with BI_BITFIELDS masks (3 entries) that put red in the
        /// lowest byte.
        /// </summary>
        private static void WritePage(short bitCount, int tableEntries)
        {
            // Rounds each row up to a whole number of 32-bit words. For 8 bits (24+31)/32*4 = 4,
            // for 24 bits (72+31)/32*4 = 12, and for 32 bits 12.
            int stride = (Width * bitCount + 31) / 32 * 4;
            int tableSize = 4 * tableEntries;
            bool masks = bitCount == 32 && tableEntries == 3;
            using (BinaryWriter writer = new BinaryWriter(File.Create(Page)))
            {
                // The "BM" signature, followed by the file size: a 14-byte file header, a 40-byte
                // info header, the table and the pixels.
                writer.Write((short)0x4D42);
                writer.Write(14 + 40 + tableSize + stride * Height);
                writer.Write(0);
                // Offset from the file start to the first pixel byte.
                writer.Write(14 + 40 + tableSize);
                writer.Write(40);
                writer.Write(Width);
                writer.Write(Height);
                writer.Write((short)1);
                writer.Write(bitCount);
                // Compression is 3 (BI_BITFIELDS) only when masks follow, otherwise 0 (BI_RGB).
                writer.Write(masks ? 3 : 0);
                writer.Write(stride * Height);
                // Zero for both pixels-per-metre fields.
                writer.Write(new byte[8]);
                // biClrUsed of 0 means a full 256-entry palette. The partial table names its 6
                // entries here.
                writer.Write(bitCount == 8 && tableEntries < 256 ? tableEntries : 0);
                writer.Write(0);
                for (int i = 0; bitCount == 8 && i < tableEntries; i++)
                {
                    // Entry i holds the colour of pixel (i % 3, i / 3 % 2), so pixel index y *
                    // Width + x maps back to Expected(x, y). With 256 entries the pattern repeats.
                    // ToArgb masked to 24 bits yields blue, green, red and a zero byte, which is
                    // RGBQUAD order.
                    writer.Write(Expected(i % Width, i / Width % Height).ToArgb() & 0xFFFFFF);
                }
                if (masks)
                {
                    // Red, green and blue masks in that order. Putting red in the lowest byte
                    // reverses the BI_RGB layout, so a reader that ignores the masks would swap
                    // red and blue.
                    writer.Write(0xFF);
                    writer.Write(0xFF00);
                    writer.Write(0xFF0000);
                }
                // A positive height marks a bottom-up image, so the last row is written first.
                for (int y = Height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        Color color = Expected(x, y);
                        if (bitCount == 8)
                        {
                            writer.Write((byte)(y * Width + x));
                        }
                        else if (bitCount == 24)
                        {
                            writer.Write(new byte[] { color.B, color.G, color.R });
                        }
                        else if (masks)
                        {
                            writer.Write(color.R | color.G << 8 | color.B << 16);
                        }
                        else
                        {
                            writer.Write(color.ToArgb() & 0xFFFFFF);
                        }
                    }
                    // Padding per row: 1 byte at 8 bits, 3 at 24 bits, none at 32 bits.
                    writer.Write(new byte[stride - Width * bitCount / 8]);
                }
            }
        }

        private static void AssertScansAgain()
        {
            // Clears the cancel and failure variables, so a nonzero handle shows that the earlier
            // call left nothing behind that blocks a new session.
            Reset();
            IntPtr bitmap = TWAINBridge.Image();
            Assert.NotEqual(IntPtr.Zero, bitmap);
            DeleteObject(bitmap);
        }

        /// <summary>
        /// Covers a full palette, a palette of exactly 6 entries, 24 bits, 32 bits with masks, and
        /// plain 32 bits.
        /// </summary>
        [Theory]
        [InlineData(8, 256)]
        [InlineData(8, Width * Height)]
        [InlineData(24, 0)]
        [InlineData(32, 3)]
        [InlineData(32, 0)]
        public void ScanReturnsThePage(short bitCount, int tableEntries)
        {
            WritePage(bitCount, tableEntries);
            IntPtr bitmap = TWAINBridge.Image();
            using (Bitmap page = Image.FromHbitmap(bitmap))
            {
                Assert.Equal(new Size(Width, Height), page.Size);
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        Assert.Equal(Expected(x, y), page.GetPixel(x, y));
                    }
                }
            }
            DeleteObject(bitmap);
        }

        [Theory]
        [InlineData("USERSELECT")]
        [InlineData("ENABLEDS")]
        [InlineData("GET")]
        public void CancelReturnsZeroAndClosesEverything(string step)
        {
            // The value names the step at which the scan is cancelled.
            Environment.SetEnvironmentVariable("TWAIN_CANCEL", step);
            Assert.Equal(IntPtr.Zero, TWAINBridge.Image());
            AssertScansAgain();
        }

        [Theory]
        [InlineData("TWAIN_FAIL", "OPENDSM", "Cannot open the source manager.")]
        [InlineData("TWAIN_FAIL", "USERSELECT", "Cannot select the source device.")]
        [InlineData("TWAIN_FAIL", "OPENDS", "Cannot open the device.")]
        [InlineData("TWAIN_FAIL", "SET", "Cannot configure the device.")]
        [InlineData("TWAIN_FAIL", "ENABLEDS", "Cannot enable the device.")]
        [InlineData("TWAIN_PAGE", "no-such-page.bmp", "Cannot transfer the image.")]
        public void FailureThrowsItsReasonAndClosesEverything(string variable, string value, string message)
        {
            // The last row points TWAIN_PAGE at a file that does not exist, so the failure occurs
            // at transfer instead of at a named step.
            Environment.SetEnvironmentVariable(variable, value);
            Assert.Equal(message, Assert.Throws<Exception>(() => TWAINBridge.Image()).Message);
            AssertScansAgain();
        }

        [Fact]
        public void MissingDriverThrowsItsReason()
        {
            // The driver is looked for beside the library's assembly, and renaming it makes
            // loading fail.
            string driver = Path.Combine(Path.GetDirectoryName(typeof(TWAINBridge).Assembly.Location), "twain_32.dll");
            File.Move(driver, driver + ".away");
            try
            {
                Assert.Equal("Cannot load TWAIN driver.", Assert.Throws<Exception>(() => TWAINBridge.Image()).Message);
            }
            finally
            {
                // Restoring the driver in finally keeps it in place for later cases even when the
                // assertion fails.
                File.Move(driver + ".away", driver);
            }
            AssertScansAgain();
        }
    }
}
