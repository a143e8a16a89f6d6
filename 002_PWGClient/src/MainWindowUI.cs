/*
 * Backs the main editor window as a bindable view-model. Setters store a value only when it
 * differs from the current one, then raise change notifications for that property and for the
 * computed properties that depend on it, such as the stats strings, dialog sizes or inspector
 * visibility. Many getters read live state from the static App, App.Client and its Model and View,
 * so they give null, false or defaults until a client exists and is connected. A selection made
 * through SelectedItem spreads into the scene editors, the hierarchy tree and the level design
 * tab; the hierarchy is rebuilt on every read and refreshed by raising its notification on the UI
 * thread. Entity and structure creation awaits the server reply, then waits for the new guid
 * object to appear locally before returning it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Tabula.PMCore;
using Tabula.SKRenderGraph;
using Tabula.Unity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Tabula.RPC.Shared;
using Avalonia;

namespace Tabula.PWGClient
{
    public class MainWindowUI : BasePropertyChanged
    {
        /// <summary>
        /// Static handle to the most recently constructed instance; the constructor overwrites it,
        /// so a second construction replaces the first for every caller that reads it.
        /// </summary>
        public static MainWindowUI Instance;

        /// <summary>
        /// Read straight from the static view each time rather than cached, so it follows whatever
        /// view is current and is null whenever that static is null.
        /// </summary>
        public ModelView View { get { return PWG.SARGAME.SARGAME.View; } }
        public PWG.SARGAME.SARGAME SARGAME { get { return App.SARGAME; } }

        public LevelEditor LevelEditor { get { return LevelEditor.Instance; } }

        /// <summary>
        /// Registers this object both as its own static Instance and as the window interface the
        /// game layer calls back into, so construction must happen before either is used.
        /// </summary>
        public MainWindowUI()
        {
            Instance = this;
            PWG.SARGAME.SARGAME.iMainWindowUI = this;
        }

        /// <summary>
        /// Awaits the dialog and returns whatever result object it produces; the identifier is
        /// passed through unchanged and defaults to the same "dialog" value the delete
        /// confirmations below use.
        /// </summary>
        public static async Task<object> ShowMessageAsync(string message, string cancel_button_text = "OK", string identifier = "dialog")
        {
            return await ProgressDialog.ShowMessageAsync(message, cancel_button_text, false, identifier);
        }

        public byte[] GetIcon(string icon_name)
        {
            return App.GetIcon(icon_name);
        }

        /// <summary>
        /// Thin pass-through to the client; reliable defaults to true, and callers pass false to
        /// send these fast updates without the reliable path.
        /// </summary>
        public void SyncGuidObjectsDirectWithoutNotify(List<GuidObjectFastUpdate> updates, bool reliable = true)
        {
            App.Client.SyncGuidObjectsDirectWithoutNotify(updates, reliable);
        }

        public string Version
        {
            get { return App.Instance.GetVersionDescriptive(); }
        }

        /// <summary>
        /// Rebuilt on every read, so it shows the current descriptive version string in parentheses
        /// after the fixed title text.
        /// </summary>
        public string WindowTitle
        {
            get { return "S-ARGAME Editor (" + Version + ")"; }
        }

        #region Cursor

        /// <summary>
        /// Each of these cursor helpers replaces the cursor of the MainView singleton with a
        /// freshly created standard cursor, so MainView.Instance must exist before any of them is
        /// called.
        /// </summary>
        public void SetCursorDefault()
        {
            MainView.Instance.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
        }

        public void SetCursorCross()
        {
            MainView.Instance.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross);
        }

        public void SetCursorHand()
        {
            MainView.Instance.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        }

        public void SetCursorWait()
        {
            MainView.Instance.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
        }

        /// <summary>
        /// A null icon name falls back to the arrow cursor; width sets both the loaded bitmap size
        /// and the hotspot.
        /// </summary>
        public void SetCursorIcon(string icon, int width = 32)
        {
            if (icon == null) { MainView.Instance.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow); return; }
            // LoadBitmap may return null, and in that case the current cursor is left as it was.
            Bitmap b = UserBitmap.LoadBitmap(icon, width);
            // The hotspot is the bitmap centre, computed with integer division: width 32 gives
            // (16,16), and an odd width such as 33 also gives (16,16).
            if (b != null) MainView.Instance.Cursor = new Avalonia.Input.Cursor(b, new Avalonia.PixelPoint(width / 2, width / 2));
        }

        #endregion

        #region Licensing

        /// <summary>
        /// Holds the serial the user is typing, kept apart from LicenseSerial, which always
        /// reflects the serial stored in App.LicenseInfo.
        /// </summary>
        string _edited_license_serial;
        public string EditedLicenseSerial
        {
            get { return _edited_license_serial; }
            set
            {
                if (String.Equals(_edited_license_serial, value)) return;
                _edited_license_serial = value;
                this.RaisePropertyChanged("EditedLicenseSerial");
            }
        }

        /// <summary>
        /// Returns null, which shows the text, while the serial is editable, and "*", which masks
        /// it, once an active license makes it read-only; it follows CanEditLicenseSerial.
        /// </summary>
        public string EditedLicenseSerialPasswordChar
        {
            get { if (CanEditLicenseSerial) return null; else return "*"; }
        }

        public string LicenseSerial
        {
            get
            {
                // Null when no license info is loaded, which the Can* properties below treat the
                // same as an empty serial.
                if (App.LicenseInfo == null) return null; else return App.LicenseInfo.Serial;
            }
        }

        /// <summary>
        /// Red whenever IsLicensed is false and green otherwise; it does not tell trial and full
        /// licenses apart.
        /// </summary>
        public Avalonia.Media.Color LicenseColor
        {
            get { if (!IsLicensed) return Avalonia.Media.Colors.Red; else return Avalonia.Media.Colors.Green; }
        }

        public bool IsLicensed
        {
            get { return App.IsLicensed; }
        }

        public bool IsTrial
        {
            get { return App.IsTrial; }
        }
        public bool IsTrialExpired
        {
            get { return App.IsTrialExpired; }
        }
        public bool IsTimeLicense
        {
            get { return App.IsTimeLicense; }
        }
        public bool IsTimeLicenseExpired
        {
            get { return App.IsTimeLicenseExpired; }
        }

        /// <summary>
        /// Editable when there is no serial, while on a trial, or once a time license has expired,
        /// so that a new serial can be entered in those states.
        /// </summary>
        public bool CanEditLicenseSerial
        {
            get
            {
                return string.IsNullOrEmpty(LicenseSerial) || IsTrial || IsTimeLicenseExpired;
            }
        }

        /// <summary>
        /// Checks run in order: an expired time license or a trial always allows activation, an
        /// active license blocks it, and otherwise activation is allowed only when no serial is
        /// stored. Example: unlicensed with a leftover serial gives false at the last line.
        /// </summary>
        public bool CanActivateLicense
        {
            get
            {
                if (IsTimeLicenseExpired) return true;
                if (IsTrial) return true;
                if (IsLicensed) return false;
                return string.IsNullOrEmpty(LicenseSerial);
            }
        }

        /// <summary>
        /// True only for a stored serial that is neither a trial nor an expired time license; it is
        /// the opposite of CanEditLicenseSerial except for how null and empty serials are handled.
        /// </summary>
        public bool CanDeactivateLicense
        {
            get { return !string.IsNullOrEmpty(LicenseSerial) && !IsTrial && !IsTimeLicenseExpired; }
        }

        /// <summary>
        /// Unlike deactivation, an expired time license can still be updated as long as a non-trial
        /// serial exists.
        /// </summary>
        public bool CanUpdateLicense
        {
            get { return !string.IsNullOrEmpty(LicenseSerial) && !IsTrial; }
        }

        /// <summary>
        /// When not licensed, the trial can be started only if it has not already expired; once
        /// licensed, both branches give false.
        /// </summary>
        public bool CanActivateTrial
        {
            get
            {
                if (!IsLicensed)
                {
                    if (IsTrialExpired) return false; else return true;
                }
                if (IsTrial) return false; else return false;
            }
        }

        /// <summary>
        /// Needs the Windows platform check plus either of the two license features, so on other
        /// systems this is false even with a business license.
        /// </summary>
        public bool CanUseSpout
        {
            // The business feature alone unlocks custom resolution; there is no separate feature
            // checked here.
            get { return (OperatingSystem.IsWindows() && (LocalAppConfig.Instance.CheckLicenseFeature("business") || LocalAppConfig.Instance.CheckLicenseFeature("spout"))); }
        }

        public bool CanUseCustomResolution
        {
            get { return LocalAppConfig.Instance.CheckLicenseFeature("business"); }
        }

        public string LicenseDescription
        {
            get { return App.Instance.GetLicenseDescription(); }
        }

        private bool _license_need_restart;
        /// <summary>
        /// Also raises LicenseDescription, so bindings re-read the description text, which comes
        /// from App, when the restart flag flips.
        /// </summary>
        public bool LicenseNeedRestart
        {
            get { return _license_need_restart; }
            set
            {
                if (_license_need_restart == value) return;
                _license_need_restart = value;
                RaisePropertyChanged("LicenseDescription");
                RaisePropertyChanged("LicenseNeedRestart");
            }
        }

        #endregion

        #region UnityStuff

        UnityToolData _unity_tool_data;
        /// <summary>
        /// object.Equals uses the type's own equality if it overrides it, otherwise reference
        /// equality, so assigning an equal copy may not raise a notification.
        /// </summary>
        public UnityToolData UnityToolData
        {
            get { return _unity_tool_data; }
            set
            {
                if (object.Equals(_unity_tool_data, value)) return;
                _unity_tool_data = value;
                RaisePropertyChanged("UnityToolData");
            }
        }
        #endregion

        #region IsBusy


        private bool _hierarchy_visible = true;
        public InfoBox.View InfoBox = new InfoBox.View();
        private bool _is_busy;


        /// <summary>
        /// Raises IsBusyOpacity before IsBusy so that overlay bindings on the opacity update
        /// together with the flag.
        /// </summary>
        public bool IsBusy
        {
            get { return _is_busy; }
            set
            {
                if (_is_busy == value) return;
                _is_busy = value;
                RaisePropertyChanged("IsBusyOpacity");
                RaisePropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Maps the flag to fully visible (1.0) or fully transparent (0.0); there are no
        /// intermediate values.
        /// </summary>
        public double IsBusyOpacity
        {
            get { if (IsBusy) return 1.0d; else return 0d; }
        }

        /// <summary>
        /// Backed by the field named for hierarchy visibility; a change also notifies
        /// MainTabColumnSpan and ShouldShowInspector, which both derive from it.
        /// </summary>
        public bool IsInspectorVisible
        {
            get { return _hierarchy_visible; }
            set
            {
                if (_hierarchy_visible == value) return;
                _hierarchy_visible = value;
                RaisePropertyChanged("MainTabColumnSpan");
                RaisePropertyChanged("ShouldShowInspector");
                RaisePropertyChanged("IsInspectorVisible");
            }
        }

        /// <summary>
        /// The main tab spans 3 grid columns while the inspector is visible and 1 otherwise.
        /// </summary>
        public int MainTabColumnSpan
        {
            get
            {
                if (IsInspectorVisible) return 3;
                else return 1;
            }
        }

        /// <summary>
        /// Needs both the visibility toggle and a selection; SelectedItem's setter raises this
        /// property, so clearing the selection hides the inspector.
        /// </summary>
        public bool ShouldShowInspector
        {
            get { return IsInspectorVisible && SelectedItemForInspector != null; }
        }

        /// <summary>
        /// Defaults to "in focus" whenever there is no client, no connection or no focus-detection
        /// flag in the project, so input is only gated when the running project asks for it.
        /// </summary>
        public bool IsApplicationInFocus
        {
            get
            {
                if (App.Client == null) return true;
                if (!App.Client.IsConnected) return true;
                if (((Model.Flags)App.Client.Model.ProjectFlags).HasFlag(Model.Flags.DETECT_INPUT_FOCUS))
                {
                    if (GeneralSettingsEntity != null)
                    {
                        // GetFieldValue returns a nullable value here; a missing field leaves d
                        // null and the code falls through to the module's own focus state.
                        var d = ((EntityView)GeneralSettingsEntity).GetFieldValue<bool>("detect_input_focus");
                        if (d != null)
                        {
                            var v = (bool)d;
                            if (!v) return true; //input focus feature is disabled in settings - always return focus is ok
                        }
                    }
                    // Reached when the project flag is set and the settings entity is missing, has
                    // no field, or has detection turned on; the module's reported focus decides.
                    return App.Client.View.ModuleFocus;
                }
                return true;
            }
        }

        /// <summary>
        /// Decodes the project flags sent by the module; false while there is no client or
        /// connection.
        /// </summary>
        public bool IsGame
        {
            get
            {
                if (App.Client == null) return false;
                if (!App.Client.IsConnected) return false;
                return (((Model.Flags)App.Client.Model.ProjectFlags).HasFlag(Model.Flags.IS_GAME));
            }
        }

        public bool IsExperience
        {
            get
            {
                if (App.Client == null) return false;
                if (!App.Client.IsConnected) return false;
                return (((Model.Flags)App.Client.View.ProjectFlags).HasFlag(Model.Flags.IS_EXPERIENCE));
            }
        }

        /// <summary>
        /// Requires both the project permission flag and at least one creatable entity, so an empty
        /// EntitiesToCreate list disables creation even when the flag is set.
        /// </summary>
        public bool CanCreateEntities
        {
            get
            {
                if (App.Client == null) return false;
                if (!App.Client.IsConnected) return false;
                return (((Model.Flags)App.Client.Model.ProjectFlags).HasFlag(Model.Flags.CAN_CREATE_ENTITIES) && EntitiesToCreate.Count > 0);
            }
        }

        public bool CanAddStructureEffects
        {
            get
            {
                if (App.Client == null) return false;
                if (!App.Client.IsConnected) return false;
                return (((Model.Flags)App.Client.Model.ProjectFlags).HasFlag(Model.Flags.CAN_CREATE_STRUCTURE_EFFECTS));
            }
        }

        #endregion

        #region boss ui

        string _auth_code;
        /// <summary>
        /// Either code setter also raises HasAuthCodes, because that flag is computed from both
        /// values.
        /// </summary>
        public string AuthCode
        {
            get { return _auth_code; }
            set
            {
                if (String.Equals(_auth_code, value)) return;
                _auth_code = value;
                RaisePropertyChanged("HasAuthCodes");
                RaisePropertyChanged("AuthCode");
            }
        }
        string _admin_auth_code;
        public string AdminAuthCode
        {
            get { return _admin_auth_code; }
            set
            {
                if (String.Equals(_admin_auth_code, value)) return;
                _admin_auth_code = value;
                RaisePropertyChanged("HasAuthCodes");
                RaisePropertyChanged("AdminAuthCode");
            }
        }
        int _players_waiting;
        /// <summary>
        /// Each player counter setter also raises PlayersStats so the combined status string is
        /// re-read; the server counters below do the same for ServerStats.
        /// </summary>
        public int PlayersWaiting
        {
            get { return _players_waiting; }
            set
            {
                if (_players_waiting == value) return;
                _players_waiting = value;
                RaisePropertyChanged("PlayersStats");
                RaisePropertyChanged("PlayersWaiting");
            }
        }
        int _players_setup;
        public int PlayersSetup
        {
            get { return _players_setup; }
            set
            {
                if (_players_setup == value) return;
                _players_setup = value;
                RaisePropertyChanged("PlayersStats");
                RaisePropertyChanged("PlayersSetup");
            }
        }
        int _players_ready;
        public int PlayersReady
        {
            get { return _players_ready; }
            set
            {
                if (_players_ready == value) return;
                _players_ready = value;
                RaisePropertyChanged("PlayersStats");
                RaisePropertyChanged("PlayersReady");
            }
        }
        int _players_playing;
        public int PlayersPlaying
        {
            get { return _players_playing; }
            set
            {
                if (_players_playing == value) return;
                _players_playing = value;
                RaisePropertyChanged("PlayersStats");
                RaisePropertyChanged("PlayersPlaying");
            }
        }

        int _server_connections;
        public int ServerConnections
        {
            get { return _server_connections; }
            set
            {
                if (_server_connections == value) return;
                _server_connections = value;
                RaisePropertyChanged("ServerStats");
                RaisePropertyChanged("ServerConnections");
            }
        }

        int _server_exceptions;
        public int ServerExceptions
        {
            get { return _server_exceptions; }
            set
            {
                if (_server_exceptions == value) return;
                _server_exceptions = value;
                RaisePropertyChanged("ServerStats");
                RaisePropertyChanged("ServerExceptions");
            }
        }

        int _server_calls;
        public int ServerCalls
        {
            get { return _server_calls; }
            set
            {
                if (_server_calls == value) return;
                _server_calls = value;
                RaisePropertyChanged("ServerStats");
                RaisePropertyChanged("ServerCalls");
            }
        }

        int _server_messages_sent;
        public int ServerMessagesSent
        {
            get { return _server_messages_sent; }
            set
            {
                if (_server_messages_sent == value) return;
                _server_messages_sent = value;
                RaisePropertyChanged("ServerStats");
                RaisePropertyChanged("ServerMessagesSent");
            }
        }

        int _server_messages_received;
        public int ServerMessagesReceived
        {
            get { return _server_messages_received; }
            set
            {
                if (_server_messages_received == value) return;
                _server_messages_received = value;
                RaisePropertyChanged("ServerStats");
                RaisePropertyChanged("ServerMessagesReceived");
            }
        }

        /// <summary>
        /// Built fresh on each read from the four counters, separated by tabs, with a doubled tab
        /// after waiting; for example 2 playing and 1 waiting gives "playing:2", "waiting:1", then
        /// setup and ready.
        /// </summary>
        public string PlayersStats
        {
            get
            {
                return $"playing:{PlayersPlaying}\twaiting:{PlayersWaiting}\t\tsetup:{PlayersSetup}\tready:{PlayersReady}";
            }
        }

        /// <summary>
        /// Formatted the same way as PlayersStats from the five server counters, in the order
        /// connections, calls, sent, received, exceptions.
        /// </summary>
        public string ServerStats
        {
            get
            {
                return $"connections:{ServerConnections}\tcalls:{ServerCalls}\tmsg_tx:{ServerMessagesSent}\tmsg_rx:{ServerMessagesReceived}\texceptions:{ServerExceptions}";
            }
        }

        /// <summary>
        /// True when at least one of the two codes is non-empty.
        /// </summary>
        public bool HasAuthCodes
        {
            get { return !String.IsNullOrEmpty(AuthCode) || !string.IsNullOrEmpty(AdminAuthCode); }
        }

        string _support_request_email;
        public string SupportRequestEmail
        {
            get { return _support_request_email; }
            set
            {
                if (String.Equals(_support_request_email, value)) return;
                _support_request_email = value;
                RaisePropertyChanged("SupportRequestEmail");
            }
        }

        string _support_request_message;
        public string SupportRequestMessage
        {
            get { return _support_request_message; }
            set
            {
                if (String.Equals(_support_request_message, value)) return;
                _support_request_message = value;
                RaisePropertyChanged("SupportRequestMessage");
            }
        }
        #endregion

        #region Platform setup

        /// <summary>
        /// Modes of the projection setup page; the two calibrate modes share a single button
        /// highlight.
        /// </summary>
        public enum ProjectionSetupModes
        {
            Warp,
            Region,
            CalibrateScreenMarkers,
            CalibrateImageMarkers
        }

        ProjectionSetupModes _projection_setup_mode;
        /// <summary>
        /// A change re-raises all three button colours, since exactly one of them turns red for any
        /// mode.
        /// </summary>
        public ProjectionSetupModes ProjectionSetupMode
        {
            get { return _projection_setup_mode; }
            set
            {
                if (_projection_setup_mode == value) return;
                _projection_setup_mode = value;
                RaisePropertyChanged("WarpButtonColor");
                RaisePropertyChanged("RegionButtonColor");
                RaisePropertyChanged("CalibrateButtonColor");
                RaisePropertyChanged("ProjectionSetupMode");
            }
        }

        public IBrush WarpButtonColor
        {
            get
            {
                if (ProjectionSetupMode == ProjectionSetupModes.Warp) return Brushes.Red;
                return Brushes.DarkGray;
            }
        }

        public IBrush RegionButtonColor
        {
            get
            {
                if (ProjectionSetupMode == ProjectionSetupModes.Region) return Brushes.Red;
                return Brushes.DarkGray;
            }
        }

        /// <summary>
        /// Red for either calibrate mode, so switching between screen and image markers leaves this
        /// button highlighted.
        /// </summary>
        public IBrush CalibrateButtonColor
        {
            get
            {
                if (ProjectionSetupMode == ProjectionSetupModes.CalibrateScreenMarkers || ProjectionSetupMode == ProjectionSetupModes.CalibrateImageMarkers) return Brushes.Red;
                return Brushes.DarkGray;
            }
        }

        bool _retry_calibration;
        public bool RetryCalibration
        {
            get { return _retry_calibration; }
            set
            {
                if (_retry_calibration == value) return;
                _retry_calibration = value;
                RaisePropertyChanged("RetryCalibration");
            }
        }

        bool _pan_toggle;
        public bool PanToggle
        {
            get { return _pan_toggle; }
            set
            {
                if (_pan_toggle == value) return;
                _pan_toggle = value;
                RaisePropertyChanged("PanToggle");
            }
        }

        bool _draw_cursor_toggle = true;
        /// <summary>
        /// Defaults to true, and the setter pushes the value into the current view's cursor after
        /// notifying, so View and its Cursor must not be null when it changes.
        /// </summary>
        public bool DrawCursor
        {
            get { return _draw_cursor_toggle; }
            set
            {
                if (_draw_cursor_toggle == value) return;
                _draw_cursor_toggle = value;
                RaisePropertyChanged("DrawCursor");
                View.Cursor.draw = value;
            }
        }

        /// <summary>
        /// Asks the remote view for its BackgroundScale and converts the reply to float; any
        /// failure, including a missing client or a reply that cannot be converted, yields 0.5, the
        /// same as the local default.
        /// </summary>
        async Task<float> _get_BackgroundScale()
        {
            try
            {
                return Convert.ToSingle(await (Task<object>)App.Client.View.GetProperty("BackgroundScale"));
            }
            catch
            {
                return 0.5f;
            }
        }

        float _bg_scale = 0.5f;
        /// <summary>
        /// Stored locally, then sent to the remote view as SetBackgroundScale; the null-conditional
        /// calls mean that without a client or view only the local value changes.
        /// </summary>
        public float BackgroundScale
        {
            get { return _bg_scale; }
            set
            {
                if (_bg_scale == value) return;
                _bg_scale = value;
                RaisePropertyChanged("BackgroundScale");
                App.Client?.View?.CallMethod("SetBackgroundScale", new object[] { value });
            }
        }

        Avalonia.Size _windowSize;
        /// <summary>
        /// A resize re-raises the three dialog sizes, which are all fractions of this value.
        /// </summary>
        public Avalonia.Size WindowSize
        {
            get { return _windowSize; }
            set
            {
                if (_windowSize == value) return;
                _windowSize = value;
                RaisePropertyChanged("DialogBigSize");
                RaisePropertyChanged("DialogMediumSize");
                RaisePropertyChanged("DialogSmallSize");
                RaisePropertyChanged("WindowSize");
            }
        }

        /// <summary>
        /// Each dialog size subtracts a share of the window: big keeps 80%, medium 60%, small 40%.
        /// For a 1920x1080 window that gives 1536x864, 1152x648 and 768x432.
        /// </summary>
        public Avalonia.Size DialogBigSize
        {
            get { return new Avalonia.Size(WindowSize.Width - WindowSize.Width * 0.2f, WindowSize.Height - WindowSize.Height * 0.2); }
        }

        public Avalonia.Size DialogMediumSize
        {
            get { return new Avalonia.Size(WindowSize.Width - WindowSize.Width * 0.4f, WindowSize.Height - WindowSize.Height * 0.4); }
        }

        public Avalonia.Size DialogSmallSize
        {
            get { return new Avalonia.Size(WindowSize.Width - WindowSize.Width * 0.6f, WindowSize.Height - WindowSize.Height * 0.6); }
        }

        string _monitor_info_message = "";
        public string MonitorInfoMessage
        {
            get { return _monitor_info_message; }
            set
            {
                if (String.Equals(_monitor_info_message, value)) return;
                _monitor_info_message = value;
                RaisePropertyChanged("MonitorInfoMessage");
            }
        }
        #endregion

        #region custom_resolution

        bool _custom_resolution_enabled;
        public bool CustomResolutionEnabled
        {
            get { return _custom_resolution_enabled; }
            set
            {
                if (_custom_resolution_enabled == value) return;
                _custom_resolution_enabled = value;
                RaisePropertyChanged("CustomResolutionEnabled");
            }
        }
        
        /// <summary>
        /// Defaults of 3840 by 1080 apply until the user edits them; nothing here validates or
        /// clamps the values.
        /// </summary>
        int _custom_resolution_width = 3840;
        public int CustomResolutionWidth
        {
            get { return _custom_resolution_width; }
            set
            {
                if (_custom_resolution_width == value) return;
                _custom_resolution_width = value;
                RaisePropertyChanged("CustomResolutionWidth");
            }
        }
        public float CloseShapePointDistance = 20f;

        int _custom_resolution_height = 1080;
        public int CustomResolutionHeight
        {
            get { return _custom_resolution_height; }
            set
            {
                if (_custom_resolution_height == value) return;
                _custom_resolution_height = value;
                RaisePropertyChanged("CustomResolutionHeight");
            }
        }

        bool _custom_resolution_spout;
        public bool CustomResolutionSpout
        {
            get { return _custom_resolution_spout; }
            set
            {
                if (_custom_resolution_spout == value) return;
                _custom_resolution_spout = value;
                RaisePropertyChanged("CustomResolutionSpout");
            }
        }

        string _notification_text = "";
        public string NotificationText
        {
            get { return _notification_text; }
            set
            {
                if (String.Equals(_notification_text, value)) return;
                _notification_text = value;
                RaisePropertyChanged("NotificationText");
            }
        }

        double _notification_opacity;
        public double NotificationOpacity
        {
            get { return _notification_opacity; }
            set
            {
                if (_notification_opacity == value) return;
                _notification_opacity = value;
                RaisePropertyChanged("NotificationOpacity");
            }
        }

        int _entity_messages_count;

        /// <summary>
        /// Also raises EntityMessagesDesc, the label built from this count.
        /// </summary>
        public int EntityMessagesCount
        {
            get { return _entity_messages_count; }
            set
            {
                if (_entity_messages_count == value) return;
                _entity_messages_count = value;
                RaisePropertyChanged("EntityMessagesDesc");
                RaisePropertyChanged("EntityMessagesCount");
            }
        }
        public string EntityMessagesDesc
        {
            get { return $"EntityMessages: {EntityMessagesCount}"; }
        }
        #endregion

        #region Zoom/Fit

        /// <summary>
        /// Both zoom steps set DeltaScale on the first visible scene: 0.6 to zoom out and 1.4 to
        /// zoom in.
        /// </summary>
        public void ZoomOut()
        {
            MainView.Instance.GetFirstVisibleScene().DeltaScale = 0.6f;
        }

        public void ZoomIn()
        {
            MainView.Instance.GetFirstVisibleScene().DeltaScale = 1.4f;
        }

        /// <summary>
        /// Fits the scene to a rectangle spanning the view's screen size from the origin; without a
        /// View the rectangle stays empty, and without a visible scene nothing happens.
        /// </summary>
        public void Fit()
        {
            SkiaSharp.SKRect sr = new SkiaSharp.SKRect();
            if (View != null) sr = new SkiaSharp.SKRect(0f, 0f, View.Screen.size.width, View.Screen.size.height);
            var sc = MainView.Instance.GetFirstVisibleScene();
            if (sc != null) sc.Scene.CenterAndFit(sr);
        }

        #endregion

        #region EntityHierarchy

        /// <summary>
        /// Returns an empty list while disconnected instead of calling the server; App.Client
        /// itself must not be null.
        /// </summary>
        public async Task<List<string>> _get_SceneNames()
        {
            if (App.Client.IsConnected == false) return new List<string>();

            return await App.Client.Client.GetScenes();
        }

        /// <summary>
        /// Each read starts a new server query and returns its task, so bindings that read it
        /// repeatedly issue repeated requests.
        /// </summary>
        public Task<List<string>> SceneNames
        {
            get
            {
                return _get_SceneNames();
            }
        }

        string _selected_scene_name;
        public string SelectedSceneName
        {
            get { return _selected_scene_name; }
            set
            {
                if (String.Equals(_selected_scene_name, value)) return;
                _selected_scene_name = value;
                RaisePropertyChanged("SelectedSceneName");
            }
        }

        object _main_selected_item;
        /// <summary>
        /// Tracks the item the hierarchy should show as chosen, separately from SelectedItem, which
        /// drives the inspector and the scene selection.
        /// </summary>
        public object MainSelectedItem
        {
            get { return _main_selected_item; }
            set
            {
                if (object.Equals(_main_selected_item, value)) return;
                _main_selected_item = value;
                RaisePropertyChanged("MainSelectedItem");
            }
        }

        /// <summary>
        /// Setting SelectedItem to null first defeats the setter's equality check, so the full
        /// selection side effects run again even when item was already selected.
        /// </summary>
        public void ForceMainSelectedItem(object item)
        {
            MainSelectedItem = item;
            SelectedItem = null;
            SelectedItem = MainSelectedItem;
        }

        object _selecteditem;
        /// <summary>
        /// Setting a value notifies the inspector bindings, then expands the item's ancestors,
        /// marks structures for editing, selects the item's visuals in their scenes, and may switch
        /// to the level design tab.
        /// </summary>
        public object SelectedItem
        {
            get { return _selecteditem; }
            set
            {
                if (object.Equals(_selecteditem, value)) return;
                _selecteditem = value;
                RaisePropertyChanged("SelectedItemForInspector");
                RaisePropertyChanged("ShouldShowInspector");
                RaisePropertyChanged("SelectedItem");

                // A null value stops after the notifications, so clearing the selection leaves the
                // editors' current scene selection as it is.
                if (value == null) return;

                ExpandEntityHierarchy(_selecteditem);

                // if it's a structure, mark only this one for editing
                if (value is StructureView)
                {
                    // Exactly the chosen structure gets selected_for_editing set; every other
                    // structure in the view is cleared.
                    foreach (StructureView sv in View.Structures)
                    {
                        sv.selected_for_editing = sv == value;
                    }
                }

                // select and deselect
                List<SKObject> kobjs = null;
                // Only sync views provide visuals; for any other item kobjs stays null and both
                // editors clear their selection instead.
                if (value is Tabula.SharedObjectMap.IGuidObjectSyncView) { kobjs = (value as Tabula.SharedObjectMap.IGuidObjectSyncView).GetVisuals(); }
                if (kobjs != null)
                {
                    try
                    {
                        // Each visual is selected in its own scene, and null visuals or visuals
                        // without a scene are skipped; any exception is swallowed so the rest of
                        // the setter still runs.
                        foreach (var o in kobjs) { if (o != null) o.Scene?.SelectObject(o); }
                    }
                    catch (Exception)
                    {
                    }

                }
                else
                {
                    LevelEditor.Instance?.Scene.UnSelectAllObjects();
                    ScreenEditor.Instance?.Scene.UnSelectAllObjects();
                }

                // Selecting a structure or an entity brings the level design tab to the front;
                // other item types leave the current tab alone.
                if (_selecteditem is StructureView || _selecteditem is EntityView) MainView.Instance.tab_level_design.IsSelected = true;
            }
        }

        /// <summary>
        /// Alias of SelectedItem for the inspector's binding; the SelectedItem setter raises its
        /// notification.
        /// </summary>
        public object SelectedItemForInspector
        {
            get { return SelectedItem; }
        }

        private ObservableCollection<object> _hierarchy;
        /// <summary>
        /// Every read rebuilds the whole collection through BuildHierarchy, so raising the
        /// Hierarchy notification is how callers refresh the tree; it is null while there is no
        /// View.
        /// </summary>
        public ObservableCollection<object> Hierarchy
        {
            get
            {
                if (View == null) return null;
                BuildHierarchy();
                return _hierarchy;
            }
        }

        object _selected_game_settings_tab;
        public object SelectedGameSettingsTab
        {
            get { return _selected_game_settings_tab; }
            set
            {
                if (object.Equals(_selected_game_settings_tab, value)) return;
                _selected_game_settings_tab = value;
                RaisePropertyChanged("SelectedGameSettingsTab");
            }
        }


        /// <summary>
        /// Special settings entities are found by these exact names in the client model.
        /// </summary>
        const string _general_settings_entity_name = "#GeneralSettings";
        const string _visual_settings_entity_name = "#VisualSettings";
        const string _rules_settings_entity_name = "#RulesSettings";

        /// <summary>
        /// Each read looks the entity up by name again and returns its view, or null when there is
        /// no client, no model or no such entity.
        /// </summary>
        public object GeneralSettingsEntity
        {
            get
            {
                var e = App.Client?.Model?.FindEntityByName(_general_settings_entity_name);
                if (e == null) return null;
                return e.getView();
            }
        }

        public object VisualSettingsEntity
        {
            get
            {
                var e = App.Client?.Model?.FindEntityByName(_visual_settings_entity_name);
                if (e == null) return null;
                return e.getView();
            }
        }

        public EntityView RulesSettingsEntity
        {
            get
            {
                var e = App.Client?.Model?.FindEntityByName(_rules_settings_entity_name);
                if (e == null) return null;
                return e.getView();
            }
        }

        /// <summary>
        /// Reads RulesSettingsEntity up to three times, and each read is a fresh lookup by name;
        /// true only if the entity exists and has at least one field.
        /// </summary>
        public bool HasRulesSettings
        {
            get { return RulesSettingsEntity != null && RulesSettingsEntity.fields != null && RulesSettingsEntity.fields.Count > 0; }
        }

        bool _refresh_hierarchy_enabled = true;
        public bool IsRefreshHierarchyEnabled
        {
            get { return _refresh_hierarchy_enabled; }
            set
            {
                if (_refresh_hierarchy_enabled == value) return;
                _refresh_hierarchy_enabled = value;
                RaisePropertyChanged("IsRefreshHierarchyEnabled");
            }
        }

        /// <summary>
        /// Does nothing while refresh is disabled. Otherwise it records the item to select and
        /// posts the Hierarchy notification to the UI thread, which makes bindings re-read and
        /// rebuild it.
        /// </summary>
        public void RefreshHierarchy(object select_item = null)
        {
            if (!IsRefreshHierarchyEnabled) return;
            MainSelectedItem = select_item;
            Dispatcher.UIThread.InvokeAsync(async () => { RaisePropertyChanged("Hierarchy"); });
        }

        public OutputSurfaceGroup outputsurface_group;
        public StructureGroup structure_group;

        /// <summary>
        /// Creates a new root collection on each call, in a fixed order: the structure group, then
        /// the cursor if present, then every entity flagged show_editor. View must be non-null.
        /// </summary>
        public void BuildHierarchy()
        {
            _hierarchy = new ObservableCollection<object>();

            // The structure group object is replaced on every rebuild, so its previous expansion
            // state is copied across; otherwise the group would collapse on each refresh.
            var exp = structure_group != null ? structure_group.IsExpanded : false;
            structure_group = new StructureGroup() { Title = "Structures", Items = new ObservableCollection<object>(View.Structures), IsExpanded = exp };
            _hierarchy.Add(structure_group);
            if (View.Cursor != null) _hierarchy.Add(View.Cursor);

            if (View.Entities != null)
            {
                foreach (var e in View.Entities)
                {
                    if (e.show_editor) _hierarchy.Add(e);
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain through dynamic calls, expanding each ancestor but not obj
        /// itself. The walk ends at the first exception, for example when an object has no
        /// GetParent method or the parent returned is null.
        /// </summary>
        public void ExpandEntityHierarchy(object obj)
        {
            dynamic a = obj;
            try
            {
                while (true)
                {
                    var b = a.GetParent();
                    b.IsExpanded = true;
                    a = b;
                }
            }
            catch
            {

            }
        }

        #endregion

        #region CreateEntity

        ObservableCollection<EntityCreate> _entities_to_create = new ObservableCollection<EntityCreate>();
        /// <summary>
        /// Replacing the list re-raises CanCreateEntities and every category view, since those are
        /// all filtered from it on each read.
        /// </summary>
        public ObservableCollection<EntityCreate> EntitiesToCreate
        {
            get { return _entities_to_create; }
            set
            {
                if (object.Equals(_entities_to_create, value)) return;
                _entities_to_create = value;
                RaisePropertyChanged("CanCreateEntities");
                RaisePropertyChanged("EntitiesToCreate_Objects");
                RaisePropertyChanged("EntitiesToCreate_Characters");
                RaisePropertyChanged("EntitiesToCreate_Effects");
                RaisePropertyChanged("EntitiesToCreate_Media");
                RaisePropertyChanged("EntitiesToCreate_Backgrounds");
                RaisePropertyChanged("EntitiesToCreate_SceneEffects");
                RaisePropertyChanged("EntitiesToCreate_StructureEffects");
                RaisePropertyChanged("EntitiesToCreate_StructureFaceEffects");
                RaisePropertyChanged("EntitiesToCreate_StructureEdgeEffects");
                RaisePropertyChanged("EntitiesToCreate");
            }
        }

        public bool UseRecentCreatedObject;

        public PWG.SARGAME.ScenarioEntry LastScenario;
        public Display LastMonitor;
        public bool? LastIsWindowed;

        /// <summary>
        /// Maps an entity type to how often it was created after its first time: the first creation
        /// stores 0 and each later one adds 1.
        /// </summary>
        Dictionary<string, int> _recent_objects_dict = new Dictionary<string, int>();

        ObservableCollection<EntityCreate> _entities_to_create_recent_objects = new ObservableCollection<EntityCreate>();
        /// <summary>
        /// True once any type has been recorded; ResetRecentObjects clears the dictionary and
        /// raises this flag.
        /// </summary>
        public bool HasRecentObjects { get { return _recent_objects_dict.Count > 0; } }
        public ObservableCollection<EntityCreate> EntitiesToCreate_ObjectsRecent
        {
            get { return _entities_to_create_recent_objects; }
            private set
            {
                if (object.Equals(_entities_to_create_recent_objects, value)) return;
                _entities_to_create_recent_objects = value;
                RaisePropertyChanged("HasRecentObjects");
                RaisePropertyChanged("EntitiesToCreate_ObjectsRecent");
            }
        }
        /// <summary>
        /// Only the counts are cleared; the already built recent list keeps its items until the
        /// next AddRecentCreatedEntityObject rebuilds it.
        /// </summary>
        public void ResetRecentObjects()
        {
            _recent_objects_dict.Clear();
            RaisePropertyChanged("HasRecentObjects");
        }
        /// <summary>
        /// Does nothing unless UseRecentCreatedObject is set. It updates the count for the type and
        /// then rebuilds the recent list from scratch, most used first.
        /// </summary>
        public void AddRecentCreatedEntityObject(Entity e)
        {
            if (!UseRecentCreatedObject) return;
            if (!_recent_objects_dict.ContainsKey(e.type)) _recent_objects_dict.Add(e.type, 0);
            else _recent_objects_dict[e.type]++;
            EntitiesToCreate_ObjectsRecent.Clear();
            // Types are ordered by descending count; creating A twice and B once gives counts A=1
            // and B=0, so A is listed first. Types with no match in EntitiesToCreate are skipped.
            foreach (var type in _recent_objects_dict.OrderByDescending(kv => kv.Value).Select(kv => kv.Key))
            {
                var eto = EntitiesToCreate.Where(ec => ec.type == type).FirstOrDefault();
                if (eto != null) EntitiesToCreate_ObjectsRecent.Add(eto);
            }
            RaisePropertyChanged("HasRecentObjects");
        }

        /// <summary>
        /// Each category getter builds a new collection on every read, matching the category
        /// case-insensitively through ToLower; a null category on any entry would throw.
        /// </summary>
        public ObservableCollection<EntityCreate> EntitiesToCreate_Objects
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("objects"))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_Characters
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("characters"))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_Effects
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("effects"))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_Media
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("media"))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_Backgrounds
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("backgrounds"))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_SceneEffects
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("scene_effects"))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_StructureEffects
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => e.category.ToLower().Equals("structure_effects"))); }
        }

        /// <summary>
        /// Face and edge effects are the subsets of structure_effects whose properties carry
        /// effect_type set to face or edge; entries with neither appear only in the full structure
        /// effects list.
        /// </summary>
        public ObservableCollection<EntityCreate> EntitiesToCreate_StructureFaceEffects
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => (e.category.ToLower().Equals("structure_effects") && e.properties.HasProperty("effect_type", "face")))); }
        }

        public ObservableCollection<EntityCreate> EntitiesToCreate_StructureEdgeEffects
        {
            get { return new ObservableCollection<EntityCreate>(EntitiesToCreate.Where(e => (e.category.ToLower().Equals("structure_effects") && e.properties.HasProperty("effect_type", "edge")))); }
        }

        /// <summary>
        /// Asks the server for creatable entities, keeps only those flagged show_editor, and
        /// assigns through the setter so every category list and CanCreateEntities are notified.
        /// </summary>
        public async Task<ObservableCollection<EntityCreate>> GetEntitiesToCreate(string categories = null)
        {
            var list = await App.Client.Client.GetEntitiesToCreate(categories);
            EntitiesToCreate = new ObservableCollection<EntityCreate>(list.Where(e => e.show_editor));
            return EntitiesToCreate;
        }

        /// <summary>
        /// Returns null when the server gives no entity or guid -1, or when the guid object never
        /// appears locally; only a fully synced entity is returned and recorded.
        /// </summary>
        public async Task<Entity> CreateEntityOnServer(Entity e, long parent_guid = -1, bool add_to_recent = true)
        {
            var created_entity = await App.Client.Client.CreateEntity(e, parent_guid);
            if (created_entity == null || created_entity.__guid == -1) return null;

            // Waiting for the guid object ensures the local shared object map already holds the
            // new entity before callers use it.
            if (await SharedObjectMap.SharedObjectMap.waitForGuidObject(created_entity.__guid) == null) return null;

            if (add_to_recent)
            {
                // The recent-object update goes through the shared object dispatcher, because it
                // changes collections bound to the UI.
                SharedObjectMap.Dispatcher.Dispatch(() =>
                {
                    AddRecentCreatedEntityObject(created_entity);
                });
            }
            return created_entity;
        }

        /// <summary>
        /// Waits for the structure's guid object like entity creation does, but returns the created
        /// structure whatever that wait yields.
        /// </summary>
        public async Task<Structure> CreateStructureOnServer(Structure s)
        {
            var created_structure = await App.Client.Client.CreateStructure(s);
            if (created_structure == null || created_structure.__guid == -1) return null;

            await SharedObjectMap.SharedObjectMap.waitForGuidObject(created_structure.__guid);

            return created_structure;
        }

        #endregion

        #region DeleteAndMenu

        /// <summary>
        /// Returns false when nothing is selected, a dialog is already open, the entity cannot be
        /// deleted, or the user declines; the second choice ("No") and a dismissed dialog both
        /// count as declining.
        /// </summary>
        public async Task<bool> DeleteSelectedObject()
        {
            if (SelectedItem == null) return false;
            if (ProgressDialog.IsOpen) return false;

            var item = SelectedItem;
            if (item is StructureView sv)
            {
                var choice = await ProgressDialog.ShowChoicesAsync("Remove the structure?", new string[] { "Yes", "No" }, "dialog");
                if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None) return false;
                sv.Remove();
            }
            else if (item is EntityView ev)
            {
                // Entities that refuse deletion get an information message instead of the
                // confirmation dialog.
                if (!ev.CanBeDeleted)
                {
                    await ShowMessageAsync("This object cannot be deleted.");
                    return false;
                }

                var choice = await ProgressDialog.ShowChoicesAsync("Remove the object?", new string[] { "Yes", "No" }, "dialog");
                if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None) return false;
                ModelView.Instance.RemoveEntity(ev);
            }

            return true;
        }

        /// <summary>
        /// Runs on the shared object dispatcher; only entity views open a menu, and only while the
        /// level design tab is selected. The item becomes MainSelectedItem before the menu appears
        /// at the editor's mouse position.
        /// </summary>
        public void OpenObjectMenu(IPMView obj)
        {
            SharedObjectMap.Dispatcher.Dispatch(() =>
            {
                var pev = obj as PMEntityView;
                if (pev != null && MainView.Instance.tab_level_design.IsSelected)
                {
                    var view = obj.GetView();
                    if (view == null) return;
                    MainSelectedItem = view;
                    ShowObjectContextMenu(pev, LevelEditor.Instance.MousePosition);
                }
            });
        }

        public void SendKey_Delete()
        {
        }

        /// <summary>
        /// The context menu needs a control to open against, so a transparent 10x10 rectangle is
        /// placed on the level design canvas at the given point and used as the anchor.
        /// </summary>
        internal static void ShowObjectContextMenu(PMEntityView ev, Avalonia.Point position)
        {
            var view = ev.View;
            // Nothing is shown when the view has no menu items, so no anchor is added in that
            // case.
            if (view.MenuItems == null || view.MenuItems.Count == 0) return;

            var menu = new Avalonia.Controls.ContextMenu();
            menu.DataContext = view;
            menu.ItemsSource = view.MenuItems;

            var anchor = new Avalonia.Controls.Shapes.Rectangle() { Width = 10d, Height = 10d, Fill = Brushes.Transparent };
            Avalonia.Controls.Canvas.SetLeft(anchor, position.X);
            Avalonia.Controls.Canvas.SetTop(anchor, position.Y);
            LevelDesignPage.Instance.canvas.Children.Add(anchor);

            // The anchor is removed from the canvas when the menu closes, so each opening adds
            // exactly one temporary child and cleans it up again.
            menu.Closed += (s, e) => { LevelDesignPage.Instance.canvas.Children.Remove(anchor); };
            menu.Open(anchor);
        }

        #endregion

        #region PWGConstantsUIBinding

        bool _is_connected;
        /// <summary>
        /// Changing the connection state re-raises every combined running/connected flag and the
        /// connect button label that derive from it.
        /// </summary>
        public bool IsConnected
        {
            get { return _is_connected; }
            set
            {
                if (_is_connected == value) return;
                _is_connected = value;
                RaisePropertyChanged("IsModuleProcessRunningAndNotConnected");
                RaisePropertyChanged("IsModuleProcessRunningAndConnected");
                RaisePropertyChanged("IsModuleProcessRunningAndConnectedNotCalibrator");
                RaisePropertyChanged("ConnectButtonText");
                RaisePropertyChanged("IsConnected");
            }
        }

        /// <summary>
        /// Also raises IsBusy and IsBusyOpacity so overlays bound to those are re-evaluated while a
        /// connect or disconnect is under way.
        /// </summary>
        bool _is_connecting_or_disconnecting;
        public bool IsConnectingOrDisconnecting
        {
            get { return _is_connecting_or_disconnecting; }
            set
            {
                if (_is_connecting_or_disconnecting == value) return;
                _is_connecting_or_disconnecting = value;
                RaisePropertyChanged("IsBusy");
                RaisePropertyChanged("IsBusyOpacity");
                RaisePropertyChanged("IsConnectingOrDisconnecting");
            }
        }

        bool _is_module_process_running = false;
        public bool IsModuleProcessRunning
        {
            get { return _is_module_process_running; }
            set
            {
                if (_is_module_process_running == value) return;
                _is_module_process_running = value;
                RaisePropertyChanged("IsModuleProcessRunningAndNotConnected");
                RaisePropertyChanged("IsModuleProcessRunningAndConnected");
                RaisePropertyChanged("IsModuleProcessRunningAndConnectedNotCalibrator");
                RaisePropertyChanged("IsModuleProcessRunning");
            }
        }

        /// <summary>
        /// The combined flags are read-only views over IsModuleProcessRunning, IsConnected and
        /// RunningModule, and the setters of those three raise their notifications.
        /// </summary>
        public bool IsModuleProcessRunningAndNotConnected
        {
            get { return IsModuleProcessRunning && !IsConnected; }
        }

        public bool IsModuleProcessRunningAndConnected
        {
            get { return IsModuleProcessRunning && IsConnected; }
        }

        /// <summary>
        /// Also requires a running module whose id is not "calibrator", compared
        /// case-insensitively, so the calibrator module does not enable this flag.
        /// </summary>
        public bool IsModuleProcessRunningAndConnectedNotCalibrator
        {
            get { return IsModuleProcessRunning && IsConnected && RunningModule != null && RunningModule.id.ToLower() != "calibrator"; }
        }

        PWG.SARGAME.PackageModule _running_module;
        /// <summary>
        /// A change re-raises the not-calibrator flag, since that flag reads this module's id.
        /// </summary>
        public PWG.SARGAME.PackageModule RunningModule
        {
            get { return _running_module; }
            set
            {
                if (object.Equals(_running_module, value)) return;
                _running_module = value;
                RaisePropertyChanged("IsModuleProcessRunningAndConnectedNotCalibrator");
                RaisePropertyChanged("RunningModule");
            }
        }

        PWG.SARGAME.PackageModule _selected_module;
        public PWG.SARGAME.PackageModule SelectedModule
        {
            get { return _selected_module; }
            set
            {
                if (object.Equals(_selected_module, value)) return;
                _selected_module = value;
                RaisePropertyChanged("SelectedModule");
            }
        }

        bool _is_drawing_structure;
        public bool IsDrawingStructure
        {
            get { return _is_drawing_structure; }
            set
            {
                if (_is_drawing_structure == value) return;
                _is_drawing_structure = value;
                RaisePropertyChanged("IsDrawingStructure");
            }
        }

        bool _areStructuresLocked;
        public bool AreStructuresLocked
        {
            get { return _areStructuresLocked; }
            set
            {
                if (_areStructuresLocked == value) return;
                _areStructuresLocked = value;
                RaisePropertyChanged("AreStructuresLocked");
            }
        }

        /// <summary>
        /// The label offers the opposite of the current state: "Connect" while disconnected and
        /// "Disconnect" while connected.
        /// </summary>
        public string ConnectButtonText
        {
            get { if (!IsConnected) return "Connect"; else return "Disconnect"; }
        }
        #endregion
    }
}
