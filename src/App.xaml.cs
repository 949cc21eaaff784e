using System.Diagnostics;
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Resources;
using System.Windows.Resources;
using Obralio.PuTTY.Helpers;
using Obralio.PuTTY.Resources;

namespace Obralio.PuTTY
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once in InitializePhoneApplication; PopupTextBox and the static handlers read it
        /// without a null check, so they assume the constructor has run.
        /// </summary>
        public static PhoneApplicationFrame RootFrame { get; set; }
        /// <summary>
        /// Static so editors can hook the hardware Back key without a page reference; a handler
        /// that sets Cancel keeps the frame from navigating back.
        /// </summary>
        public static event EventHandler<CancelEventArgs> BackKeyPress;
        protected static void OnBackKeyPress(object sender, CancelEventArgs e) {
            // Copied to a local so a handler removed on another thread between the check and the
            // call cannot cause a null invocation.
            var handler = BackKeyPress;
            if (handler != null) {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App() {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard XAML initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Language display initialization
            InitializeLanguage();

            //Ensure hub is instanced
            // ReSharper disable CSharpWarnings::CS0168
            Hub.EnsureInstance();
            // ReSharper restore CSharpWarnings::CS0168
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e) {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e) {
            // Reactivation runs this but first launch does not, so Hub must already exist from the
            // constructor's EnsureInstance call.
            Hub.Instance.Resume();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e) {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e) {
        }

        // Code to execute when the application keeps running in the background
        private void Application_RunningInBackground(object sender, RunningInBackgroundEventArgs args) {
            // Runs when the app keeps executing in the background, so the hub's timer is demoted
            // rather than stopped.
            Hub.Instance.DemoteTimer();
        }

        private static void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e) {
            if (Debugger.IsAttached) {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private static void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e) {
            // An unhandled exception has occurred; break into the debugger
            if (Debugger.IsAttached) {
                // Unlike the stock template, the exception is not marked handled, so the runtime
                // still terminates the app after it is reported.
                Debugger.Break();
            }

            // Reporting must never throw from inside the unhandled-exception handler, so every
            // failure here is swallowed.
            try {
                LittleWatson.ReportException(e.ExceptionObject);
            }

            catch {
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool _phoneApplicationInitialized;

        // Do not add any additional code to this method
        private void InitializePhoneApplication() {
            // Guards against wiring the frame events twice, which would double every BackKeyPress
            // and Navigating callback.
            if (_phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            PhoneApplicationFrame rootFrame = new PhoneApplicationFrame();
            // Maps incoming file-association launch URIs before any page is resolved.
            rootFrame.UriMapper = new AssociationUriMapper();

            RootFrame = rootFrame;
            // Forwards to the static BackKeyPress event so open popups can cancel the Back key
            // before a page does.
            RootFrame.BackKeyPress += OnBackKeyPress;
            RootFrame.Navigating += RootFrameOnNavigating;
            // Removes itself after the first Navigated so RootVisual is assigned exactly once.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Handle reset requests for clearing the backstack
            RootFrame.Navigated += CheckForResetNavigation;

            // Ensure we don't initialize again
            _phoneApplicationInitialized = true;
        }

        /// <summary>
        /// While a terminal session is active, new forward navigations are blocked except to the
        /// terminal page, the toolkit list picker page and file associations, so the user stays on
        /// the session.
        /// </summary>
        private void RootFrameOnNavigating(object sender, NavigatingCancelEventArgs e) {
            var uri = e.Uri.ToString();
            // Only cancelable New navigations are blocked; Back, Reset and Refresh always pass
            // through.
            if (e.IsCancelable && e.NavigationMode == NavigationMode.New && Hub.Instance.TerminalActive &&
                uri != "/Microsoft.Phone.Controls.Toolkit;component/ListPicker/ListPickerPage.xaml" &&
                uri != "/Terminal.xaml" && !uri.StartsWith("/FileTypeAssociation")) {
                e.Cancel = true;
            }

            // Called for every navigation, including ones just cancelled, so Hub can check
            // e.Cancel.
            Hub.Instance.BeforeNavigate(e);
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e) {
            // Set the root visual to allow the application to render
            RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        /// <summary>
        /// Runs after every navigation; it also patches the toolkit list picker page and performs
        /// the one-time crash report check.
        /// </summary>
        private void CheckForResetNavigation(object sender, NavigationEventArgs e) {
            // If the app has received a 'reset' navigation, then we need to check
            // on the next navigation to see if the page stack should be reset

            ListPickerPage listPicker = RootFrame.Content as ListPickerPage;
            if (listPicker != null) {
                // Fix the item count threshold not applying until after resume bug
                Grid panel = (Grid) listPicker.Content;
                // Relies on the toolkit page template: the content is a Grid whose second child is
                // the ListBox; a template change would make these casts throw.
                ListBox list = (ListBox) panel.Children[1];
                // Reapplies the grid items panel so full-mode pickers lay items out as a grid
                // straight away, not only after a resume.
                list.ItemsPanel = (ItemsPanelTemplate) Resources["GridListItemsPanelTemplate"];
            }

            // An active terminal keeps its back stack after a Reset, so the session page stays
            // reachable.
            if (e.NavigationMode == NavigationMode.Reset && !Hub.Instance.TerminalActive) {
                RootFrame.Navigated += ClearBackStackAfterReset;
            }

            // Static flag so the previous-crash check runs on the first completed navigation only,
            // once the frame can show UI.
            if (!_hasChecked) {
                _hasChecked = true;
                try {
                    LittleWatson.CheckForPreviousException();
                    
                }
                catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Static so it survives the App instance for the life of the process.
        /// </summary>
        private static bool _hasChecked;

        /// <summary>
        /// One-shot handler registered by CheckForResetNavigation; it unhooks itself before doing
        /// any work.
        /// </summary>
        private static void ClearBackStackAfterReset(object sender, NavigationEventArgs e) {
            // Unregister the event so it doesn't get called again
            RootFrame.Navigated -= ClearBackStackAfterReset;

            // Only clear the stack for 'new' (forward) and 'refresh' navigations
            if (e.NavigationMode != NavigationMode.New && e.NavigationMode != NavigationMode.Refresh)
                return;

            // For UI consistency, clear the entire page stack
            while (RootFrame.RemoveBackEntry() != null) {
            } // do nothing
        }

        #endregion

        // Initialize the app's font and flow direction as defined in its localized resource strings.
        //
        // To ensure that the font of your application is aligned with its supported languages and that the
        // FlowDirection for each of those languages follows its traditional direction, ResourceLanguage
        // and ResourceFlowDirection should be initialized in each resx file to match these values with that
        // file's culture. For example:
        //
        // AppResources.es-ES.resx
        //    ResourceLanguage's value should be "es-ES"
        //    ResourceFlowDirection's value should be "LeftToRight"
        //
        // AppResources.ar-SA.resx
        //     ResourceLanguage's value should be "ar-SA"
        //     ResourceFlowDirection's value should be "RightToLeft"
        //
        // For more info on localizing Windows Phone apps see http://go.microsoft.com/fwlink/?LinkId=262072.
        //
        private static void InitializeLanguage() {
            // Called after InitializePhoneApplication, so RootFrame is already set here.
            try {
                // Set the font to match the display language defined by the
                // ResourceLanguage resource string for each supported language.
                RootFrame.Language = XmlLanguage.GetLanguage(AppResources.ResourceLanguage);

                // Set the FlowDirection of all elements under the root frame based
                // on the ResourceFlowDirection resource string for each
                // supported language.
                FlowDirection flow = (FlowDirection) Enum.Parse(typeof (FlowDirection),
                    AppResources.ResourceFlowDirection);
                RootFrame.FlowDirection = flow;
            }
            catch {
                // If an exception is caught here it is most likely due to either
                // ResourceLangauge not being correctly set to a supported language
                // code or ResourceFlowDirection is set to a value other than LeftToRight
                // or RightToLeft.

                if (Debugger.IsAttached) {
                    Debugger.Break();
                }

                // Rethrown because a bad ResourceLanguage or ResourceFlowDirection is a build-time
                // resource error that should not be hidden.
                throw;
            }
        }
    }
}
