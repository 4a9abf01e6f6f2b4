/*
 * Forwards WPF command handlers to a native parent window and replays recorded annotation edits
 * against the hosted page's annotation store. AvCmdAction turns each command into a window message
 * with its own code, sent to a stored parent handle. UndoInfo holds one edit: an annotation, an
 * action code and, for anchor edits, a resource. Its Undo and Redo act through the static page in
 * AvPageHost and raise AvPageHost.bUndoOrRedo while the store changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Security;
using System.Windows.Media.Effects;
using AvalonPage;
using System.Windows.Interop;

/// <summary>
/// Each override first checks the handle with IsWindow, so a closed or unset parent is skipped
/// silently; wParam and lParam are always zero.
/// </summary>
public class AvCmdAction : CCmdAction
{
    /// <summary>
    /// Read by every command handler and replaceable through SetWnd.
    /// </summary>
    unsafe private HWND__* m_hParentWnd;
    unsafe public AvCmdAction(HWND__* hWnd)
    {
        this.m_hParentWnd = hWnd;
    }
    public override unsafe void SwitchThumbExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21504u, 0u, 0);
    }
    public override unsafe void SaveAsExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21509u, 0u, 0);
    }
    public override unsafe void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21510u, 0u, 0);
    }
    public override unsafe void AddAudioExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21505u, 0u, 0);
    }
    public override unsafe void DeleteAudioExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21506u, 0u, 0);
    }
    public override unsafe void PlayAudioExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21507u, 0u, 0);
    }
    public override unsafe void PropertiesExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (Module1.IsWindow(m_hParentWnd) != 0)
            Module1.SendMessageA(m_hParentWnd, 21508u, 0u, 0);
    }
    /// <summary>
    /// Rebinds the forwarder without recreating it; the next command goes to the new window.
    /// </summary>
    unsafe public void SetWnd(HWND__* hWnd)
    {
        m_hParentWnd = hWnd;
    }
}

public class UndoInfo
{
    public Annotation ann;
    public int nAction; // 0->annotation add;1->annotation delete;2->anchor delete
    public AnnotationResource res;
    public UndoInfo()
    {
        ann = null;
        res = null;
    }
    public void Redo()
    {
        // Set to 1 before the store or anchors change and reset to 0 afterwards, so code reacting
        // to those changes can tell a replay from a user edit.
        AvPageHost.bUndoOrRedo = 1;
        switch (nAction)
        {
            case 0:
                AvPageHost.hostedPage.AnnotStore.DeleteAnnotation(ann.Id);
                break;
            case 1:
                AvPageHost.hostedPage.AnnotStore.AddAnnotation(ann);
                break;
            case 2:
                if (res != null)
                {
                    // IndexOf returns -1 once the anchor is already gone, so a repeated redo
                    // leaves the list unchanged.
                    int nIndex = ann.Anchors.IndexOf(res);
                    if (nIndex != -1)
                        ann.Anchors.RemoveAt(nIndex);
                }
                break;
            default:
                break;
        }
        AvPageHost.bUndoOrRedo = 0;
    }
    public void Undo()
    {
        // With no recorded annotation, Undo does nothing and leaves the flag untouched.
        if (ann != null)
        {
            AvPageHost.bUndoOrRedo = 1;
            switch (nAction)
            {
                case 0:
                    AvPageHost.hostedPage.AnnotStore.AddAnnotation(ann);
                    break;
                case 1:
                    AvPageHost.hostedPage.AnnotStore.DeleteAnnotation(ann.Id);
                    break;
                case 2:
                    // Add appends, so a restored anchor lands at the end of the list rather than
                    // at its old position.
                    if (res != null)
                        ann.Anchors.Add(res);
                    break;
                default:
                    break;
            }
            AvPageHost.bUndoOrRedo = 0;
        }
    }
}

/// <summary>
/// Holds only static fields, so one page, source and undo history are shared process-wide.
/// </summary>
public class AvPageHost
{
    public static AvPage hostedPage = null;
    public static HwndSource source = null;
    public static unsafe HWND__* hParentWnd = null;
    /// <summary>
    /// Stays null until assigned elsewhere; undoIndex starts at 0.
    /// </summary>
    public static Collection<UndoInfo> undoList = null;
    public static int undoIndex = 0;
    public static int bUndoOrRedo = 0;
}
