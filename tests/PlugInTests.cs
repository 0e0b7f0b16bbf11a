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
        // Each test gets its own empty home folder, and Dispose deletes it with everything the
        // plug-in wrote there.
        Environment.SetEnvironmentVariable("HOME", home);
        // The plug-in's messages are captured so that the tests can assert on them; Dispose puts
        // the real console back.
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
        // A second Load disposes the running core first, so loading again stands for restarting
        // the host with the same profile.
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
        // Waiting for the first line means the listener is up before the plug-in tries to connect.
        Assert.StartsWith("stand-in listening", process.StandardOutput.ReadLine());
        return process;
    }

    /// The next message that the stand-in prints, pumping idle meanwhile as the host does.
    string Receive(Process stand_in)
    {
        // Waits at most 200 × 50 ms = 10 s. The idle pump runs meanwhile, since work the plug-in
        // leaves for idle would otherwise never run.
        var line = stand_in.StandardOutput.ReadLineAsync();
        for (int i = 0; i < 200 && !line.Wait(50); i++)
            core.DoIdle();
        Assert.True(line.IsCompleted, "the stand-in printed nothing");
        // Lines about a closed connection are skipped, so a dropped or replaced connection does
        // not count as a message.
        return line.Result.EndsWith("connection closed") ? Receive(stand_in) : line.Result;
    }

    /// <summary>
    /// A unit cube has 6 quads, split into the 12 triangles that the expected messages count.
    /// </summary>
    static Mesh Box(double x) => Mesh.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + 1, 1, 1)));

    Guid AddBox(double x, RenderMaterial material = null, int layer = 0) =>
        doc.Objects.Add(Box(x), new ObjectAttributes { RenderMaterial = material, LayerIndex = layer });

    RenderMaterial AddMaterial(string name, Color4f color, RenderTexture texture = null)
    {
        var material = new RenderMaterial { Name = name, Color = color, DiffuseTexture = texture };
        doc.RenderMaterials.Add(material);
        return material;
    }

    int AddHiddenLayer() => doc.Layers.Add(new Layer { Name = "hidden", IsVisible = false });

    static void RequireNetworkNamespace() =>
        Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback),
            "Run the tests inside the private network namespace, with the README's test command: "
            + "dotnet build VRSketchRhino.slnx && stubs/netns dotnet test --no-build VRSketchRhino.slnx");

    [Fact]
    public void LoadingResetsTheToolbarWhenItsVersionChanges()
    {
        // Loading the first time, with no stored version, deletes the toolbar file. Loading again
        // with the same version keeps it. Loading after the stored version is changed deletes it
        // again.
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

        // This relies on the settings text holding the version as "19.0.0".
        File.WriteAllText(SettingsPath, File.ReadAllText(SettingsPath).Replace("19.0.0", "18.0.0"));
        Load();
        Assert.False(File.Exists(rui));
    }

    [Fact]
    public void VRSketchStartsTheVRAppThenSendsTheModel()
    {
        Load();
        var red = AddMaterial("red", new Color4f(1, 0, 0, 1));
        var blue = AddMaterial("blue", new Color4f(0, 0, 1, 1));
        var white = new Color4f(1, 1, 1, 1);
        AddMaterial("wood", new Color4f(0.5f, 0.5f, 0, 1), new RenderTexture(2, 1, new[] { white, white }));
        AddBox(0, red);
        AddBox(2, blue);
        AddBox(4, doc.RenderMaterials.Last());
        doc.Objects.Add(new Point(new Point3d(0, 0, 5)), new ObjectAttributes());
        AddBox(6, red, AddHiddenLayer());
        var block = doc.InstanceDefinitions.Add("pair", "", new[] { Box(0), Box(2) },
            new[] { new ObjectAttributes { RenderMaterial = red }, new ObjectAttributes { RenderMaterial = blue } });
        doc.Objects.AddInstanceObject(block, Transform.Translation(0, 10, 0));
        doc.Objects.AddInstanceObject(block, Transform.Translation(0, 20, 0));

        // nothing listens: the command starts the VR app beside the plug-in
        Assert.True(RhinoApp.RunScript("VRSketch", true), console.ToString());
        Assert.Contains("Sending/sent data to local VR Sketch", console.ToString());
        var launched = Directory.GetDirectories("/proc").Where(dir => int.TryParse(Path.GetFileName(dir), out _)
            && File.ReadAllText(dir + "/stat").Split(' ')[3] == Environment.ProcessId.ToString()
            && File.ReadAllText(dir + "/cmdline").Contains("VRStub.dll")).Select(dir => Process.GetProcessById(int.Parse(Path.GetFileName(dir))));
        stand_ins.AddRange(launched);
        Assert.Single(stand_ins);

        stand_ins[0].Kill();
        stand_ins[0].WaitForExit();
        stand_ins.Clear();
        var vr_app = StartStandIn("app");
        Assert.True(RhinoApp.RunScript("VRSketch", true));
        // The point and the box on the hidden layer are left out. The block goes to container 1,
        // and both instances point at it. The textured material is listed as white with its
        // texture, and 2×1 RGBA pixels give 8 bytes.
        Assert.Equal("app: materials 0 red (1.0 0.0 0.0 1.0), 1 blue (0.0 0.0 1.0 1.0), 2 wood (1.0 1.0 1.0 1.0) texture 2x1; "
            + "pixels of 2: 2x1, 8 bytes; container 0: 1 (12 triangles, material 0), 2 (12 triangles, material 1), "
            + "3 (12 triangles, material 2, uvs), 4 -> 1, 5 -> 1; container 1: 6 (12 triangles, material 0), 7 (12 triangles, material 1)",
            Receive(vr_app));
    }

    [Fact]
    public void EditsReachTheVRAppAsUpdates()
    {
        Load();
        var red = AddMaterial("red", new Color4f(1, 0, 0, 1));
        var moved = AddBox(0, red);
        int hidden = AddHiddenLayer();
        var block = doc.InstanceDefinitions.Add("block", "", new[] { Box(0), Box(2) },
            new[] { new ObjectAttributes(), new ObjectAttributes { LayerIndex = hidden } });
        var vr_app = StartStandIn("app");
        RhinoApp.RunScript("VRSketch", true);
        Assert.Equal("app: materials 0 red (1.0 0.0 0.0 1.0); container 0: 1 (12 triangles, material 0)", Receive(vr_app));

        var added = AddBox(2);
        // An object without a material gets material -1.
        Assert.Equal("app: container 0: 2 (12 triangles, material -1)", Receive(vr_app));
        doc.Objects.Delete(added, true);
        Assert.Equal("app: container 0: -2", Receive(vr_app));
        doc.Objects.Undelete(doc.Objects.FindId(added));
        Assert.Equal("app: container 0: 2 (12 triangles, material -1)", Receive(vr_app));

        var attributes = doc.Objects.FindId(moved).Attributes.Duplicate();
        attributes.LayerIndex = hidden;
        doc.Objects.ModifyAttributes(moved, attributes, true);
        Assert.Equal("app: container 0: -1", Receive(vr_app));
        red.Color = new Color4f(1, 1, 0, 1);
        doc.RenderMaterials.Modify(red);
        Assert.Equal("app: materials 0 red (1.0 1.0 0.0 1.0)", Receive(vr_app));

        // the block's content on the hidden layer shows with the layer
        doc.Objects.AddInstanceObject(block, Transform.Translation(0, 10, 0));
        // The new instance takes id 1, which the box moved to the hidden layer freed.
        Assert.Equal("app: container 0: 1 -> 1; container 1: 3 (12 triangles, material -1)", Receive(vr_app));
        var layer = doc.Layers[hidden];
        layer.IsVisible = true;
        doc.Layers.Modify(layer, hidden, true);
        Assert.Equal("app: container 0: 4 (12 triangles, material 0); container 1: 5 (12 triangles, material -1)", Receive(vr_app));

        // Deleting the block together with its references removes instance 1 as well as container
        // 1.
        doc.InstanceDefinitions.Delete(block, true, true);
        Assert.Equal("app: container 0: -1; removed containers 1", Receive(vr_app));

        // the VR app quits: the next edit ends the tracking
        vr_app.Kill();
        vr_app.WaitForExit();
        // This waits up to 5 s for the plug-in to report the lost connection before editing.
        for (int i = 0; i < 100 && !console.ToString().Contains("connection to VRSketch"); i++)
            System.Threading.Thread.Sleep(50);
        AddBox(4);
        for (int i = 0; i < 20; i++)
            core.DoIdle();
        Assert.DoesNotContain("internal", console.ToString());
    }

    [Fact]
    public void AnEntityIdIsKeptInItsContainerAndFreedIdsAreReusedLastFirst()
    {
        Load();
        var tracker = new UpdateTracker(doc);
        var (a, b, c) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        Assert.Equal(1, tracker.RegisterObjectGUIDWithEntityId(a, 0));
        Assert.Equal(2, tracker.RegisterObjectGUIDWithEntityId(b, 0));
        // Registering again in the same container keeps the id.
        Assert.Equal(1, tracker.RegisterObjectGUIDWithEntityId(a, 0));
        tracker.RegisterObjectGUIDWithoutEntityId(a, 0);
        tracker.RegisterObjectGUIDWithoutEntityId(b, 0);
        // Freed ids are handed out last first: c gets 2, freed after 1.
        Assert.Equal(2, tracker.RegisterObjectGUIDWithEntityId(c, 0));
        Assert.Equal(1, tracker.RegisterObjectGUIDWithEntityId(a, 0));
        // in another container an object's id is freed before it takes one anew
        Assert.Equal(2, tracker.RegisterObjectGUIDWithEntityId(c, 7));
        // The ids come from one pool, so b cannot get 2 while c holds it in container 7.
        Assert.Equal(3, tracker.RegisterObjectGUIDWithEntityId(b, 0));
    }

    [Fact]
    public void VRSketchStandaloneFindsTheHeadsetElseGoesThroughTheRelay()
    {
        RequireNetworkNamespace();
        Load();
        AddBox(0);
        var headset = StartStandIn("headset=123456");
        Assert.True(RhinoApp.RunScript("VRSketchStandalone 123456", true));
        Assert.Equal("headset #123456: container 0: 1 (12 triangles, material -1)", Receive(headset));
        AddBox(2);
        Assert.Equal("headset #123456: container 0: 2 (12 triangles, material -1)", Receive(headset));

        var relay = StartStandIn("relay");
        Assert.True(RhinoApp.RunScript("VRSketchStandalone 654321", true));
        // A new connection gets the whole model again.
        Assert.Equal("relay #654321: container 0: 1 (12 triangles, material -1), 2 (12 triangles, material -1)", Receive(relay));
        AddBox(4);
        Assert.Equal("relay #654321: container 0: 3 (12 triangles, material -1)", Receive(relay));

        // the id typed last is offered, and an empty answer takes it
        Console.SetIn(new StringReader("\n"));
        RhinoApp.RunScript("VRSketchStandalone", true);
        Assert.Contains("Quest ID <654321>: ", console.ToString());
        Assert.Equal("relay #654321: container 0: 1 (12 triangles, material -1), 2 (12 triangles, material -1), 3 (12 triangles, material -1)", Receive(relay));
    }

    [Fact]
    public void VRSketchStandaloneTakesOnlyASixDigitId()
    {
        Load();
        Assert.False(RhinoApp.RunScript("VRSketchStandalone 12ab", true));
        Assert.False(RhinoApp.RunScript("VRSketchStandalone 1234567", true));
        // Split gives one part more than there are occurrences.
        Assert.Equal(2, console.ToString().Split("Expected a 6-digit number").Length - 1);
        Assert.DoesNotContain("Looking for", console.ToString());
    }

    [Fact]
    public void VRSketchSendsAUsagePingOnceADay()
    {
        RequireNetworkNamespace();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        // A timestamp of 1000 is long past, so a ping is due.
        File.WriteAllText(SettingsPath, "{\"last_used_timestamp\": \"1000\"}");
        Load();
        var vr_app = StartStandIn("app");

        // with the telemetry server down, the model still goes and the timestamp stays
        RhinoApp.RunScript("VRSketch", true);
        // With an empty model, nothing follows "container 0: ".
        Assert.Equal("app: container 0: ", Receive(vr_app));
        Assert.Equal(1000, VRSketchRhinoPlugin.GetSettingDouble("last_used_timestamp"));

        var telemetry = StartStandIn("telemetry");
        RhinoApp.RunScript("VRSketch", true);
        var ping = Receive(telemetry);
        Assert.Matches(@"^telemetry: POST /users/refresh ejjy=D\d{10}&count=1&src=rhino&ver=200100$", ping);
        Assert.Equal("app: container 0: ", Receive(vr_app));
        var settings = File.ReadAllText(SettingsPath);
        // The 11-character D id is kept in the settings.
        Assert.Contains(ping.Substring(ping.IndexOf("D"), 11), settings);
        Assert.True(VRSketchRhinoPlugin.GetSettingDouble("last_used_timestamp") > 1000);

        // a second time on the same day: no ping
        var next_ping = telemetry.StandardOutput.ReadLineAsync();
        RhinoApp.RunScript("VRSketch", true);
        Assert.Equal("app: container 0: ", Receive(vr_app));
        System.Threading.Thread.Sleep(500);
        Assert.False(next_ping.IsCompleted);
    }
}
