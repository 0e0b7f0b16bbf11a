using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace VRSketchRhino
{
    /// Finds the block definition that holds an object, from the document's definitions as they
    /// stand when this is created.
    public class FindParentInstanceDef
    {
        public enum EResult { TopLevel, InInstance, DefinitionGone }

        readonly Dictionary<Guid, Guid> parents = new Dictionary<Guid, Guid>();

        public FindParentInstanceDef(RhinoDoc doc)
        {
            foreach (var instance_def in doc.InstanceDefinitions)
                if (!instance_def.IsDeleted)
                    foreach (var obj in instance_def.GetObjects())
                        parents[obj.Id] = instance_def.Id;
        }

        /// Block geometry that Rhino still reports after its definition was removed has no
        /// parent: DefinitionGone.
        public EResult GetParent(RhinoObject obj, out Guid instance_def_id)
        {
            instance_def_id = Guid.Empty;
            if (!obj.IsInstanceDefinitionGeometry)
                return EResult.TopLevel;
            return parents.TryGetValue(obj.Id, out instance_def_id) ? EResult.InInstance : EResult.DefinitionGone;
        }
    }
}
