// Stand-in for Rhino's SDK (RhinoCommon): the application, its command line, plug-ins and their
// settings, and the in-process host.  Only the members that the plug-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        static readonly ConcurrentQueue<Action> ui_work = new();
        internal static readonly Dictionary<string, Command> commands = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly Queue<string> answers = new();

        /// <summary>
        /// Goes to the console here, while Rhino writes it to its own command-line window.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        /// Hands work from another thread to the UI thread, which runs it at the next idle.
        public static void InvokeOnUiThread(Delegate method, params object[] args) =>
            ui_work.Enqueue(() => method.DynamicInvoke(args));

        /// Runs one command line: the first word names the command, the others answer its prompts.
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return false;
            if (!commands.TryGetValue(words[0], out var command))
            {
                WriteLine("Unknown command: {0}", words[0]);
                return false;
            }
            answers.Clear();
            foreach (var word in words.Skip(1))
                answers.Enqueue(word);
            return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
        }

        internal static void DoIdle()
        {
            while (ui_work.TryDequeue(out var work))
                work();
            Idle?.Invoke(null, EventArgs.Empty);
        }
    }

    public class PersistentSettings
    {
        readonly Dictionary<string, string> values;

        PersistentSettings(Dictionary<string, string> values) => this.values = values;

        internal static PersistentSettings Load(string path) => new(File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
            : new Dictionary<string, string>());

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }

        public string GetString(string key, string defaultValue) =>
            values.TryGetValue(key, out var value) ? value : defaultValue;
        public double GetDouble(string key, double defaultValue) =>
            values.TryGetValue(key, out var value) ? double.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        public void SetString(string key, string value) => values[key] = value;
        public void SetDouble(string key, double value) => values[key] = value.ToString("R", CultureInfo.InvariantCulture);
    }
}

namespace Rhino.ApplicationSettings
{
    public static class FileSettings
    {
        /// A folder under the user's home, looked up at each call.
        public static string LocalProfileDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rhino");
    }
}

namespace Rhino.Commands
{
    /// <summary>
    /// Rhino's Result also has Cancel, Nothing, UnknownCommand and more; this stub has only these
    /// two, so a command here can only succeed or fail.
    /// </summary>
    public enum Result { Success, Failure }
    public enum RunMode { Interactive }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorNoDialog }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> loaded = new();
        string settings_path;

        public Assembly Assembly { get; private set; }
        public PersistentSettings Settings { get; private set; }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        public void SaveSettings() => Settings.Save(settings_path);

        /// Loads a plug-in assembly: creates its PlugIn subclass and each of its commands, reads the
        /// plug-in's settings, then calls its OnLoad.
        public static bool LoadPlugIn(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            PlugIn plugin = null;
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract))
            {
                if (typeof(PlugIn).IsAssignableFrom(type))
                    plugin = (PlugIn)Activator.CreateInstance(type);
                else if (typeof(Command).IsAssignableFrom(type))
                {
                    var command = (Command)Activator.CreateInstance(type);
                    RhinoApp.commands[command.EnglishName] = command;
                }
            }
            if (plugin == null)
                return false;
            var name = assembly.GetName().Name;
            plugin.Assembly = assembly;
            plugin.settings_path = Path.Combine(ApplicationSettings.FileSettings.LocalProfileDataFolder,
                "Plug-ins", name, "settings.json");
            plugin.Settings = PersistentSettings.Load(plugin.settings_path);
            loaded.Add(plugin);
            string error_message = "";
            if (plugin.OnLoad(ref error_message) == LoadReturnCode.Success)
                return true;
            RhinoApp.WriteLine("{0} failed to load: {1}", name, error_message);
            return false;
        }
    }
}

namespace Rhino.Input
{
    /// <summary>
    /// Rhino's GetResult has many more values, such as Point, Number and Option; only these three
    /// come out of this stub.
    /// </summary>
    public enum GetResult { Cancel, Nothing, String }
}

namespace Rhino.Input.Custom
{
    public class GetString
    {
        string prompt = "", default_string, result;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void SetDefaultString(string defaultValue) => default_string = defaultValue;
        public string StringResult() => result;

        /// Takes the next word typed after the command's name; once they run out, asks on the
        /// console, where an empty answer takes the default.
        public GetResult Get()
        {
            if (!RhinoApp.answers.TryDequeue(out result))
            {
                Console.Write(default_string == null ? $"{prompt}: " : $"{prompt} <{default_string}>: ");
                result = Console.ReadLine()?.Trim();
                if (result == null)
                    return GetResult.Cancel;
                if (result == "")
                    result = default_string;
            }
            return result == null ? GetResult.Nothing : GetResult.String;
        }
    }
}

namespace Rhino.Runtime.InProcess
{
    /// The host: one document, an idle pump, and the plug-ins' settings written when it closes.
    public class RhinoCore : IDisposable
    {
        public RhinoCore() => RhinoDoc.ActiveDoc = new RhinoDoc();

        public void DoIdle() => RhinoApp.DoIdle();

        /// <summary>
        /// Only saves each loaded plug-in's settings and forgets the plug-ins. Rhino's RhinoCore
        /// shuts Rhino down when it is disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var plugin in PlugIn.loaded)
                plugin.SaveSettings();
            PlugIn.loaded.Clear();
        }
    }
}
