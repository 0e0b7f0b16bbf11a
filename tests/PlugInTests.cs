using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Runtime.InProcess;
using VRSketchRhino;
using Xunit;

/// The plug-in as the host runs it: loaded by the stand-in Rhino, its commands typed, and the
/// stand-ins of stubs/VRStub on the other end.
public class PlugInTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly TextWriter console_out = Console.Out;
    readonly StringWriter console = new StringWriter();
    readonly List<Process> stand_ins = new List<Process>();
    RhinoCore core;
    RhinoDoc doc;

    public PlugInTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Console.SetOut(console);
    }

    public void Dispose()
    {
        VRSketchRhinoPlugin.CloseConnection();
        foreach (var process in stand_ins)
        {
            process.Kill();
            process.WaitForExit();
        }
        core?.Dispose();
        Console.SetOut(console_out);
        Directory.Delete(home, true);
    }

    string SettingsPath => Path.Combine(Rhino.ApplicationSettings.FileSettings.LocalProfileDataFolder,
        "Plug-ins", "VRSketchRhino", "settings.json");

    void Load()
    {
        core?.Dispose();
        core = new RhinoCore();
        doc = RhinoDoc.ActiveDoc;
        Assert.True(PlugIn.LoadPlugIn(typeof(VRSketchRhinoPlugin).Assembly.Location));
    }

    Process StartStandIn(string role)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", "VRStub.dll " + role)
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true });
        stand_ins.Add(process);
        Assert.StartsWith("stand-in listening", process.StandardOutput.ReadLine());
        return process;
    }

    /// The next line that the stand-in prints, pumping idle meanwhile as the host does.
    string Receive(Process stand_in)
    {
        var line = stand_in.StandardOutput.ReadLineAsync();
        for (int i = 0; i < 200 && !line.Wait(50); i++)
            core.DoIdle();
        Assert.True(line.IsCompleted, "the stand-in printed nothing");
        return line.Result;
    }

    Guid AddBox(double x, RenderMaterial material = null, int layer = 0) =>
        doc.Objects.Add(Mesh.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + 1, 1, 1))),
            new ObjectAttributes { RenderMaterial = material, LayerIndex = layer });

    RenderMaterial AddMaterial(string name, Color4f color, RenderTexture texture = null)
    {
        var material = new RenderMaterial { Name = name, Color = color, DiffuseTexture = texture };
        doc.RenderMaterials.Add(material);
        return material;
    }

    int AddHiddenLayer()
    {
        var layer = new Layer { Name = "hidden", IsVisible = false };
        return doc.Layers.Add(layer);
    }

    static void RequireNetworkNamespace() =>
        Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback),
            "Run the tests inside the private network namespace, with the README's test command: "
            + "dotnet build VRSketchRhino.slnx && stubs/netns dotnet test --no-build VRSketchRhino.slnx");

    [Fact]
    public void LoadingResetsTheToolbarWhenItsVersionChanges()
    {
        var rui = Path.Combine(Rhino.ApplicationSettings.FileSettings.LocalProfileDataFolder, "UI", "Plug-ins", "VRSketchRhino.rui");
        Directory.CreateDirectory(Path.GetDirectoryName(rui));
        File.WriteAllText(rui, "");
        Load();
        core.Dispose();
        Assert.False(File.Exists(rui));

        File.WriteAllText(rui, "");
        Load();
        core.Dispose();
        Assert.True(File.Exists(rui));

        File.WriteAllText(SettingsPath, File.ReadAllText(SettingsPath).Replace("19.0.0", "18.0.0"));
        Load();
        Assert.False(File.Exists(rui));
    }
}
