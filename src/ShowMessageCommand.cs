/*
 * Toggles the main window from the tray icon: a visible window is hidden and removed from the
 * taskbar, a hidden one is shown, restored and activated.
 */
using System;
using System.Windows;
using System.Windows.Input;


namespace WinFontsForAll
{
    public class ShowMessageCommand : ICommand
    {
        public void Execute(object parameter)
        {
            if (MainWindow.winref.IsVisible)
            {
                MainWindow.winref.Hide();
                MainWindow.winref.ShowInTaskbar = false;
            }
            else
            {
                MainWindow.winref.Show();
                MainWindow.winref.ShowInTaskbar = true;
                // Restoring to Normal matters because MainWindow hides itself again whenever it is
                // minimized.
                MainWindow.winref.WindowState = WindowState.Normal;
                MainWindow.winref.Activate();
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}
