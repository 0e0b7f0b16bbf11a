using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace VRSketchRhino
{
    /// The objects that make up each container: the document's top level (container 0), or one
    /// block definition.
    public static class UpdateDef
    {
        public static IEnumerable<RhinoObject> GetAllObjectsTopLevel(RhinoDoc doc) =>
            doc.Objects.Where(obj => !obj.IsDeleted && !obj.IsInstanceDefinitionGeometry);

        public static IEnumerable<RhinoObject> GetAllObjectsInInstanceDef(InstanceDefinition instance_def) =>
            instance_def.GetObjects();
    }
}
