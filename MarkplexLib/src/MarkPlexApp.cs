using System.Windows;
using CaldeVio;

namespace MarkplexLib
{
    /// <summary>
    /// The Application base of the marketplace programs: numbers and dates with a dot, whatever
    /// the machine's culture, and any unhandled fault shown rather than ending the program.
    /// </summary>
    public class MarkPlexApp : Application
    {
        public MarkPlexApp()
        {
            dto.ThreadCultureCheckEn();
            DispatcherUnhandledException += (s, a) =>
            {
                MessageBox.Show(dto.GetExceptionMessage(a.Exception));
                a.Handled = true;
            };
        }
    }
}
