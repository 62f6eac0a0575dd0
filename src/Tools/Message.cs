using System.Windows;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Question box for the file readers (a list of bad lines ending in a question); the answer
    /// is the button pressed.
    /// </summary>
    public static class Message
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons)
        {
            return MessageBox.Show(text, caption, buttons, MessageBoxImage.Question);
        }
    }
}
