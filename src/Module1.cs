/*
 * Exposes an XPS viewer, image converter, printer and annotation editor to native callers through
 * pointer-based entry points that take ANSI strings and int results (1 for success, 0 for
 * failure). Callers pass a CPMXpsWnd block whose window handle, page count and file and annotation
 * paths are read and written at fixed byte offsets. Display, zoom, print and annotation calls do
 * not use that block beyond those fields: they act on the one AvPage kept in the static AvPageHost
 * fields, which GetHwnd creates and each later call replaces. Annotation editing needs StartAnnot
 * first; it opens the annotation file and hooks the store events that fill the shared undo list,
 * PauseAnnot and RestartAnnot switch the service off and on, and CloseDoc stops it. ConvertFile,
 * Print, ExtractThumbnail and the path overload of IsExistAnnot each open their own XpsDocument or
 * annotation file and close it before returning.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Collections.ObjectModel;
using System.Data;
using System.Security;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;
using System.Windows.Xps.Packaging;
using System.Runtime.InteropServices;

using AvalonPage;

internal partial class Module1 {
    /// <summary>
    /// Standard Win32 mouse message codes and the left-button flag, used by OpenFile to post a
    /// synthetic click to the viewer window.
    /// </summary>
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint MK_LBUTTON = 0x0001;
    /// <summary>
    /// Message sent to the parent window after every recorded annotation change, so the host can
    /// refresh its undo and redo state.
    /// </summary>
    private const uint WM_ANNOTCHANGED = 0x6400;
    /// <summary>
    /// Window styles for the hosted viewer, which is created as a visible child of the caller's
    /// window.
    /// </summary>
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;

    /// <summary>
    /// Byte offsets into a CPMXpsWnd block: the window handle sits at 0, the page count at 4, the
    /// open file path at 8 and the annotation path at 528. A stored file path must therefore fit in
    /// 520 bytes, terminator included, so that it ends before the annotation path.
    /// </summary>
    private const int PageCountOffset = 4;
    private const int FilePathOffset = 8;
    private const int AnnotPathOffset = 528;

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrcmpA(sbyte *lpString1, sbyte *lpString2);
    
    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int PostMessageA(HWND__ *hWnd, uint nMsg, uint wParam, int lParam);
    
    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__ *SetFocus(HWND__ *hWnd);
    
    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int IsWindow(HWND__ *hWnd);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrlenA(sbyte *lpString);
    
    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DestroyWindow(HWND__ *hWnd);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DeleteFileA(sbyte *lpFileName);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte *lstrcatA(sbyte *lpString1, sbyte *lpString2);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CopyFileA(sbyte *lpExistingFileName, sbyte *lpNewFileName, int bFailIfExists);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetTempFileNameA(sbyte *lpPathName, sbyte *lpPrefixString, uint uUnique, sbyte *lpTempFileName);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte *lstrcpynA(sbyte *lpString1, sbyte *lpString2, int iMaxLength);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe byte *_mbsrchr(byte *szString, uint nChar);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte *lstrcpyA(sbyte *lpString1, sbyte *lpString2);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetTempPathA(uint nBufferLength, sbyte *lpBuffer);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int WritePrivateProfileStringA(sbyte *lpAppName, sbyte *lpKeyName, sbyte *lpString, sbyte *lpFileName);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte *_itoa(int nValue, sbyte *szBuffer, int nRadix);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetLongPathNameA(sbyte *lpszShortPath, sbyte *lpszLongPath, uint cchBuffer);
    
    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SendMessageA(HWND__ *hWnd, uint nMsg, uint wParam, int lParam);
    
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint dwMilliseconds);

    /// <summary>
    /// Converts every page of the document, because -1 selects all pages in ConvertFile and a dpi
    /// of 0 selects the default of 96.
    /// </summary>
    internal static unsafe int SaveAsFile(sbyte *szSrcFileName, sbyte *szDestPath, sbyte *szDestName, int nType, int *pnCount)
    {
        return ConvertFile(szSrcFileName, szDestPath, szDestName, nType, -1, pnCount, 0);
    }
    
    /// <summary>
    /// Renders one page, or all pages when nPage is -1, to image files named szDestName plus the
    /// 1-based page number. nType picks the format: 1 bmp, 2 jpg, 3 png, 4 tif. Returns 1 only if
    /// every requested page was saved; *pnCount holds the number of files written even when a later
    /// page fails.
    /// </summary>
    internal static unsafe int ConvertFile(sbyte *szSrcFileName, sbyte *szDestPath, sbyte *szDestName, int nType, int nPage, int *pnCount, int nDpi)
    {
        string[] extensions = { "bmp", "jpg", "png", "tif" };
        XpsDocument xpsDoc = null;
        int result = 0;
        *pnCount = 0;
        // A type outside 1 to 4 returns 0 before the document is opened, so *pnCount stays 0 and
        // the encoder switch below always gets a valid case.
        if (nType < 1 || nType > extensions.Length)
            return 0;
        try
        {
            xpsDoc = new XpsDocument(new string(szSrcFileName), FileAccess.Read);
            DocumentPaginator paginator = xpsDoc.GetFixedDocumentSequence().DocumentPaginator;
            // Page sizes are in 96-per-inch units, so the bitmap is scaled by dpi/96; for example,
            // a page 816 units wide at 192 dpi gives a 1632-pixel-wide bitmap.
            double dpi = nDpi != 0 ? nDpi : 96d;
            int nFirst = nPage == -1 ? 0 : nPage;
            int nLast = nPage == -1 ? paginator.PageCount - 1 : nPage;
            // With a page number given, first and last are the same, so only that page is
            // rendered; page numbers here are 0-based.
            for (int i = nFirst; i <= nLast; i++)
            {
                DocumentPage page = paginator.GetPage(i);
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)(page.Size.Width * dpi / 96d), (int)(page.Size.Height * dpi / 96d), dpi, dpi, PixelFormats.Pbgra32);
                // A white rectangle is drawn before the page visual because a new Pbgra32 bitmap
                // starts fully transparent, and unpainted areas would otherwise come out as
                // transparent or black depending on the format.
                DrawingVisual background = new DrawingVisual();
                using (DrawingContext context = background.RenderOpen())
                    context.DrawRectangle(Brushes.White, null, new Rect(page.Size));
                bitmap.Render(background);
                bitmap.Render(page.Visual);

                BitmapEncoder encoder = null;
                switch (nType)
                {
                    case 1:
                        encoder = new BmpBitmapEncoder();
                        break;
                    case 2:
                        encoder = new JpegBitmapEncoder();
                        break;
                    case 3:
                        encoder = new PngBitmapEncoder();
                        break;
                    case 4:
                        encoder = new TiffBitmapEncoder();
                        break;
                }
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The file number is i + 1, so page index 0 with name "p" and type 3 is saved as
                // "p1.png" in szDestPath.
                string destFileName = Path.Combine(new string(szDestPath), new string(szDestName) + (i + 1) + "." + extensions[nType - 1]);
                using (FileStream stream = new FileStream(destFileName, FileMode.Create))
                    encoder.Save(stream);
                (*pnCount)++;
            }
            // Reached only after the loop ends without an exception; any failure leaves result at
            // 0, and the finally block still closes the package.
            result = 1;
        }
        catch (Exception)
        {
        }
        finally
        {
            if (xpsDoc != null)
                xpsDoc.Close();
        }
        return result;
    }

    internal static unsafe int PrintXPS(sbyte *szFileName, sbyte *szPrinterName)
    {
        return Print(szFileName, szPrinterName);
    }
    
    /// <summary>
    /// Creates a child HwndSource window at the given position and size that hosts a new AvPage,
    /// and records the parent handle, page and source in the static AvPageHost fields, replacing
    /// any earlier ones. SizeToContent makes the window follow the page's Width and Height, which
    /// is how ResizeView resizes the window. Returns the new window handle.
    /// </summary>
    internal static unsafe HWND__ *GetHwnd(HWND__ *hParentWnd, int x, int y, int nWidth, int nHeight)
    {
        HwndSourceParameters parameters = new HwndSourceParameters("PMXps", nWidth, nHeight);
        parameters.PositionX = x;
        parameters.PositionY = y;
        parameters.WindowStyle = WS_CHILD | WS_VISIBLE;
        parameters.ParentWindow = (IntPtr)hParentWnd;
        // The parent handle is kept so the annotation event handlers can send WM_ANNOTCHANGED to
        // it.
        AvPageHost.hParentWnd = hParentWnd;
        AvPageHost.hostedPage = new AvPage(new AvCmdAction(hParentWnd));
        AvPageHost.hostedPage.Width = nWidth;
        AvPageHost.hostedPage.Height = nHeight;
        AvPageHost.source = new HwndSource(parameters);
        AvPageHost.source.SizeToContent = SizeToContent.WidthAndHeight;
        AvPageHost.source.RootVisual = AvPageHost.hostedPage;
        return (HWND__ *)AvPageHost.source.Handle.ToPointer();
    }

    /// <summary>
    /// Resets the block with no window: the handle becomes null so that CreateWnd will build the
    /// window later, and the page count becomes 0.
    /// </summary>
    internal static unsafe CPMXpsWnd *InitWnd(CPMXpsWnd *wnd)
    {
        *(HWND__ **)wnd = null;
        *(int *)((byte *)wnd + PageCountOffset) = 0;
        return wnd;
    }
    
    /// <summary>
    /// Resets the block and creates the hosted viewer window at once, storing its handle at offset
    /// 0.
    /// </summary>
    internal static unsafe CPMXpsWnd *InitWnd(CPMXpsWnd *wnd, int x, int y, int nWidth, int nHeight, HWND__ *hParentWnd)
    {
        *(HWND__ **)wnd = GetHwnd(hParentWnd, x, y, nWidth, nHeight);
        *(int *)((byte *)wnd + PageCountOffset) = 0;
        return wnd;
    }
    
    internal static unsafe void DestroyWnd(CPMXpsWnd *wnd)
    {
        DestroyWindow(*(HWND__ **)wnd);
    }
    
    /// <summary>
    /// Creates the viewer window only if the block holds no handle, so repeated calls are harmless;
    /// returns 0 only when a new window was tried and the handle came back null.
    /// </summary>
    internal static unsafe int CreateWnd(CPMXpsWnd *wnd, int x, int y, int nWidth, int nHeight, HWND__ *hParentWnd)
    {
        if (*(HWND__ **)wnd == null)
        {
            HWND__ *hWnd = GetHwnd(hParentWnd, x, y, nWidth, nHeight);
            *(HWND__ **)wnd = hWnd;
            if (hWnd == null)
                return 0;
        }
        return 1;
    }

    internal static unsafe int GetPageCount(CPMXpsWnd *wnd)
    {
        return *(int *)((byte *)wnd + PageCountOffset);
    }

    /// <summary>
    /// Opens the file in the hosted viewer and stores its path and page count in the block. An
    /// empty path returns 0 before anything changes.
    /// </summary>
    internal static unsafe int OpenFile(CPMXpsWnd *wnd, sbyte *szFilePathName)
    {
        if (lstrlenA(szFilePathName) == 0)
            return 0;

        HWND__ *hWnd = *(HWND__ **)wnd;
        // When the stored handle is a live window, it is given focus and sent a posted left button
        // down and up at client point (0, 0), since lParam 0 packs both coordinates as zero.
        if (IsWindow(hWnd) != 0)
        {
            SetFocus(hWnd);
            PostMessageA(hWnd, WM_LBUTTONDOWN, MK_LBUTTON, 0);
            PostMessageA(hWnd, WM_LBUTTONUP, MK_LBUTTON, 0);
        }
        // The path is stored before ViewFile runs, so the block keeps the new path even if loading
        // fails and the page count is not updated.
        lstrcpyA((sbyte *)((byte *)wnd + FilePathOffset), szFilePathName);
        return ViewFile(szFilePathName, (int *)((byte *)wnd + PageCountOffset));
    }

    /// <summary>
    /// Reopens the document only when the given path differs from the stored one; lstrcmpA compares
    /// the two strings and returns 0 when they match. It then prints through the viewer's own print
    /// command.
    /// </summary>
    internal static unsafe int PrintDoc(CPMXpsWnd *wnd, sbyte *szFilePathName)
    {
        if (lstrcmpA(szFilePathName, (sbyte *)((byte *)wnd + FilePathOffset)) != 0)
            OpenFile(wnd, szFilePathName);
        return PrintFile();
    }

    internal static unsafe void CloseFile(CPMXpsWnd *wnd)
    {
        CloseDoc();
    }

    /// <summary>
    /// Copies the annotation path into the block at offset 528 and starts annotation editing from
    /// that stored copy.
    /// </summary>
    internal static unsafe void BeginAnnot(CPMXpsWnd *wnd, sbyte *szAnnotPathName)
    {
        sbyte *szAnnotPath = (sbyte *)((byte *)wnd + AnnotPathOffset);
        lstrcpyA(szAnnotPath, szAnnotPathName);
        StartAnnot(szAnnotPath);
    }

    internal static unsafe void PauseAnnotation(CPMXpsWnd *wnd)
    {
        PauseAnnot();
    }

    internal static unsafe void RestartAnnotation(CPMXpsWnd *wnd, sbyte *szAnnotPathName)
    {
        RestartAnnot(szAnnotPathName);
    }

    internal static unsafe int IsShowAnnotation(CPMXpsWnd *wnd)
    {
        return IsShowAnnot();
    }

    internal static unsafe void AddAnnotation(CPMXpsWnd *wnd, int nType)
    {
        AddAnnot(nType);
    }

    internal static unsafe void ClearAnnotation(CPMXpsWnd *wnd, int nType)
    {
        ClearAnnot(nType);
    }

    internal static unsafe int HasAnnotation(CPMXpsWnd *wnd, int nType)
    {
        return IsExistAnnot(nType);
    }

    internal static unsafe int HasAnnotation(CPMXpsWnd *wnd, sbyte *szAnnoPath)
    {
        return IsExistAnnot(szAnnoPath);
    }

    internal static unsafe int HasAnnotation(CPMXpsWnd *wnd)
    {
        return IsExistAnnot();
    }

    internal static unsafe void UndoAnnotation(CPMXpsWnd *wnd)
    {
        UndoAnnot();
    }

    internal static unsafe void RedoAnnotation(CPMXpsWnd *wnd)
    {
        RedoAnnot();
    }

    internal static unsafe void Resize(CPMXpsWnd *wnd, int cx, int cy)
    {
        ResizeView(cx, cy);
    }

    internal static unsafe void Zoom(CPMXpsWnd *wnd, int bIncrease)
    {
        if (bIncrease != 0)
            ZoomInView();
        else
            ZoomOutView();
    }

    /// <summary>
    /// Fits the page or the width, then encodes the viewer's percent zoom as an int factor:
    /// positive for 100 percent or more, negative for less. For example, 250 gives 2, 50 gives -2,
    /// and 33.3 gives -3 because the cast truncates toward zero. A zoom of exactly 0 returns 1.
    /// </summary>
    internal static unsafe int Fit(CPMXpsWnd *wnd, int bFitToPage)
    {
        int nFactor = 1;
        double zoom = bFitToPage != 0 ? FitToPage() : FitToWidth();
        if (zoom != 0d)
        {
            if (zoom >= 100d)
                nFactor = (int)(zoom / 100d);
            else
                nFactor = (int)(-(100d / zoom));
        }
        return nFactor;
    }

    /// <summary>
    /// Decodes a factor from Fit back to a percent zoom: 2 gives 200, -2 gives 100 / 2 = 50, and 0
    /// gives 100. The round trip loses precision, so 250 percent comes back as 200.
    /// </summary>
    internal static unsafe void SetZoom(CPMXpsWnd *wnd, int nFactor)
    {
        int zoom = 100;
        if (nFactor > 0)
            zoom = nFactor * 100;
        else if (nFactor < 0)
            zoom = -100 / nFactor;
        SetZoomView(zoom);
    }

    internal static unsafe void FindText(CPMXpsWnd *wnd)
    {
        Find();
    }

    internal static unsafe int DeleteFile(sbyte *lpFileName)
    {
        return DeleteFileA(lpFileName);
    }

    /// <summary>
    /// Setting the hosted page's size resizes the child window too, because GetHwnd set
    /// SizeToContent on the source.
    /// </summary>
    internal static void ResizeView(int nWidth, int nHeight)
    {
        AvPageHost.hostedPage.Width = nWidth;
        AvPageHost.hostedPage.Height = nHeight;
    }

    internal static void ZoomInView()
    {
        AvPageHost.hostedPage.XpsDocumentViewer.IncreaseZoom();
    }

    internal static void ZoomOutView()
    {
        AvPageHost.hostedPage.XpsDocumentViewer.DecreaseZoom();
    }

    internal static void SetZoomView(int nFactor)
    {
        AvPageHost.hostedPage.XpsDocumentViewer.Zoom = nFactor;
    }

    /// <summary>
    /// Fits the document to the most pages that can sit side by side and reports the resulting zoom
    /// percent for Fit to encode.
    /// </summary>
    internal static double FitToPage()
    {
        AvPageHost.hostedPage.XpsDocumentViewer.FitToMaxPagesAcross();
        return AvPageHost.hostedPage.XpsDocumentViewer.Zoom;
    }

    internal static double FitToWidth()
    {
        AvPageHost.hostedPage.XpsDocumentViewer.FitToWidth();
        return AvPageHost.hostedPage.XpsDocumentViewer.Zoom;
    }

    /// <summary>
    /// Finds a local print queue whose full name matches the given name, ignoring case; returns
    /// null when none matches.
    /// </summary>
    internal static unsafe PrintQueue GetPrintQueue(sbyte *szPrinterName)
    {
        string printerName = new string(szPrinterName);
        foreach (PrintQueue queue in new LocalPrintServer().GetPrintQueues())
        {
            if (string.Compare(printerName, queue.FullName, true) == 0)
                return queue;
        }
        return null;
    }

    /// <summary>
    /// Sends the whole fixed document sequence straight to the named printer with no dialog.
    /// Returns 0 if the printer is not found or if opening or writing throws; in the exception case
    /// the error is also passed to AvPage.ShowException. The package is closed on every path.
    /// </summary>
    internal static unsafe int Print(sbyte *szFileName, sbyte *szPrinterName)
    {
        string fileName = new string(szFileName);
        XpsDocument xpsDoc = null;
        try
        {
            xpsDoc = new XpsDocument(fileName, FileAccess.Read, CompressionOption.NotCompressed);
            FixedDocumentSequence sequence = xpsDoc.GetFixedDocumentSequence();
            PrintQueue queue = GetPrintQueue(szPrinterName);
            if (queue != null)
                PrintQueue.CreateXpsDocumentWriter(queue).Write(sequence);
            else
            {
                xpsDoc.Close();
                return 0;
            }
        }
        catch (Exception ex)
        {
            AvPage.ShowException(ex);
            if (xpsDoc != null)
                xpsDoc.Close();
            return 0;
        }
        if (xpsDoc != null)
            xpsDoc.Close();
        return 1;
    }

    /// <summary>
    /// Prints the document currently shown, through the viewer's print command; any exception gives
    /// 0.
    /// </summary>
    internal static int PrintFile()
    {
        try
        {
            AvPageHost.hostedPage.XpsDocumentViewer.Print();
        }
        catch (Exception)
        {
            return 0;
        }
        return 1;
    }

    internal static void Find()
    {
        AvPageHost.hostedPage.XpsDocumentViewer.Find();
    }

    /// <summary>
    /// Opens the file read-only, shows its fixed document sequence in the viewer, writes its page
    /// count to *nCount, resets the zoom to 100 percent and focuses the viewer. The package is kept
    /// in XpsDoc so that CloseDoc can close it.
    /// </summary>
    internal static unsafe int ViewFile(sbyte *szFilePathName, int *nCount)
    {
        try
        {
            AvPageHost.hostedPage.XpsDoc = new XpsDocument(new string(szFilePathName), FileAccess.Read);
            AvPageHost.hostedPage.XpsDocumentViewer.Document = AvPageHost.hostedPage.XpsDoc.GetFixedDocumentSequence();
            *nCount = AvPageHost.hostedPage.XpsDocumentViewer.Document.DocumentPaginator.PageCount;
            AvPageHost.hostedPage.XpsDocumentViewer.Zoom = 100d;
            AvPageHost.hostedPage.XpsDocumentViewer.Focus();
        }
        catch (Exception)
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Annotation editing stops first, so the store is flushed and an empty annotation file is
    /// removed before the document is detached and its package closed.
    /// </summary>
    internal static void CloseDoc()
    {
        StopAnnot();
        AvPageHost.hostedPage.XpsDocumentViewer.Document = null;
        XpsDocument xpsDoc = AvPageHost.hostedPage.XpsDoc;
        if (xpsDoc != null)
            xpsDoc.Close();
        AvPageHost.hostedPage.XpsDoc = null;
    }

    /// <summary>
    /// Adds an annotation of type 1 (yellow highlight), 2 (ink note) or 3 (text note) for the
    /// viewer's current selection, using a fixed author string. It does nothing when StartAnnot has
    /// not created the service, and exceptions thrown by the helper are swallowed.
    /// </summary>
    internal static void AddAnnot(int nType)
    {
        AnnotationService service = AvPageHost.hostedPage.AnnotService;
        if (service == null)
            return;
        try
        {
            switch (nType)
            {
                case 1:
                    AnnotationHelper.CreateHighlightForSelection(service, "RenvoRia", Brushes.Yellow);
                    break;
                case 2:
                    AnnotationHelper.CreateInkStickyNoteForSelection(service, "RenvoRia");
                    break;
                case 3:
                    AnnotationHelper.CreateTextStickyNoteForSelection(service, "RenvoRia");
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Removes annotations of the same type codes as AddAnnot from the current selection; it
    /// returns quietly when there is no service, and helper exceptions are ignored.
    /// </summary>
    internal static void ClearAnnot(int nType)
    {
        AnnotationService service = AvPageHost.hostedPage.AnnotService;
        if (service == null)
            return;
        try
        {
            switch (nType)
            {
                case 1:
                    AnnotationHelper.ClearHighlightsForSelection(service);
                    break;
                case 2:
                    AnnotationHelper.DeleteInkStickyNotesForSelection(service);
                    break;
                case 3:
                    AnnotationHelper.DeleteTextStickyNotesForSelection(service);
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Records each add or delete made through the annotation store as an undo entry: action 1 for
    /// any change other than a delete, 0 for a delete. Nothing is recorded while bUndoOrRedo is
    /// nonzero.
    /// </summary>
    internal static unsafe void AnnotStore_StoreContentChanged(object sender, StoreContentChangedEventArgs e)
    {
        if (AvPageHost.bUndoOrRedo != 0)
            return;

        int nAction = e.Action != StoreContentAction.Deleted ? 1 : 0;
        if (AvPageHost.undoList == null)
            AvPageHost.undoList = new Collection<UndoInfo>();

        // Entries after undoIndex are redo history, and a new change drops them. For example, with
        // 3 entries and undoIndex 0, entries 2 and 1 are removed and the new entry becomes index
        // 1.
        for (int i = AvPageHost.undoList.Count - 1; i > AvPageHost.undoIndex; i--)
            AvPageHost.undoList.RemoveAt(i);

        UndoInfo info = new UndoInfo();
        info.nAction = nAction;
        info.ann = e.Annotation;
        AvPageHost.undoList.Add(info);
        AvPageHost.undoIndex = AvPageHost.undoList.Count - 1;

        // The parent is told about the change only when its handle is still a live window;
        // SendMessageA waits until the parent has handled it.
        if (IsWindow(AvPageHost.hParentWnd) != 0)
            SendMessageA(AvPageHost.hParentWnd, WM_ANNOTCHANGED, 0, 0);
    }

    /// <summary>
    /// Records the removal of an annotation anchor as an undo entry with action 2, keeping both the
    /// annotation and the removed resource. Other anchor actions, and changes made while undo or
    /// redo runs, are ignored.
    /// </summary>
    internal static unsafe void AnnotStore_AnchorChanged(object sender, AnnotationResourceChangedEventArgs e)
    {
        if (AvPageHost.bUndoOrRedo != 0 || e.Action != AnnotationAction.Removed)
            return;

        if (AvPageHost.undoList == null)
            AvPageHost.undoList = new Collection<UndoInfo>();

        for (int i = AvPageHost.undoList.Count - 1; i > AvPageHost.undoIndex; i--)
            AvPageHost.undoList.RemoveAt(i);

        UndoInfo info = new UndoInfo();
        info.nAction = 2;
        info.ann = e.Annotation;
        info.res = e.Resource;
        AvPageHost.undoList.Add(info);
        AvPageHost.undoIndex = AvPageHost.undoList.Count - 1;

        if (IsWindow(AvPageHost.hParentWnd) != 0)
            SendMessageA(AvPageHost.hParentWnd, WM_ANNOTCHANGED, 0, 0);
    }

    /// <summary>
    /// Moves undoIndex forward by one and redoes that entry. Nothing happens when the index is
    /// already at the last entry, when there is no history, or when no store is open.
    /// </summary>
    internal static void RedoAnnot()
    {
        if (AvPageHost.hostedPage.AnnotStore == null || AvPageHost.undoList == null || AvPageHost.undoList.Count == 0)
            return;
        int next = AvPageHost.undoIndex + 1;
        if (next < 0 || next >= AvPageHost.undoList.Count)
            return;

        AvPageHost.undoIndex = next;
        UndoInfo info = AvPageHost.undoList[AvPageHost.undoIndex];
        if (info != null)
            info.Redo();
    }

    /// <summary>
    /// Undoes the entry at undoIndex and then moves the index back by one, so an index of -1 means
    /// there is nothing left to undo. With entries 0 to 2 and index 2, entry 2 is undone and the
    /// index becomes 1.
    /// </summary>
    internal static void UndoAnnot()
    {
        if (AvPageHost.hostedPage.AnnotStore == null || AvPageHost.undoList == null || AvPageHost.undoList.Count == 0)
            return;
        int current = AvPageHost.undoIndex;
        if (current < 0 || current >= AvPageHost.undoList.Count)
            return;

        AvPageHost.undoIndex = current - 1;
        UndoInfo info = AvPageHost.undoList[current];
        if (info != null)
            info.Undo();
    }

    /// <summary>
    /// Begins annotation editing against the given file, which is created if it does not exist. A
    /// running service is disabled before the new store is attached, because the service is enabled
    /// with only one store at a time.
    /// </summary>
    internal static unsafe void StartAnnot(sbyte *szAnnotPath)
    {
        string annotPath = new string(szAnnotPath);
        AvPage page = AvPageHost.hostedPage;
        if (page.AnnotService == null)
            page.AnnotService = new AnnotationService(page.XpsDocumentViewer);

        if (page.AnnotService.IsEnabled)
            page.AnnotService.Disable();

        try
        {
            page.AnnotStream = new FileStream(annotPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            page.AnnotStore = new XmlStreamStore(page.AnnotStream);
            if (page.AnnotStore != null)
                page.AnnotStore.AutoFlush = true;
            page.AnnotStore.StoreContentChanged += AnnotStore_StoreContentChanged;
            page.AnnotStore.AnchorChanged += AnnotStore_AnchorChanged;
            page.AnnotService.Enable(page.AnnotStore);

            // A new store starts with empty undo history; an index of -1 tells UndoAnnot that
            // there is nothing to undo.
            if (AvPageHost.undoList != null)
                AvPageHost.undoList.Clear();
            AvPageHost.undoIndex = -1;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Flushes and disposes the annotation store, closes its file, deletes that file if it ended up
    /// with zero length, clears the stored references and disables the service. The length is read
    /// before Close because the stream cannot be queried after it is closed.
    /// </summary>
    internal static void StopAnnot()
    {
        AnnotationService service = AvPageHost.hostedPage.AnnotService;
        XmlStreamStore store = AvPageHost.hostedPage.AnnotStore;
        FileStream stream = AvPageHost.hostedPage.AnnotStream;

        if (store != null)
        {
            store.Flush();
            store.Dispose();
            stream.Flush();
            long length = stream.Length;
            stream.Close();
            if (length == 0L)
                File.Delete(stream.Name);
            AvPageHost.hostedPage.AnnotStore = null;
            AvPageHost.hostedPage.AnnotStream = null;
        }

        if (service != null && service.IsEnabled)
            service.Disable();
    }

    /// <summary>
    /// Flushes the store and file but keeps both open, so that RestartAnnot can enable the service
    /// again with the same store and its event handlers.
    /// </summary>
    internal static void PauseAnnot()
    {
        AnnotationService service = AvPageHost.hostedPage.AnnotService;
        XmlStreamStore store = AvPageHost.hostedPage.AnnotStore;
        FileStream stream = AvPageHost.hostedPage.AnnotStream;

        if (store != null)
        {
            store.Flush();
            stream.Flush();
        }

        if (service != null && service.IsEnabled)
            service.Disable();
    }

    /// <summary>
    /// Enables the service again if it is off, reusing the store and stream kept by PauseAnnot and
    /// opening the file only when no stream is held. When the service is already enabled, it
    /// returns without changing anything.
    /// </summary>
    internal static unsafe void RestartAnnot(sbyte *szAnnotPath)
    {
        string annotPath = new string(szAnnotPath);
        AvPage page = AvPageHost.hostedPage;
        if (page.AnnotService == null)
            page.AnnotService = new AnnotationService(page.XpsDocumentViewer);

        if (page.AnnotService.IsEnabled)
            return;

        try
        {
            if (page.AnnotStream == null)
                page.AnnotStream = new FileStream(annotPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            if (page.AnnotStore == null)
                page.AnnotStore = new XmlStreamStore(page.AnnotStream);
            page.AnnotService.Enable(page.AnnotStore);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns 1 only when a store, a stream and an enabled service are all present.
    /// </summary>
    internal static int IsShowAnnot()
    {
        AnnotationService service = AvPageHost.hostedPage.AnnotService;
        if (AvPageHost.hostedPage.AnnotStore != null && AvPageHost.hostedPage.AnnotStream != null && service != null && service.IsEnabled)
            return 1;
        return 0;
    }

    /// <summary>
    /// Checks the open store for any annotation of type code 1 to 3, matching on the annotation
    /// type name; other codes, or no open store, give 0.
    /// </summary>
    internal static int IsExistAnnot(int nType)
    {
        XmlStreamStore store = AvPageHost.hostedPage.AnnotStore;
        string typeName = null;
        switch (nType)
        {
            case 1:
                typeName = "Highlight";
                break;
            case 2:
                typeName = "InkStickyNote";
                break;
            case 3:
                typeName = "TextStickyNote";
                break;
        }

        if (store != null && typeName != null)
        {
            foreach (Annotation annotation in store.GetAnnotations())
            {
                if (typeName.Equals(annotation.AnnotationType.Name))
                    return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Opens an annotation file read-only and returns 1 if it holds at least one annotation. A
    /// missing or unreadable file returns 0, and the finally block still releases the store and
    /// stream.
    /// </summary>
    internal static unsafe int IsExistAnnot(sbyte *szAnnoPath)
    {
        string annoPath = new string(szAnnoPath);
        FileStream stream = null;
        XmlStreamStore store = null;
        int result = 0;
        try
        {
            stream = new FileStream(annoPath, FileMode.Open, FileAccess.Read);
            store = new XmlStreamStore(stream);
            if (store != null)
                result = store.GetAnnotations().Count > 0 ? 1 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
        finally
        {
            if (store != null)
                store.Dispose();
            if (stream != null)
                stream.Close();
        }
        return result;
    }

    /// <summary>
    /// Returns 1 if the currently open store holds any annotation, and 0 if it holds none or no
    /// store is open.
    /// </summary>
    internal static int IsExistAnnot()
    {
        XmlStreamStore store = AvPageHost.hostedPage.AnnotStore;
        bool exists = false;
        if (store != null)
            exists = store.GetAnnotations().Count > 0;
        return exists ? 1 : 0;
    }

    /// <summary>
    /// Copies source to target in chunks of up to 4096 bytes until Read returns 0 at the end of the
    /// source.
    /// </summary>
    internal static void CopyStream(Stream source, Stream target)
    {
        byte[] buffer = new byte[4096];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            target.Write(buffer, 0, read);
    }

    /// <summary>
    /// Writes the package's embedded thumbnail image to the given file, replacing any existing
    /// file. Returns 0 if the document has no thumbnail or an exception is thrown; the package is
    /// closed in every case.
    /// </summary>
    internal static unsafe int ExtractThumbnail(sbyte *szFileName, sbyte *szThumbFileName)
    {
        XpsDocument xpsDoc = null;
        int result = 0;
        try
        {
            xpsDoc = new XpsDocument(new string(szFileName), FileAccess.Read);
            if (xpsDoc != null)
            {
                XpsThumbnail thumbnail = xpsDoc.Thumbnail;
                if (thumbnail != null)
                {
                    FileStream thumbStream = new FileStream(new string(szThumbFileName), FileMode.Create);
                    if (thumbStream != null)
                    {
                        CopyStream(thumbnail.GetStream(), thumbStream);
                        thumbStream.Close();
                        result = 1;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (xpsDoc != null)
                xpsDoc.Close();
        }
        return result;
    }
}
