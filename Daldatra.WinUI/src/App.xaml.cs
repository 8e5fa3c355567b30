/*
 * OnLaunched starts Sentry reporting, builds one shared HttpClient-backed API client plus
 * settings, cache and printer objects, and gives them to the login window, which becomes
 * MainWindow. A startup exception is reported, shown in an error dialog and ends the app; later
 * unhandled UI exceptions are reported and shown as a warning, and the app keeps running.
 */
using System;
using System.Net.Http;
using Daldatra.Core;
using Microsoft.UI.Xaml;
using Sentry;

namespace Daldatra.WinUI
{
    public partial class App
    {
        public static Window MainWindow { get; set; }

        private HttpClient _http;
        private IDisposable _sentry;

        public App()
        {
            InitializeComponent();
            UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// Sets up error reporting and the services, then opens the login window.
        /// A startup failure is reported in a native dialog and the app exits.
        /// </summary>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                // Initialized first so failures while building the services below reach the
                // reporting catch block.
                _sentry = SentrySdk.Init(o =>
                {
                    o.Dsn =
                        "https://SENTRY_PUBLIC_KEY@sentry.example/0";
                    o.TracesSampleRate = 0.1;
                    o.Release = "daldatra-pos@" + AppVersion.Value;
                });

                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var api = new DaldatraApiClient(DaldatraApiClient.DefaultBaseAddress, _http);
                var settings = new TenantKeyedSettings();
                var cache = new TenantCache();
                var printer = new PrinterSettings();

                LoginWindow login = new LoginWindow(api, settings, cache, printer);
                // Set before Activate so App.MainWindow already refers to the login window when it
                // shows.
                MainWindow = login;
                login.Activate();
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                NativeMessageBox.Show(
                    "DALDATRA tidak dapat dimulai.\n\n" + ex.Message,
                    "DALDATRA",
                    NativeMessageBox.ErrorIcon);
                Exit();
            }
        }

        private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // Report and show a native dialog so a recoverable error does not close the app.
            SentrySdk.CaptureException(e.Exception);
            NativeMessageBox.Show(
                "Terjadi kesalahan pada aplikasi.\n\n" + e.Message +
                "\n\nTutup pesan ini untuk melanjutkan. Bila berulang, tutup dan buka kembali DALDATRA.",
                "DALDATRA",
                NativeMessageBox.WarningIcon);
            // Marking the exception handled keeps WinUI from terminating the app after the dialog
            // closes.
            e.Handled = true;
        }
    }
}
