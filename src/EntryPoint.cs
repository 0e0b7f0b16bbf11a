using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;


namespace VRSketchRhino
{
    ///
    /// The only instance of the VRSketchRhinoCommand command.
    ///
    public class VRSketchRhinoCommand : Command
    {
        public VRSketchRhinoCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }
        ///
        /// The command name as it appears on the Rhino command line.
        ///
        public override string EnglishName { get { return "VRSketch"; } }

        public static VRSketchRhinoCommand Instance { get; private set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return VRSketchRhinoPlugin.ExecuteCapturingTracebacks(() => {
                ConnectAndSendModel(doc);
            });
        }

        void ConnectAndSendModel(RhinoDoc doc)
        {
            // Repeated commands reopen the connection, which typically causes
            // the old one to close.  But in case it is still open for any
            // other reason, we close it ourselves here.
            VRSketchRhinoPlugin.CloseConnection();

            // Connect here, before the main part of the work starts.  If that
            // fails, start the VR Sketch executable and wait until it accepts
            // the connection.
            Connection connection;
            // Try the local app first; only when nothing accepts the connection is the bundled
            // executable started and polled.
            if (!TCPConnection.TryConnectLocalhost(out connection))
            {
                // The executable is looked up in a "VRSketch" folder next to this plug-in's
                // assembly, and its file name carries the same version as VRSKETCH_EXE_VERSION.
                string path = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    @"VRSketch", "VRSketch" + VRSketchRhinoPlugin.VRSKETCH_EXE_VERSION + ".exe");
                RhinoApp.WriteLine("Starting: " + path);
                var process = System.Diagnostics.Process.Start(path);
                // Poll every 300 ms until the new process accepts a connection; the only other
                // exit is the process ending first, so a process that never listens keeps the
                // command waiting.
                do
                {
                    System.Threading.Thread.Sleep(300);
                    if (process.HasExited)
                    {
                        RhinoApp.WriteLine("Failed to start or connect to the Unity subprocess: " + path);
                        process.Dispose();
                        return;
                    }
                }
                while (!TCPConnection.TryConnectLocalhost(out connection));
                // The Process handle is released on either path; the child process itself keeps
                // running.
                process.Dispose();
            }

            // Reached with a connected instance from either the first attempt or the polling loop.
            VRSketchRhinoPlugin.OpenConnectionAndSendModel(doc, connection);
            RhinoApp.WriteLine("Sending/sent data to local VR Sketch");
        }
    }


    ///
    /// The Plug-in
    ///
    public class VRSketchRhinoPlugin : PlugIn
    {
        // History of the Rhino plugin versions and toolbar versions:
        // * 0.18.3 / 18.0.0: Compatible with VRSketch.exe 18.0.0
        // * 0.19.0 / 18.0.0: Compatible with VRSketch.exe 18.0.0, allows up to 3 layers
        // * 0.20.0 / 18.0.0: Requires VRSketch.exe >= 20.0, no longer supports <= 17
        // * 0.20.1 / 19.0.0: Fix the invalid case where a group instance is still reported by Rhino after the group definition is removed

        public const string PACKAGE_VERSION = "0.20.1";

        // The last "minor" number must be kept in sync with VRSketch.exe's
        // version number declared in Startup.cs.  The toolbar contains buttons
        // that work only with VRSketch.exe >= a certain version; when our
        // EXE version number is raised above the toolbar version we check,
        // we reset the toolbar.
        public const string VRSKETCH_EXE_VERSION = "20.0.0";
        /// <summary>
        /// Version ids pack "major.minor.patch" as major*10,000 plus minor*100 plus patch, so
        /// "20.0.0" becomes 200000 and 200100 reads as 20.1.0.
        /// </summary>
        public const int VRSKETCH_EXE_VERSION_ID = 200000;      // x10,000 to reinsert zeroes
        public const int TELEMETRY_VERSION_ID = 200100;      // x10,000 to reinsert zeroes
        public const string TOOLBAR_VERSION = "19.0.0";


        public class FailureException : Exception { }

        static ModelTracker model_tracker = null;
        static string old_plugin_version = null;

        public VRSketchRhinoPlugin()
        {
            Instance = this;
        }

        ///Gets the only instance of the VRSketchRhinoPlugin plug-in.
        public static VRSketchRhinoPlugin Instance { get; private set; }

        /// <summary>
        /// Runs an action and turns any exception into Result.Failure. FailureException is reported
        /// silently, on the assumption that the thrower has already told the user; any other
        /// exception is printed with its trace.
        /// </summary>
        public static Result ExecuteCapturingTracebacks(Action action)
        {
            try {
                action();
            }
            catch (FailureException)
            {
                return Result.Failure;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(string.Format("VR Sketch: internal {0}", e));
                return Result.Failure;
            }
            return Result.Success;
        }

        /// <summary>
        /// Clearing the static tracker makes the next OpenConnectionAndSendModel start from a fresh
        /// ModelTracker.
        /// </summary>
        public static void CloseConnection()
        {
            if (model_tracker != null)
                model_tracker.CloseConnection();
            model_tracker = null;
        }

        /// <summary>
        /// Sends at most one usage ping per 24 hours. The very first call only stores a timestamp
        /// and sends nothing, so the first ping comes no earlier than a day after first use.
        /// </summary>
        static void SubmitMinimalTelemetryData()
        {
            // Local time is measured from a DateTime with no zone, so the value is offset by the
            // local UTC offset; it is only ever compared with values built the same way.
            double unixTimestamp = (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
            var lastUsedTimestamp = GetSettingDouble("last_used_timestamp", 0);
            if (lastUsedTimestamp == 0)
            {
                SetSettingDouble("last_used_timestamp", unixTimestamp);
                return;
            }

            // Math.Abs means a stored timestamp more than a day in the future, after a clock
            // change, also triggers a send.
            if (Math.Abs(unixTimestamp - lastUsedTimestamp) > 86400) // 24 hours
            {
                var demoKey = GetSetting("demo_key", "");
                if (demoKey == "")
                {
                    var rand = new Random();
                    // A random id in 1,000,000,000..1,999,999,998 prefixed with "D", kept in
                    // settings so later pings reuse it.
                    demoKey = $"D{rand.Next(1000000000, 1999999999)}";
                    SetSetting("demo_key", demoKey);
                }

                using FormUrlEncodedContent postBody = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("ejjy", demoKey),
                    new KeyValuePair<string, string>("count", "1"),
                    new KeyValuePair<string, string>("src", "rhino"),
                    new KeyValuePair<string, string>("ver", TELEMETRY_VERSION_ID.ToString())
                });

                using var client = new System.Net.Http.HttpClient();
                client.BaseAddress = new Uri("http://api.telemetry.example");
                try
                {
                    // Blocks the calling UI thread until the POST completes. The timestamp is only
                    // advanced when no exception is thrown, so network failures retry on the next
                    // run; any HTTP status counts as sent.
                    using var response = client.PostAsync("/users/refresh", postBody).Result;
                    SetSettingDouble("last_used_timestamp", unixTimestamp);
                }
                catch
                {
                    // bad network: ignore
                }
            }
        }

        public static void OpenConnectionAndSendModel(RhinoDoc doc, Connection conn)
        {
            // The tracker is stored before the ping and the initial send, so CloseConnection can
            // reach it even if those throw.
            model_tracker = new ModelTracker(doc, conn);
            SubmitMinimalTelemetryData();
            model_tracker.SendInitialModel();
        }


        public static string GetSetting(string name, string default_value = "")
        {
            return Instance.Settings.GetString(name, default_value);
        }

        public static double GetSettingDouble(string name, double default_value = 0)
        {
            return Instance.Settings.GetDouble(name, default_value);
        }

        /// <summary>
        /// Every set writes the settings to disk immediately.
        /// </summary>
        public static void SetSetting(string name, string value)
        {
            Instance.Settings.SetString(name, value);
            Instance.SaveSettings();
        }
        public static void SetSettingDouble(string name, double value)
        {
            Instance.Settings.SetDouble(name, value);
            Instance.SaveSettings();
        }

        ////Called when the plug-in is being loaded.
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // An empty string means the plug-in has not run before, which also forces a toolbar
            // reset.
            old_plugin_version = Settings.GetString("PlugInVersion", "");
            bool toolbar_needs_to_be_reset = (old_plugin_version != PACKAGE_VERSION);

            // With no stored ToolbarVersion, the old plug-in version is compared instead.
            if (Settings.GetString("ToolbarVersion", old_plugin_version) != TOOLBAR_VERSION)
            {
                // Deleting the cached .rui file in the profile folder makes Rhino rebuild the
                // toolbar from the plug-in's own definition.
                var path = Path.Combine(Rhino.ApplicationSettings.FileSettings.LocalProfileDataFolder
                    , "UI", "Plug-ins", Assembly.GetName().Name + ".rui");
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                        // OH WELL
                    }
                }
                // The reset is flagged even when the file was missing or could not be deleted, so
                // the stored versions still get updated.
                toolbar_needs_to_be_reset = true;
            }
            if (toolbar_needs_to_be_reset)
            {
                // These settings are not saved here, unlike SetSetting.
                Settings.SetString("PlugInVersion", PACKAGE_VERSION);
                Settings.SetString("ToolbarVersion", TOOLBAR_VERSION);
            }

            return LoadReturnCode.Success;
        }
    }
}
