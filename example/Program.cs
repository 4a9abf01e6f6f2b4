// Stands in for the native host program: it gives a CPMXpsWnd this window, calls each entry from the menu
// and shows in the title what they return and the messages that the viewer sends back.
using System;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

internal unsafe class Program : Window
{
    /// <summary>
    /// WndProc reports these messages from the viewer in the title: the inclusive range from
    /// WM_VIEWERFIRST to WM_VIEWERLAST, plus WM_ANNOTCHANGED.
    /// </summary>
    private const int WM_VIEWERFIRST = 0x5400;
    private const int WM_VIEWERLAST = 0x5406;
    private const int WM_ANNOTCHANGED = 0x6400;

    /// <summary>
    /// This unmanaged block is sized by sizeof(CPMXpsWnd), which is 1048 bytes. Nothing here
    /// initializes it; InitWnd in OnLoaded is the first native call that receives it.
    /// </summary>
    private CPMXpsWnd *m_pWnd = (CPMXpsWnd *)Marshal.AllocHGlobal(sizeof(CPMXpsWnd)).ToPointer();
    private Menu m_menu = new Menu();
    private Border m_view = new Border();
    /// <summary>
    /// This is a field because OpenFile needs the name in OnLoaded, outside the constructor where
    /// the other pointers live as captured locals.
    /// </summary>
    private sbyte *m_szFileName;

    [STAThread]
    private static void Main(string[] args)
    {
        // The program needs a path as its first argument, and a missing one throws before any
        // window exists. GetFullPath makes the directory and name split below absolute.
        new Application().Run(new Program(Path.GetFullPath(args[0])));
    }

    private Program(string fileName)
    {
        // Each string is copied once into unmanaged ANSI memory, and the menu lambdas capture
        // these pointers. They must therefore stay valid for as long as the window lives.
        sbyte *szFileName = m_szFileName = Ansi(fileName);
        sbyte *szDestPath = Ansi(Path.GetDirectoryName(fileName));
        sbyte *szDestName = Ansi(Path.GetFileNameWithoutExtension(fileName));
        sbyte *szThumbFileName = Ansi(fileName + ".png");
        sbyte *szAnnotPathName = Ansi(fileName + ".xml");

        MenuItem file = AddMenu("File");
        AddItem(file, "PrintDoc", () => Module1.PrintDoc(m_pWnd, szFileName));
        // The default printer's name is looked up and converted again on every click.
        AddItem(file, "PrintXPS to the default printer", () => Module1.PrintXPS(szFileName, Ansi(LocalPrintServer.GetDefaultPrintQueue().FullName)));
        AddItem(file, "SaveAsFile as PNG", () =>
        {
            int nCount = 0;
            // nCount is a local of this lambda, so its address stays fixed during the synchronous
            // call that fills it.
            int nResult = Module1.SaveAsFile(szFileName, szDestPath, szDestName, 3, &nCount);
            Title = "SaveAsFile: " + nResult + ", files: " + nCount;
        });
        AddItem(file, "ExtractThumbnail", () => Module1.ExtractThumbnail(szFileName, szThumbFileName));
        AddItem(file, "DeleteFile of the thumbnail", () => Module1.DeleteFile(szThumbFileName));
        AddItem(file, "CloseFile", () => Module1.CloseFile(m_pWnd));

        MenuItem annot = AddMenu("Annotations");
        AddItem(annot, "BeginAnnot", () => Module1.BeginAnnot(m_pWnd, szAnnotPathName));
        AddItem(annot, "PauseAnnotation", () => Module1.PauseAnnotation(m_pWnd));
        AddItem(annot, "RestartAnnotation", () => Module1.RestartAnnotation(m_pWnd, szAnnotPathName));
        AddItem(annot, "IsShowAnnotation", () => Module1.IsShowAnnotation(m_pWnd));
        string[] types = { "highlight", "ink note", "text note" };
        for (int i = 0; i < types.Length; i++)
        {
            // Copied on each pass so that every lambda captures its own value: highlight 1, ink
            // note 2, text note 3. Capturing i instead would give 3 to all of them at click time.
            int nType = i + 1;
            AddItem(annot, "AddAnnotation " + types[i], () => Module1.AddAnnotation(m_pWnd, nType));
            AddItem(annot, "ClearAnnotation " + types[i], () => Module1.ClearAnnotation(m_pWnd, nType));
            AddItem(annot, "HasAnnotation " + types[i], () => Module1.HasAnnotation(m_pWnd, nType));
        }
        AddItem(annot, "HasAnnotation in the file", () => Module1.HasAnnotation(m_pWnd, szAnnotPathName));
        AddItem(annot, "HasAnnotation at all", () => Module1.HasAnnotation(m_pWnd));
        AddItem(annot, "UndoAnnotation", () => Module1.UndoAnnotation(m_pWnd));
        AddItem(annot, "RedoAnnotation", () => Module1.RedoAnnotation(m_pWnd));

        MenuItem view = AddMenu("View");
        AddItem(view, "Zoom in", () => Module1.Zoom(m_pWnd, 1));
        AddItem(view, "Zoom out", () => Module1.Zoom(m_pWnd, 0));
        AddItem(view, "Fit to page", () => FitAndZoom(1));
        AddItem(view, "Fit to width", () => FitAndZoom(0));
        AddItem(view, "FindText", () => Module1.FindText(m_pWnd));

        DockPanel panel = new DockPanel();
        DockPanel.SetDock(m_menu, Dock.Top);
        panel.Children.Add(m_menu);
        panel.Children.Add(m_view);
        Content = panel;
        Width = 800;
        Height = 600;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // This runs in Loaded because the HwndSource and the measured ActualHeight and ActualWidth
        // only exist once the window is shown.
        HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
        source.AddHook(WndProc);
        // The viewer's area starts at x 0 and at y equal to the menu height, so a 20-pixel menu
        // puts its top at 20.
        Module1.InitWnd(m_pWnd, 0, (int)m_menu.ActualHeight, (int)m_view.ActualWidth, (int)m_view.ActualHeight, (HWND__ *)source.Handle.ToPointer());
        // Subscribed after InitWnd, so Resize never reaches the native object before it is set up.
        m_view.SizeChanged += (s, args) => Module1.Resize(m_pWnd, (int)m_view.ActualWidth, (int)m_view.ActualHeight);
        // OpenFile must follow InitWnd, and GetPageCount must follow OpenFile.
        Module1.OpenFile(m_pWnd, m_szFileName);
        Title = "Pages: " + Module1.GetPageCount(m_pWnd);
    }

    private IntPtr WndProc(IntPtr hWnd, int nMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
    {
        // bHandled stays false, so every message, including the matching ones, still goes on to
        // WPF's own handling.
        if ((nMsg >= WM_VIEWERFIRST && nMsg <= WM_VIEWERLAST) || nMsg == WM_ANNOTCHANGED)
            Title = "Message 0x" + nMsg.ToString("X4");
        return IntPtr.Zero;
    }

    /// <summary>
    /// Gets the factor that fits the page (1) or the width (0) and applies it with SetZoom. It
    /// returns the factor so the Func&lt;int&gt; AddItem shows it in the title.
    /// </summary>
    private int FitAndZoom(int bFitToPage)
    {
        int nFactor = Module1.Fit(m_pWnd, bFitToPage);
        Module1.SetZoom(m_pWnd, nFactor);
        return nFactor;
    }

    private MenuItem AddMenu(string header)
    {
        MenuItem menu = new MenuItem();
        menu.Header = header;
        m_menu.Items.Add(menu);
        return menu;
    }

    private void AddItem(MenuItem parent, string header, Action call)
    {
        MenuItem item = new MenuItem();
        item.Header = header;
        item.Click += (sender, e) => call();
        parent.Items.Add(item);
    }

    /// <summary>
    /// Lambdas that return an int bind here, so a click shows the header and the result, for
    /// example "Zoom in: 5". The SaveAs statement lambda returns nothing and binds to the Action
    /// overload.
    /// </summary>
    private void AddItem(MenuItem parent, string header, Func<int> call)
    {
        AddItem(parent, header, () => { Title = header + ": " + call(); });
    }

    /// <summary>
    /// The caller owns the returned HGlobal memory. The text is converted through the system ANSI
    /// code page.
    /// </summary>
    private static sbyte *Ansi(string text)
    {
        return (sbyte *)Marshal.StringToHGlobalAnsi(text).ToPointer();
    }
}
