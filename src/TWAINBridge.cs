/*
 * Acquires one image from a TWAIN scanner source and returns it as a GDI bitmap handle. Image
 * loads the driver library, opens the source manager under the foreground window, lets the user
 * choose a source, opens it, asks for a single transfer and enables it with the source's own
 * dialog. It then runs a Windows message loop and passes each message through the source manager
 * until a transfer arrives, the user cancels, or the source asks to close. The counter state
 * records how far setup got, so teardown undoes the steps in reverse order. Failures are raised as
 * exceptions carrying the text from TWAINError.
 */
using System;
using System.Runtime.InteropServices;

namespace Library
{
    public class TWAINBridge
    {
        /// <summary>
        /// TWAIN protocol codes passed as the data group, data argument type and message arguments
        /// of DSM_Entry, and compared against its return codes.
        /// </summary>
        private class TWAINConstant
        {
            public static short TWCY_USA = 1;

            public static short TWLG_ENGLISH_USA = 13;

            public static short TWON_PROTOCOLMAJOR = 1;

            public static short TWON_PROTOCOLMINOR = 8;

            public static short TWRC_SUCCESS = 0;

            public static short TWRC_FAILURE = 1;

            public static short TWRC_CANCEL = 3;

            public static short TWRC_NOTDSEVENT = 5;

            public static short TWRC_XFERDONE = 6;

            public static int DG_CONTROL = 1;

            public static int DG_IMAGE = 2;

            public static short DAT_CAPABILITY = 1;

            public static short DAT_EVENT = 2;

            public static short DAT_IDENTITY = 3;

            public static short DAT_PARENT = 4;

            public static short DAT_PENDINGXFERS = 5;

            public static short DAT_USERINTERFACE = 9;

            public static short DAT_IMAGENATIVEXFER = 260;

            public static short MSG_NULL = 0;

            public static short MSG_GET = 1;

            public static short MSG_SET = 6;

            public static short MSG_RESET = 7;

            public static short MSG_XFERREADY = 257;

            public static short MSG_CLOSEDSREQ = 258;

            public static short MSG_OPENDSM = 769;

            public static short MSG_CLOSEDSM = 770;

            public static short MSG_OPENDS = 1025;

            public static short MSG_CLOSEDS = 1026;

            public static short MSG_USERSELECT = 1027;

            public static short MSG_DISABLEDS = 1281;

            public static short MSG_ENABLEDS = 1282;

            public static short MSG_PROCESSEVENT = 1537;

            public static short MSG_ENDXFER = 1793;

            public static short CAP_XFERCOUNT = 1;

            public static short TWTY_INT16 = 1;

            public static short TWON_ONEVALUE = 5;
        }

        /// <summary>
        /// Error codes double as indexes into the Code2Text table. Zero means no error, which is
        /// why Image tests for failure with error &gt; 0.
        /// </summary>
        private class TWAINError
        {
            public static int ERR_DRIVER = 1;

            public static int ERR_MANAGER_OPEN = 2;

            public static int ERR_SOURCE_SELECT = 3;

            public static int ERR_DEVICE_OPEN = 4;

            public static int ERR_DEVICE_SETUP = 5;

            public static int ERR_DEVICE_ENABLE = 6;

            public static int ERR_TRANSFER = 7;

            /// <summary>
            /// Indexes the array directly, so code must lie between 0 and 7. Zero gives an empty
            /// string, and any other value throws IndexOutOfRangeException.
            /// </summary>
            public static string Code2Text(int code)
            {
                string[] texts = new string[8]
                {
                    string.Empty,
                    "Cannot load TWAIN driver.",
                    "Cannot open the source manager.",
                    "Cannot select the source device.",
                    "Cannot open the device.",
                    "Cannot configure the device.",
                    "Cannot enable the device.",
                    "Cannot transfer the image."
                };
                return texts[code];
            }
        }

        /// <summary>
        /// Used only to check that the TWAIN driver can be loaded before any DSM_Entry call. A zero
        /// handle becomes ERR_DRIVER.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// GlobalLock, GlobalUnlock and GlobalFree work on the global memory handle that the native
        /// image transfer hands back.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("User32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("User32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("User32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// GetMessage, TranslateMessage and DispatchMessage form the message loop inside Image.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetMessage")]
        private static extern bool GetMessage(ref MSG lpMsg, IntPtr hWnd, int wMsgFilterMin, int wMsgFilterMax);

        [DllImport("User32.dll", EntryPoint = "TranslateMessage")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("User32.dll", EntryPoint = "DispatchMessage")]
        private static extern int DispatchMessage(ref MSG lpMsg);

        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern IntPtr DeleteObject(IntPtr hObject);

        /// <summary>
        /// The header, bits and bitmap-info arguments are declared as int, and Image passes them as
        /// addresses computed from the locked DIB pointer.
        /// </summary>
        [DllImport("Gdi32.dll", EntryPoint = "CreateDIBitmap")]
        private static extern IntPtr CreateDIBitmap(IntPtr hdc, int lpbmih, int fdwInit, int lpbInit, int lpbmi, int fuUsage);

        /// <summary>
        /// All overloads bind to the single DSM_Entry export. Only the types of the destination and
        /// data arguments change to suit each data argument type. This one passes the parent window
        /// handle for DAT_PARENT, with no destination.
        /// </summary>
        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry([In][Out] ref TW_IDENTITY pOrigin, IntPtr pDest, int DG, short DAT, short MSG, ref IntPtr pData);

        /// <summary>
        /// Used for DAT_IDENTITY calls. The manager fills in the identity on user selection, and
        /// the same identity is then passed to open or close the source.
        /// </summary>
        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry(ref TW_IDENTITY pOrigin, IntPtr pDest, int DG, short DAT, short MSG, [In][Out] ref TW_IDENTITY pData);

        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry(ref TW_IDENTITY pOrigin, ref TW_IDENTITY pDest, int DG, short DAT, short MSG, ref TW_CAPABILITY pData);

        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry(ref TW_IDENTITY pOrigin, ref TW_IDENTITY pDest, int DG, short DAT, short MSG, ref TW_USERINTERFACE pData);

        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry(ref TW_IDENTITY pOrigin, ref TW_IDENTITY pDest, int DG, short DAT, short MSG, [In][Out] ref TW_EVENT pData);

        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry(ref TW_IDENTITY pOrigin, ref TW_IDENTITY pDest, int DG, short DAT, short MSG, [In][Out] ref HANDLE pData);

        [DllImport("TWAIN_32.dll", EntryPoint = "DSM_Entry")]
        private static extern short DSM_Entry(ref TW_IDENTITY pOrigin, ref TW_IDENTITY pDest, int DG, short DAT, short MSG, [In][Out] ref TW_PENDINGXFERS pData);

        /// <summary>
        /// Returns the bitmap from the last completed transfer, or IntPtr.Zero if the user cancels
        /// before any transfer completes. The handle is not deleted here.
        /// </summary>
        public static IntPtr Image()
        {
            IntPtr result = IntPtr.Zero;
            int error = 0;
            if (LoadLibrary("twain_32.dll") == IntPtr.Zero)
            {
                error = TWAINError.ERR_DRIVER;
            }
            else
            {
                IntPtr foregroundWindow = GetForegroundWindow();
                TW_IDENTITY origin = default(TW_IDENTITY);
                TW_IDENTITY dest = default(TW_IDENTITY);
                TW_USERINTERFACE userInterface = default(TW_USERINTERFACE);
                short rc = 0;
                // state counts what is open: 1 means the manager is open, 2 means the source is
                // open, and 3 means the source is enabled. Teardown uses it to know which close
                // calls to make.
                short state = 0;
                // stage -1 means setup is still to run, 0 means messages are being pumped, and any
                // value above 0 means tear down and leave the loop.
                int stage = -1;
                while (true)
                {
                    // Runs only on the first pass because stage becomes 0 at once. A cancel or an
                    // error increments stage again to 1, so teardown below runs in the same
                    // iteration and no message is fetched.
                    if (stage < 0)
                    {
                        stage++;
                        string product = ".NET Library";
                        origin.Version.MajorNum = 1;
                        origin.Version.MinorNum = 0;
                        origin.Version.Language = TWAINConstant.TWLG_ENGLISH_USA;
                        origin.Version.Country = TWAINConstant.TWCY_USA;
                        origin.Version.Info.s = product;
                        origin.ProtocolMajor = TWAINConstant.TWON_PROTOCOLMAJOR;
                        origin.ProtocolMinor = TWAINConstant.TWON_PROTOCOLMINOR;
                        origin.SupportedGroups = TWAINConstant.DG_CONTROL | TWAINConstant.DG_IMAGE;
                        origin.Manufacturer.s = "TelnoVio, Inc.";
                        origin.ProductFamily.s = product;
                        origin.ProductName.s = product;
                        // ShowUI asks the source to show its own dialog. ModalUI is left at 0, and
                        // hParent ties the dialog to the foreground window.
                        userInterface.ShowUI = 1;
                        userInterface.hParent = foregroundWindow;
                        // Opening the manager passes the parent window handle as the data
                        // argument. Everything after this depends on success here.
                        rc = DSM_Entry(ref origin, IntPtr.Zero, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_PARENT, TWAINConstant.MSG_OPENDSM, ref foregroundWindow);
                        if (rc == TWAINConstant.TWRC_SUCCESS)
                        {
                            state++;
                            // Shows the source selection dialog and fills dest. A cancel here ends
                            // the call with a zero result and no exception.
                            rc = DSM_Entry(ref origin, IntPtr.Zero, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_IDENTITY, TWAINConstant.MSG_USERSELECT, ref dest);
                            if (rc == TWAINConstant.TWRC_SUCCESS)
                            {
                                rc = DSM_Entry(ref origin, IntPtr.Zero, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_IDENTITY, TWAINConstant.MSG_OPENDS, ref dest);
                                if (rc == TWAINConstant.TWRC_SUCCESS)
                                {
                                    state++;
                                    // Sets CAP_XFERCOUNT to 1 so that one image is requested. The
                                    // TW_ONEVALUE is copied into unmanaged memory because the
                                    // capability only carries a pointer to its container.
                                    TW_ONEVALUE oneValue = default(TW_ONEVALUE);
                                    oneValue.ItemType = TWAINConstant.TWTY_INT16;
                                    oneValue.Item = 1;
                                    IntPtr container = Marshal.AllocHGlobal(Marshal.SizeOf(oneValue));
                                    Marshal.StructureToPtr(oneValue, container, fDeleteOld: false);
                                    TW_CAPABILITY capability = default(TW_CAPABILITY);
                                    capability.Cap = TWAINConstant.CAP_XFERCOUNT;
                                    capability.ConType = TWAINConstant.TWON_ONEVALUE;
                                    capability.hContainer = container;
                                    rc = DSM_Entry(ref origin, ref dest, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_CAPABILITY, TWAINConstant.MSG_SET, ref capability);
                                    if (rc == TWAINConstant.TWRC_SUCCESS)
                                    {
                                        // A successful enable moves state to 3 and falls through
                                        // to the message loop. Cancel goes to teardown, and any
                                        // other code becomes ERR_DEVICE_ENABLE.
                                        rc = DSM_Entry(ref origin, ref dest, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_USERINTERFACE, TWAINConstant.MSG_ENABLEDS, ref userInterface);
                                        if (rc == TWAINConstant.TWRC_SUCCESS)
                                        {
                                            state++;
                                        }
                                        else if (rc == TWAINConstant.TWRC_CANCEL)
                                        {
                                            stage++;
                                        }
                                        else
                                        {
                                            error = TWAINError.ERR_DEVICE_ENABLE;
                                        }
                                    }
                                    else
                                    {
                                        error = TWAINError.ERR_DEVICE_SETUP;
                                    }
                                    // Frees the container on every path after the set attempt,
                                    // whether the set and the enable succeeded or not.
                                    Marshal.FreeHGlobal(container);
                                }
                                else
                                {
                                    error = TWAINError.ERR_DEVICE_OPEN;
                                }
                            }
                            else if (rc == TWAINConstant.TWRC_CANCEL)
                            {
                                stage++;
                            }
                            else
                            {
                                error = TWAINError.ERR_SOURCE_SELECT;
                            }
                        }
                        else
                        {
                            error = TWAINError.ERR_MANAGER_OPEN;
                        }
                        // Turns any setup error into teardown. stage is 0 at this point, so it
                        // becomes 1.
                        if (error > 0)
                        {
                            stage++;
                        }
                    }
                    // Each check falls through to the next because state is decremented. For
                    // example, state 3 disables the source, closes it and closes the manager,
                    // while state 1 only closes the manager. Return codes are ignored here.
                    if (stage > 0)
                    {
                        if (state == 3)
                        {
                            DSM_Entry(ref origin, ref dest, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_USERINTERFACE, TWAINConstant.MSG_DISABLEDS, ref userInterface);
                            state--;
                        }
                        if (state == 2)
                        {
                            DSM_Entry(ref origin, IntPtr.Zero, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_IDENTITY, TWAINConstant.MSG_CLOSEDS, ref dest);
                            state--;
                        }
                        if (state == 1)
                        {
                            DSM_Entry(ref origin, IntPtr.Zero, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_PARENT, TWAINConstant.MSG_CLOSEDSM, ref foregroundWindow);
                            state--;
                        }
                        break;
                    }
                    // GetMessage blocks until a message arrives for this thread. The message is
                    // copied into native memory because TW_EVENT can only hand the source manager
                    // a pointer.
                    MSG msg = default(MSG);
                    GetMessage(ref msg, IntPtr.Zero, 0, 0);
                    IntPtr msgPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(msg));
                    Marshal.StructureToPtr(msg, msgPtr, fDeleteOld: false);
                    bool dispatch = false;
                    TW_EVENT twEvent = default(TW_EVENT);
                    twEvent.pEvent = msgPtr;
                    twEvent.TWMessage = TWAINConstant.MSG_NULL;
                    // TWRC_NOTDSEVENT means the message was not meant for the source, so it is
                    // dispatched normally later. Otherwise the source has consumed it.
                    if (DSM_Entry(ref origin, ref dest, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_EVENT, TWAINConstant.MSG_PROCESSEVENT, ref twEvent) == TWAINConstant.TWRC_NOTDSEVENT)
                    {
                        dispatch = true;
                    }
                    // The native copy can be freed now, because only twEvent.TWMessage is read
                    // after the call.
                    Marshal.FreeCoTaskMem(msgPtr);
                    // MSG_XFERREADY starts a native transfer. On success handle.h receives a
                    // global memory block holding a packed DIB: header, then colour table, then
                    // pixel bits.
                    if (twEvent.TWMessage == TWAINConstant.MSG_XFERREADY)
                    {
                        HANDLE handle = default(HANDLE);
                        rc = DSM_Entry(ref origin, ref dest, TWAINConstant.DG_IMAGE, TWAINConstant.DAT_IMAGENATIVEXFER, TWAINConstant.MSG_GET, ref handle);
                        if (rc == TWAINConstant.TWRC_XFERDONE)
                        {
                            // Deletes the bitmap from any earlier transfer before it is replaced,
                            // so only the latest one is returned.
                            if (result != IntPtr.Zero)
                            {
                                DeleteObject(result);
                            }
                            IntPtr dib = GlobalLock(handle.h);
                            // Reads the header from the start of the locked block. Only bmiHeader
                            // is used, to work out where the pixel bits begin.
                            BITMAPINFO bitmapInfo = (BITMAPINFO)Marshal.PtrToStructure(dib, typeof(BITMAPINFO));
                            // The bits start after biSize header bytes and the colour table, so
                            // the table size must be known to find them.
                            int colorTableSize = 0;
                            switch (bitmapInfo.bmiHeader.biBitCount)
                            {
                                case 16:
                                    // 12 bytes is three 4-byte colour masks, which follow the
                                    // header for 16 bpp and 32 bpp only when biCompression is 3
                                    // (BI_BITFIELDS). 24 bpp has no table.
                                    if (bitmapInfo.bmiHeader.biCompression == 3)
                                    {
                                        colorTableSize = 12;
                                    }
                                    break;
                                case 24:
                                    break;
                                case 32:
                                    if (bitmapInfo.bmiHeader.biCompression == 3)
                                    {
                                        colorTableSize = 12;
                                    }
                                    break;
                                default:
                                    // A palettized DIB has biClrUsed RGBQUAD entries of 4 bytes
                                    // each, or 2^bitCount when biClrUsed is 0. For example, a full
                                    // 8 bpp table gives 4*256 = 1024 bytes and 1 bpp gives 4*2 = 8
                                    // bytes.
                                    colorTableSize = 4 * (bitmapInfo.bmiHeader.biClrUsed > 0 ? bitmapInfo.bmiHeader.biClrUsed : 1 << bitmapInfo.bmiHeader.biBitCount);
                                    break;
                            }
                            // For example, an 8 bpp DIB with a 40-byte header and biClrUsed of 0
                            // has its bits at dib + 40 + 1024. The flag 4 is CBM_INIT, so GDI
                            // fills the new bitmap from those bits, and fuUsage 0 reads the table
                            // as RGB colours.
                            IntPtr hdc = GetDC(foregroundWindow);
                            result = CreateDIBitmap(hdc, dib.ToInt32(), 4, dib.ToInt32() + bitmapInfo.bmiHeader.biSize + colorTableSize, dib.ToInt32(), 0);
                            // Once the device-dependent bitmap exists, the DC is released and the
                            // transfer block is unlocked and freed, because the bitmap no longer
                            // needs it.
                            ReleaseDC(foregroundWindow, hdc);
                            GlobalUnlock(handle.h);
                            GlobalFree(handle.h);
                        }
                        else if (rc == TWAINConstant.TWRC_CANCEL)
                        {
                            // A cancelled transfer ends the session. Any bitmap from an earlier
                            // transfer in this session is still returned.
                            stage++;
                        }
                        else if (rc == TWAINConstant.TWRC_FAILURE)
                        {
                            // The caller gets no image when the session fails, so one kept from an
                            // earlier transfer is freed here.
                            if (result != IntPtr.Zero)
                            {
                                DeleteObject(result);
                            }
                            error = TWAINError.ERR_TRANSFER;
                        }
                        // Ends the transfer and then resets pending transfers after every ready
                        // event, whatever the outcome. This returns the source to waiting for the
                        // next request. Return codes are ignored.
                        TW_PENDINGXFERS pendingXfers = default(TW_PENDINGXFERS);
                        DSM_Entry(ref origin, ref dest, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_PENDINGXFERS, TWAINConstant.MSG_ENDXFER, ref pendingXfers);
                        DSM_Entry(ref origin, ref dest, TWAINConstant.DG_CONTROL, TWAINConstant.DAT_PENDINGXFERS, TWAINConstant.MSG_RESET, ref pendingXfers);
                        // Only an error ends the loop here. After a successful transfer the loop
                        // keeps pumping until the source asks to close or the user cancels.
                        if (error > 0)
                        {
                            stage++;
                        }
                    }
                    else if (twEvent.TWMessage == TWAINConstant.MSG_CLOSEDSREQ)
                    {
                        stage++;
                    }
                    // Dispatch comes after the TWAIN handling, and only for messages the source
                    // did not claim.
                    if (dispatch)
                    {
                        TranslateMessage(ref msg);
                        DispatchMessage(ref msg);
                    }
                }
            }
            // The exception is raised only after teardown has run, so the source and manager are
            // closed before the caller sees the error.
            if (error > 0)
            {
                throw new Exception(TWAINError.Code2Text(error));
            }
            return result;
        }

        /// <summary>
        /// Matches the start of a native DIB: the header followed by the first colour entry. Only
        /// the header is read.
        /// </summary>
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;

            public RGBQUAD bmiColors;
        }

        /// <summary>
        /// Field order and sizes mirror the Win32 BITMAPINFOHEADER. biSize gives the header length
        /// used to skip to the colour table.
        /// </summary>
        private struct BITMAPINFOHEADER
        {
            public int biSize;

            public int biWidth;

            public int biHeight;

            public short biPlanes;

            public short biBitCount;

            public int biCompression;

            public int biSizeImage;

            public int biXPelsPerMeter;

            public int biYPelsPerMeter;

            public int biClrUsed;

            public int biClrImportant;
        }

        /// <summary>
        /// Wraps the handle so that the native image transfer can write it through a reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HANDLE
        {
            public IntPtr h;
        }

        /// <summary>
        /// Mirrors the Win32 message record. It is filled by GetMessage, then copied into native
        /// memory for the source manager, and then translated and dispatched as is.
        /// </summary>
        private struct MSG
        {
            public IntPtr hwnd;

            public uint message;

            public uint wParam;

            public int lParam;

            public uint time;

            public POINT pt;
        }

        private struct POINT
        {
            public int x;

            public int y;
        }

        private struct RGBQUAD
        {
            public byte rgbBlue;

            public byte rgbGreen;

            public byte rgbRed;

            public byte rgbReserved;
        }

        /// <summary>
        /// Packed to 1 byte to match the TWAIN structure layout. hContainer points to the
        /// TW_ONEVALUE built in Image.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_CAPABILITY
        {
            public short Cap;

            public short ConType;

            public IntPtr hContainer;
        }

        /// <summary>
        /// pEvent points to the copied message. TWMessage is set to MSG_NULL before each call, so a
        /// value left over from an earlier message is never read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_EVENT
        {
            public IntPtr pEvent;

            public short TWMessage;
        }

        /// <summary>
        /// origin describes this application and is filled in during setup. dest is filled by the
        /// user's source selection and then names the source in every later call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_IDENTITY
        {
            public int Id;

            public TW_VERSION Version;

            public short ProtocolMajor;

            public short ProtocolMinor;

            public int SupportedGroups;

            public TW_STR32 Manufacturer;

            public TW_STR32 ProductFamily;

            public TW_STR32 ProductName;
        }

        /// <summary>
        /// Holds the single value of a one-value capability container. Image uses it only for the
        /// transfer count of 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_ONEVALUE
        {
            public short ItemType;

            public int Item;
        }

        /// <summary>
        /// Passed to end and reset transfers. Its contents are not read afterwards.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_PENDINGXFERS
        {
            public short Count;

            public int EOJ;
        }

        /// <summary>
        /// With the default ANSI marshalling this is a fixed 34-byte inline field, so a longer
        /// string does not fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_STR32
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string s;
        }

        /// <summary>
        /// ShowUI and hParent are set during setup. The same structure is passed again when the
        /// source is disabled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_USERINTERFACE
        {
            public short ShowUI;

            public short ModalUI;

            public IntPtr hParent;
        }

        /// <summary>
        /// Version block nested in TW_IDENTITY. Image fills it with 1.0, US English and the product
        /// string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TW_VERSION
        {
            public short MajorNum;

            public short MinorNum;

            public short Language;

            public short Country;

            public TW_STR32 Info;
        }
    }
}
