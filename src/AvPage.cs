/*
 * A WPF user control places a toolbar above a DocumentViewer, and each toolbar button raises a
 * routed command that a CCmdAction passed to the constructor handles. For each command, the
 * constructor adds a binding to the control's CommandBindings and a button labeled with the
 * command's Text. The XPS document, annotation service, annotation store and its file stream are
 * settable properties that this control itself neither fills nor reads, so the owner of the
 * control holds that state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Xps.Packaging;

namespace AvalonPage
{
    public class AvPage : UserControl
    {
        /// <summary>
        /// The first argument is the text that AddCommand puts on each button.
        /// </summary>
        public static readonly RoutedUICommand SwitchThumb = new RoutedUICommand("Thumbnails", "SwitchThumb", typeof(AvPage));
        public static readonly RoutedUICommand AddAudio = new RoutedUICommand("Add Audio", "AddAudio", typeof(AvPage));
        public static readonly RoutedUICommand DeleteAudio = new RoutedUICommand("Delete Audio", "DeleteAudio", typeof(AvPage));
        public static readonly RoutedUICommand PlayAudio = new RoutedUICommand("Play Audio", "PlayAudio", typeof(AvPage));

        private DocumentViewer m_viewer = new DocumentViewer();
        private ToolBar m_toolBar = new ToolBar();

        public AvPage(CCmdAction action)
        {
            AddCommand(SwitchThumb, action.SwitchThumbExecuted);
            AddCommand(ApplicationCommands.SaveAs, action.SaveAsExecuted);
            AddCommand(ApplicationCommands.Delete, action.DeleteExecuted);
            AddCommand(AddAudio, action.AddAudioExecuted);
            AddCommand(DeleteAudio, action.DeleteAudioExecuted);
            AddCommand(PlayAudio, action.PlayAudioExecuted);
            AddCommand(ApplicationCommands.Properties, action.PropertiesExecuted);

            DockPanel panel = new DockPanel();
            DockPanel.SetDock(m_toolBar, Dock.Top);
            panel.Children.Add(m_toolBar);
            panel.Children.Add(m_viewer);
            Content = panel;
        }

        public DocumentViewer XpsDocumentViewer
        {
            get { return m_viewer; }
        }

        public XpsDocument XpsDoc { get; set; }
        public AnnotationService AnnotService { get; set; }
        public XmlStreamStore AnnotStore { get; set; }
        public FileStream AnnotStream { get; set; }

        /// <summary>
        /// Only the exception's message is shown, without its type or stack.
        /// </summary>
        public static void ShowException(Exception ex)
        {
            MessageBox.Show(ex.Message);
        }

        private void AddCommand(RoutedUICommand command, ExecutedRoutedEventHandler handler)
        {
            // The binding sits on this control, so a command raised by a button inside it routes
            // up to it. With no CanExecute handler, the binding reports the command as executable,
            // so the button stays enabled.
            CommandBindings.Add(new CommandBinding(command, handler));
            Button button = new Button();
            button.Content = command.Text;
            button.Command = command;
            m_toolBar.Items.Add(button);
        }
    }
}
