// Stand-in for Rhino's SDK (RhinoCommon): the document, its tables and their events.  Deleted
// entries stay in the tables, flagged.  Only the members that the plug-in and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; internal set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public RenderMaterialTable RenderMaterials { get; }

        internal RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            RenderMaterials = new RenderMaterialTable(this);
        }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<MaterialTableEventArgs> MaterialTableEvent;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        internal void OnAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new(obj));
        internal void OnDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new(obj));
        internal void OnUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(this, new(obj));
        internal void OnModify(RhinoObject obj) => ModifyObjectAttributes?.Invoke(this, new(obj));
        internal void OnMaterialTable(MaterialTableEventType type) => MaterialTableEvent?.Invoke(this, new(type));
        internal void OnInstanceDefinitionTable(InstanceDefinitionTableEventType type, int index) =>
            InstanceDefinitionTableEvent?.Invoke(this, new(type, index));
        internal void OnLayerTable() => LayerTableEvent?.Invoke(this, new());
    }
}

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public RenderMaterial RenderMaterial => Attributes.RenderMaterial;
        public bool IsDeleted { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsInstanceDefinitionGeometry { get; internal set; }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(null, attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; }
    }

    public class InstanceDefinition
    {
        internal RhinoObject[] objects;

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public RhinoObject[] GetObjects() => objects;
    }

    public class Layer
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public int Index { get; internal set; }
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Fixed values here: a layer in this stub can never be deleted or invalid. In Rhino,
        /// IsDeleted reports a layer that was deleted.
        /// </summary>
        public bool IsValid => true;
        public bool IsDeleted => false;
    }

    public class Material
    {
        public RenderMaterial RenderMaterial { get; set; }
    }

    public class PhysicallyBasedMaterial
    {
        public Display.Color4f BaseColor { get; init; }
        public double Opacity { get; init; }
    }

    public class RhinoObjectEventArgs(RhinoObject obj) : EventArgs
    {
        public Guid ObjectId => obj.Id;
    }

    public class RhinoModifyObjectAttributesEventArgs(RhinoObject obj) : EventArgs
    {
        public RhinoObject RhinoObject => obj;
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum MaterialTableEventType { Added, Modified, Current }
    public enum InstanceDefinitionTableEventType { Added, Deleted }

    public class MaterialTableEventArgs(MaterialTableEventType type) : EventArgs
    {
        public MaterialTableEventType EventType => type;
    }

    public class InstanceDefinitionTableEventArgs(InstanceDefinitionTableEventType type, int index) : EventArgs
    {
        public InstanceDefinitionTableEventType EventType => type;
        public int InstanceDefinitionIndex => index;
    }

    public class LayerTableEventArgs : EventArgs { }

    /// Every object, deleted ones and block geometry included.
    public class ObjectTable(RhinoDoc doc) : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new();

        public RhinoObject FindId(Guid id) => objects.Find(obj => obj.Id == id);

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
            Add(new RhinoObject(geometry, attributes));

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            Add(new InstanceObject(doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform, new ObjectAttributes()));

        internal Guid Add(RhinoObject obj)
        {
            objects.Add(obj);
            if (!obj.IsInstanceDefinitionGeometry)
                doc.OnAdd(obj);
            return obj.Id;
        }

        /// <summary>
        /// The quiet argument is ignored, and nothing is printed either way.
        /// </summary>
        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.IsDeleted || obj.IsInstanceDefinitionGeometry)
                return false;
            obj.IsDeleted = true;
            doc.OnDelete(obj);
            return true;
        }

        public bool Undelete(RhinoObject rhinoObject)
        {
            if (!rhinoObject.IsDeleted)
                return false;
            rhinoObject.IsDeleted = false;
            doc.OnUndelete(rhinoObject);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            // An id that is not in the table throws here, because FindId gives null. Rhino's
            // ModifyAttributes returns false for an unknown object instead.
            obj.Attributes = newAttributes;
            doc.OnModify(obj);
            return true;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable
    {
        readonly RhinoDoc doc;
        readonly List<Layer> layers = new();

        internal LayerTable(RhinoDoc doc)
        {
            this.doc = doc;
            layers.Add(new Layer { Name = "Default" });
        }

        public int Count => layers.Count;
        public Layer this[int index] => layers[index];
        public Layer FindName(string layerName) => layers.Find(layer => layer.Name == layerName);

        public int Add(Layer layer)
        {
            layer.Index = layers.Count;
            layers.Add(layer);
            doc.OnLayerTable();
            return layer.Index;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            newSettings.Index = layerIndex;
            // The given Layer object itself replaces the table's entry, so later changes to that
            // instance show in the table without another Modify call. Rhino copies the new
            // settings into its own layer.
            layers[layerIndex] = newSettings;
            doc.OnLayerTable();
            return true;
        }
    }

    public class InstanceDefinitionTable(RhinoDoc doc) : IEnumerable<InstanceDefinition>
    {
        readonly List<InstanceDefinition> definitions = new();

        public InstanceDefinition this[int index] => definitions[index];

        public InstanceDefinition Find(Guid instanceId, bool ignoreDeletedInstanceDefinitions) =>
            definitions.Find(idef => idef.Id == instanceId && !(ignoreDeletedInstanceDefinitions && idef.IsDeleted));

        public InstanceDefinition Find(string instanceDefinitionName) =>
            definitions.Find(idef => idef.Name == instanceDefinitionName && !idef.IsDeleted);

        /// The definition holds its own copies of the geometry, as block geometry.
        public int Add(string name, string description, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var idef = new InstanceDefinition { Name = name, Index = definitions.Count };
            idef.objects = geometry.Zip(attributes, (g, a) => new RhinoObject(g, a) { IsInstanceDefinitionGeometry = true }).ToArray();
            foreach (var obj in idef.objects)
                doc.Objects.Add(obj);
            definitions.Add(idef);
            doc.OnInstanceDefinitionTable(InstanceDefinitionTableEventType.Added, idef.Index);
            return idef.Index;
        }

        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var idef = definitions[idefIndex];
            var references = doc.Objects.OfType<InstanceObject>().Where(obj => obj.InstanceDefinition == idef && !obj.IsDeleted).ToList();
            if (idef.IsDeleted || (references.Count > 0 && !deleteReferences))
                return false;
            foreach (var obj in references)
                doc.Objects.Delete(obj.Id, quiet);
            idef.IsDeleted = true;
            doc.OnInstanceDefinitionTable(InstanceDefinitionTableEventType.Deleted, idefIndex);
            return true;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RenderMaterialTable(RhinoDoc doc) : IEnumerable<RenderMaterial>
    {
        readonly List<RenderMaterial> materials = new();

        public bool Add(RenderMaterial material)
        {
            materials.Add(material);
            doc.OnMaterialTable(MaterialTableEventType.Added);
            return true;
        }

        /// Stand-in for ending a change to a material: tells the document that it changed.
        public void Modify(RenderMaterial material) => doc.OnMaterialTable(MaterialTableEventType.Modified);

        public IEnumerator<RenderMaterial> GetEnumerator() => materials.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
