// The host's part: starts the stand-in Rhino in process, loads the plug-in beside this program,
// and runs the command lines typed on the console, pumping idle between them and while it waits.
// Beside the plug-in's commands (VRSketch, VRSketchStandalone), these edit the model:
//   Box x y z size [layer [material]]     Point x y z
//   Block name id...                      Insert name x y z        DeleteBlock name
//   Delete id      Undelete id            Layer id layer           Show layer      Hide layer
//   Material name r g b [opacity [texture]]   (colours from 0 to 1; adds or changes it)
// An id is the start of the id printed for the object.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Runtime.InProcess;

var core = new RhinoCore();
var doc = RhinoDoc.ActiveDoc;
PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "VRSketchRhino.dll"));
while (true)
{
    Console.Write("Command: ");
    var read = Task.Run(Console.ReadLine);
    while (!read.Wait(50))
        core.DoIdle();
    if (read.Result == null)
        break;
    var words = read.Result.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (words.Length > 0 && !Edit(words))
            RhinoApp.RunScript(read.Result, true);
    }
    catch (Exception e)
    {
        RhinoApp.WriteLine("Cannot run that: {0}", e.Message);
    }
}
core.Dispose();
Environment.Exit(0);

bool Edit(string[] words)
{
    double Number(int i) => double.Parse(words[i], CultureInfo.InvariantCulture);
    RhinoObject Find(string id) => doc.Objects.First(obj => obj.Id.ToString().StartsWith(id));
    Layer GetLayer(string name) => doc.Layers.FindName(name) ?? doc.Layers[doc.Layers.Add(new Layer { Name = name })];
    void ShowLayer(bool visible)
    {
        var layer = GetLayer(words[1]);
        layer.IsVisible = visible;
        doc.Layers.Modify(layer, layer.Index, true);
    }
    void Added(Guid id) => RhinoApp.WriteLine("Added {0}", id);

    switch (words[0].ToLowerInvariant())
    {
        case "box":
            var (x, y, z, size) = (Number(1), Number(2), Number(3), Number(4));
            var mesh = Mesh.CreateFromBox(new BoundingBox(new Point3d(x, y, z), new Point3d(x + size, y + size, z + size)));
            Added(doc.Objects.Add(mesh, new ObjectAttributes
            {
                LayerIndex = words.Length > 5 ? GetLayer(words[5]).Index : 0,
                RenderMaterial = words.Length > 6 ? doc.RenderMaterials.First(m => m.Name == words[6]) : null,
            }));
            break;
        case "point":
            Added(doc.Objects.Add(new Point(new Point3d(Number(1), Number(2), Number(3))), new ObjectAttributes()));
            break;
        case "block":
            var objects = words.Skip(2).Select(Find).ToList();
            doc.InstanceDefinitions.Add(words[1], "", objects.Select(obj => obj.Geometry), objects.Select(obj => obj.Attributes));
            foreach (var obj in objects)
                doc.Objects.Delete(obj.Id, true);
            break;
        case "insert":
            Added(doc.Objects.AddInstanceObject(doc.InstanceDefinitions.Find(words[1]).Index,
                Transform.Translation(Number(2), Number(3), Number(4))));
            break;
        case "deleteblock":
            doc.InstanceDefinitions.Delete(doc.InstanceDefinitions.Find(words[1]).Index, true, true);
            break;
        case "delete":
            doc.Objects.Delete(Find(words[1]).Id, true);
            break;
        case "undelete":
            doc.Objects.Undelete(Find(words[1]));
            break;
        case "layer":
            var moved = Find(words[1]);
            var attributes = moved.Attributes.Duplicate();
            attributes.LayerIndex = GetLayer(words[2]).Index;
            doc.Objects.ModifyAttributes(moved.Id, attributes, true);
            break;
        case "show":
            ShowLayer(true);
            break;
        case "hide":
            ShowLayer(false);
            break;
        case "material":
            var material = doc.RenderMaterials.FirstOrDefault(m => m.Name == words[1]) ?? new RenderMaterial { Name = words[1] };
            var color = new Color4f((float)Number(2), (float)Number(3), (float)Number(4), 1);
            material.Color = color;
            material.Opacity = words.Length > 5 ? Number(5) : 1;
            // a 4x4 checkerboard of the colour and white
            material.DiffuseTexture = words.Length > 6 ? new RenderTexture(4, 4,
                Enumerable.Range(0, 16).Select(i => (i + i / 4) % 2 == 0 ? color : new Color4f(1, 1, 1, 1)).ToArray()) : null;
            if (doc.RenderMaterials.Contains(material))
                doc.RenderMaterials.Modify(material);
            else
                doc.RenderMaterials.Add(material);
            break;
        default:
            return false;
    }
    return true;
}
