/*
 * Settings panel that binds to itself and edits a OneDriveActionImpl. It shows the signed-in user,
 * lists remote folder names in Folders and writes the chosen folder to the action's TargetFolder.
 * Assigning Action swaps the edited instance and, if already logged in, loads folders before
 * raising change notifications. The login and logout buttons change the sign-in state, reload or
 * clear the list, and raise SettingsValueChanged so the owner can react.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Mivolix.Action.OneDrive;
using Mivolix.DocumentCapture.Action;

namespace OneDriveActionUI2
{
    /// <summary>
    /// GUI for the OneDrive Action.
    /// </summary>
    public partial class OneDriveSettingControl : UserControl, INotifyPropertyChanged
    {
        private OneDriveActionImpl action;
        public event EventHandler SettingsValueChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds folder names only. LoadFolders fills it and logout empties it.
        /// </summary>
        public ObservableCollection<string> Folders { get; set; } = new ObservableCollection<string>();

        public OneDriveSettingControl()
        {
            InitializeComponent();
            // A default action with an empty target folder exists before any Action is assigned,
            // so bindings have an instance to read.
            action = new OneDriveActionImpl();
            action.TargetFolder = String.Empty;
            DataContext = this;
        }

        /// <summary>
        /// Shows the setting
        /// </summary>
        public OneDriveActionImpl Action
        {
            get { return action; }
            set
            {
                action = value;
                if (action.IsLoggedIn)
                {
                    // Registers Folders for cross-thread access because LoadFolders runs on a
                    // thread-pool thread just below.
                    BindingOperations.EnableCollectionSynchronization(Folders, new object());
                    // Runs the async load on the thread pool and blocks the caller until it ends,
                    // so Folders is filled before the notifications below. Its awaits resume on
                    // pool threads, not on the blocked caller.
                    Task.Run(() => LoadFolders().Wait()).Wait();
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Folders)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FolderName)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
            }
        }

        public bool LoggedIn
        {
            get { return action?.IsLoggedIn ?? false; }
        }

        public string FolderName
        {
            get { return action?.TargetFolder; }

            // With a null action the value is not stored, but the change event and notification
            // still fire.
            set
            {
                if (action != null)
                    action.TargetFolder = value;
                SettingsValueChanged?.Invoke(this, EventArgs.Empty);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FolderName)));
            }
        }

        public string UserName
        {
            get { return action?.Name ?? string.Empty; }
        }

        /// <summary>
        /// Clears the list first and refills it only when RefreshClientAsync reports success. If
        /// the refresh fails, Folders stays empty and no notification is raised. When not logged
        /// in, nothing changes.
        /// </summary>
        private async Task LoadFolders()
        {
            if (action.IsLoggedIn)
            {
                Folders.Clear();
                if (await action.RefreshClientAsync())
                {
                    foreach (var folder in await action.GetFolderListAsync())
                    {
                        Folders.Add(folder.Name);
                    }

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Folders)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FolderName)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
                }
            }
        }

        /// <summary>
        /// Exceptions from Login or the folder load are swallowed, so the LoggedIn notification and
        /// SettingsValueChanged are raised whatever the outcome.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await action?.Login();
                await LoadFolders();
            }
            catch (Exception)
            {
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LoggedIn"));
            SettingsValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            folderComboBox.SelectedIndex = -1;
            // The token is reset before the logout dialog is shown.
            action.ResetToken();

            //use dispatch to run on thread because logout dialog requires 
            //UI thread after REST Api call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Window logoutForm = new LogoutForm();
                logoutForm.Owner = Application.Current.MainWindow;
                logoutForm.ShowDialog();
            });

            // After the modal dialog closes, the list is emptied and every bound property is
            // re-notified so the panel shows the logged-out state.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserName"));
            Folders.Clear();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FolderName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Folders)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LoggedIn"));
            SettingsValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
