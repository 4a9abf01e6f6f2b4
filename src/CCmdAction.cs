/*
 * A subclass supplies one handler for each command on the AvPage toolbar. AvPage's constructor
 * binds each abstract method to its command, so a button click runs the matching override.
 */
using System.Windows.Input;

namespace AvalonPage
{
    public abstract class CCmdAction
    {
        public abstract void SwitchThumbExecuted(object sender, ExecutedRoutedEventArgs e);
        public abstract void SaveAsExecuted(object sender, ExecutedRoutedEventArgs e);
        public abstract void DeleteExecuted(object sender, ExecutedRoutedEventArgs e);
        public abstract void AddAudioExecuted(object sender, ExecutedRoutedEventArgs e);
        public abstract void DeleteAudioExecuted(object sender, ExecutedRoutedEventArgs e);
        public abstract void PlayAudioExecuted(object sender, ExecutedRoutedEventArgs e);
        public abstract void PropertiesExecuted(object sender, ExecutedRoutedEventArgs e);
    }
}
