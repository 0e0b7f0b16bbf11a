using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace VRSketchRhino
{
    /// Sends the model to the VR app: first the whole of it, then, from the UpdateTracker's change
    /// queue, each update.  A message holds the materials when they changed, the pixels of new
    /// textures, one entry per container (0 for the top level, else a block definition) with
    /// its removed entity ids and its new or modified entities, and the removed containers.
    public class ModelTracker
    {
        readonly Connection connection;
        readonly UpdateTracker update_tracker;
        List<QMatDefinition> sent_materials = new List<QMatDefinition>();

        public ModelTracker(RhinoDoc doc, Connection connection)
        {
            this.connection = connection;
            update_tracker = new UpdateTracker(doc);
        }

        public bool ConnectionIsClosed => connection.IsClosed;

        public void SendInitialModel()
        {
            SendModelUpdates(UpdateTracker.DiffModel.BuildInitialDiffModel());
            update_tracker.StartChangeQueue(this);
        }

        public void CloseConnection()
        {
            update_tracker.StopChangeQueue();
            connection.Close();
        }

        public void SendModelUpdates(UpdateTracker.DiffModel diff)
        {
            var message = new Dictionary<string, object>();
            update_tracker.UpdateMaterials(out var materials);
            if (!materials.SequenceEqual(sent_materials))
            {
                message["materials"] = materials.Select(qmat => qmat.material_def).ToList();
                message["textures"] = materials.Where(qmat => qmat._pending_rtex != null).Select(ReadTexture).ToList();
                sent_materials = materials;
            }

            // A definition that an instance uses and that was not sent yet is registered and
            // queued here, and goes out whole in the same message.
            var containers = new List<object>();
            var pending = new Queue<int>(diff.new_or_modified.Keys);
            while (pending.Count > 0)
            {
                int cdef_id = pending.Dequeue();
                diff.new_or_modified.TryGetValue(cdef_id, out var diff_ent);
                var entities = new List<object>();
                foreach (var obj in diff_ent?.new_or_modified ?? GetWholeContent(cdef_id))
                {
                    var entity = SerializeObject(obj, cdef_id, pending);
                    if (entity != null)
                        entities.Add(entity);
                }
                containers.Add(new { id = cdef_id, removed = diff_ent?.removed_or_modified_entity_ids, entities });
            }
            message["containers"] = containers;
            message["removed_cdef_ids"] = diff.removed_cdef_ids;

            // The next update waits until this one has gone out.
            connection.SendMessage(message);
            var wait = update_tracker.WaitUntilTriggeredBeforeSendingMore();
            connection.WhenSent(() => update_tracker.Triggering(wait));
        }

        IEnumerable<RhinoObject> GetWholeContent(int cdef_id)
        {
            var objects = cdef_id == 0
                ? UpdateDef.GetAllObjectsTopLevel(update_tracker.doc)
                : UpdateDef.GetAllObjectsInInstanceDef(update_tracker.FindInstanceDefinition(cdef_id));
            return objects.Where(update_tracker.GetLayersInfo().IsDisplaying);
        }

        /// Returns the entity to send, or null for an object with nothing to show.
        object SerializeObject(RhinoObject obj, int cdef_id, Queue<int> pending)
        {
            var instance_def = (obj as InstanceObject)?.InstanceDefinition;
            if (instance_def != null && !instance_def.IsDeleted)
            {
                if (!update_tracker.TryGetComponentDefinition(instance_def.Id, out int instance_cdef_id))
                {
                    instance_cdef_id = update_tracker.RegisterComponentDefinition(instance_def.Id);
                    pending.Enqueue(instance_cdef_id);
                }
                var xform = ((InstanceObject)obj).InstanceXform;
                return new
                {
                    id = update_tracker.RegisterObjectGUIDWithEntityId(obj.Id, cdef_id),
                    instance = instance_cdef_id,
                    xform = Enumerable.Range(0, 16).Select(i => xform[i / 4, i % 4]),
                };
            }
            if (obj.Geometry is Mesh mesh)
            {
                int material = update_tracker.GetSerializedMaterialIndex(obj.RenderMaterial, out int? texture_channel_id);
                return new
                {
                    id = update_tracker.RegisterObjectGUIDWithEntityId(obj.Id, cdef_id),
                    material,
                    vertices = mesh.Vertices.SelectMany(v => new[] { v.X, v.Y, v.Z }),
                    // quads are split in two triangles
                    triangles = mesh.Faces.SelectMany(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.A, f.C, f.D } : new[] { f.A, f.B, f.C }),
                    uvs = texture_channel_id == null ? null : mesh.TextureCoordinates.SelectMany(t => new[] { t.X, t.Y }),
                };
            }
            update_tracker.RegisterObjectGUIDWithoutEntityId(obj.Id, cdef_id);
            return null;
        }

        /// Reads a texture's pixels (RGBA bytes, row by row) and forgets it, so that they are sent once.
        object ReadTexture(QMatDefinition qmat)
        {
            var rtex = qmat._pending_rtex;
            qmat._pending_rtex = null;
            rtex.PixelSize(out int width, out int height, out int _);
            using var evaluator = rtex.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.DisableLocalMapping |
                RenderTexture.TextureEvaluatorFlags.DisableAdjustment |
                RenderTexture.TextureEvaluatorFlags.DisableProjectionChange);
            var rgba = new byte[width * height * 4];
            int i = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var color = evaluator.GetColor(new Point3d((x + 0.5) / width, (y + 0.5) / height, 0.5),
                        new Vector3d(1.0, 1.0, 1.0), new Vector3d(1.0, 1.0, 1.0));
                    foreach (var channel in new[] { color.R, color.G, color.B, color.A })
                        rgba[i++] = (byte)Math.Clamp(channel * 255f + 0.5f, 0f, 255f);
                }
            return new { material = qmat._mat_id, width, height, rgba };
        }
    }
}
