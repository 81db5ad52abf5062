/*
 * Keeps the servers view model's per-destination connection settings as bindable state. Each field
 * marked ObservableProperty gets a generated public property, named without the underscore, that
 * raises PropertyChanged when its value changes. Fields are grouped by destination: Google Drive,
 * OneDrive, Dropbox, Yandex Disk, then the SQL mirror. String fields start as "" rather than null,
 * so bindings and checks read an empty value until set.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BackupClient.UI.ViewModels
{
    public partial class ServersViewModel : ObservableObject
    {
        /// <summary>
        /// Generates IsConnectionTestBusy; it is a single flag on the view model, not one per
        /// destination.
        /// </summary>
        [ObservableProperty] private bool _isConnectionTestBusy;
        [ObservableProperty] private string _googleDriveFolder = "";
        [ObservableProperty] private string _googleDriveAccessToken = "";
        [ObservableProperty] private string _googleDriveRefreshToken = "";
        [ObservableProperty] private string _googleDriveClientId = "";
        [ObservableProperty] private string _googleDriveClientSecret = "";
        [ObservableProperty] private string _googleDriveFolderId = "";

        [ObservableProperty] private string _oneDriveFolder = "";
        [ObservableProperty] private string _oneDriveAccessToken = "";
        [ObservableProperty] private string _oneDriveRefreshToken = "";
        [ObservableProperty] private string _oneDriveClientId = "";
        [ObservableProperty] private string _oneDriveClientSecret = "";
        [ObservableProperty] private string _oneDriveTenant = "";

        [ObservableProperty] private string _dropboxFolder = "";
        [ObservableProperty] private string _dropboxAccessToken = "";
        [ObservableProperty] private string _dropboxRefreshToken = "";
        [ObservableProperty] private string _dropboxAppKey = "";
        [ObservableProperty] private string _dropboxAppSecret = "";

        [ObservableProperty] private string _yandexDiskFolder = "";
        [ObservableProperty] private string _yandexDiskAccessToken = "";
        [ObservableProperty] private string _yandexDiskClientId = "";
        [ObservableProperty] private string _yandexDiskClientSecret = "";
        [ObservableProperty] private string _yandexDiskRefreshToken = "";

        [ObservableProperty] private string _sqlMirrorServer = "";
        [ObservableProperty] private int _sqlMirrorPort = 14331;
        /// <summary>
        /// SqlMirrorUseSqlAuth starts false; the username and password beside it are plain string
        /// properties.
        /// </summary>
        [ObservableProperty] private bool _sqlMirrorUseSqlAuth  = false;
        [ObservableProperty] private string _sqlMirrorUsername = "";
        [ObservableProperty] private string _sqlMirrorPassword = "";
        [ObservableProperty] private string _sqlMirrorStagingUnc = "";

        /// <summary>
        /// Setting SqlMirrorViaAgent also raises PropertyChanged for SqlMirrorDirectMode, so
        /// bindings to that property re-read it whenever the flag flips.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SqlMirrorDirectMode))]
        private bool _sqlMirrorViaAgent = true;
        /// <summary>
        /// The agent port starts at 16200 and the agent auth at "" until the properties are set.
        /// </summary>
        [ObservableProperty] private int _sqlMirrorAgentPort = 16200;
        [ObservableProperty] private string _sqlMirrorAgentAuth = "";
    }
}
