/*
 * Turns Rhino document events into incremental model updates for a ModelTracker, while keeping
 * stable integer ids for objects and block definitions. Event handlers only collect Guids and
 * flags into a ChangesRecorded batch. The first event of a batch subscribes to RhinoApp.Idle, and
 * OnIdle hands the batch to SendModelUpdate, which builds a per-container DiffModel and passes it
 * to the tracker. LayersInfo snapshots let a layer visibility toggle become removals or additions
 * of the objects on that layer. Materials are cached by render hash in UpdateMaterials and read
 * back by GetSerializedMaterialIndex. StartChangeQueue must run once before events are tracked,
 * everything runs on the constructing thread, and a wait token can hold sending until Triggering
 * is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;
using Rhino.Display;
using System.Threading;


namespace VRSketchRhino
{

    /// Tracks changes to the Rhino document and sends them to the ModelTracker
    /// as model updates.
    ///
    /// Entity ids are integers assigned sequentially starting from 1, reusing
    /// the ids freed by removed objects ("holes").  GuidMapping stores the
    /// mapping between Rhino GUIDs and these ids, together with the id of the
    /// containing component definition (0 for top-level objects).
    /// 
    public class UpdateTracker
    {
        public readonly RhinoDoc doc;

        // what info is meant to go where
        ModelTracker tracker;
        /// <summary>
        /// Visibility snapshot from the last SendModelUpdate, or from GetLayersInfo; it is the
        /// "before" state when the next layer change is diffed.
        /// </summary>
        LayersInfo layers_info;
        /// <summary>
        /// Pending batch of events; null means no batch is open and RecordChanges has no Idle
        /// handler subscribed.
        /// </summary>
        ChangesRecorded changes_recorded;

        // guid->int Container mappings, both ways
        private class GuidMapping
        {
            /// <summary>
            /// Slot id-1 holds the Guid that owns that id; freed slots hold Guid.Empty until the id
            /// is reused from holes, so ids already handed out never shift.
            /// </summary>
            private readonly List<Guid> objects = new List<Guid>();   // index is id-1: 0 is not used

            /// <summary>
            /// Each known Guid maps to its id (0 when registered without one) and the container it
            /// was registered in.
            /// </summary>
            private readonly Dictionary<Guid, (int id, int container_id)> mapping =
                new Dictionary<Guid, (int id, int container_id)>();
            /// <summary>
            /// Freed ids are reused last-freed-first before the list grows: with A=1 and B=2,
            /// removing A pushes 1, so the next new Guid gets 1 rather than 3.
            /// </summary>
            private readonly Stack<int> holes = new Stack<int>();

            public bool Contains(Guid key) => mapping.ContainsKey(key);
            public bool TryGetIds(Guid key, out (int id, int container_id) ids) =>
                mapping.TryGetValue(key, out ids);

            /// <summary>
            /// An existing real id is released into holes before the entry becomes id 0; an id-0
            /// entry in the same container is left alone, and one in another container is
            /// overwritten.
            /// </summary>
            public void PutWithNoEntityId(Guid key, int container_id)
            {
                // check if it's already in mapping first
                if (mapping.TryGetValue(key, out var ids))
                {
                    if (ids.id != 0)
                        Remove(key);
                    else
                    {
                        if (ids.container_id == container_id)
                            return;
                    }
                }
                mapping[key] = (0, container_id);
            }

            /// <summary>
            /// Keeps and returns an existing real id in the same container; a different container
            /// frees the old id and allocates another; an id-0 entry falls through and is upgraded
            /// to a real id.
            /// </summary>
            public int PutWithEntityId(Guid key, int container_id)
            {
                if (mapping.TryGetValue(key, out var ids) && ids.id != 0)
                {
                    if (ids.container_id != container_id)
                        Remove(key);
                    else
                        return ids.id;
                }

                // add it into objects
                int new_id;
                // With no holes the id is the new list length, so ids start at 1: the first Guid
                // goes to index 0 and gets id 1.
                if (holes.Count == 0)
                {
                    objects.Add(key);
                    new_id = objects.Count;
                }
                else
                {
                    // Reusing a hole overwrites the Guid.Empty that Remove left in its slot.
                    new_id = holes.Pop();
                    objects[new_id - 1] = key;
                }

                mapping[key] = (new_id, container_id);
                return new_id;
            }

            public bool Remove(Guid key) => Remove(key, out var _);
            /// <summary>
            /// Unknown Guids return false and change nothing; only a non-zero id frees a slot and
            /// pushes a hole, since id-0 entries never occupied one.
            /// </summary>
            public bool Remove(Guid key, out (int id, int container_id) ids)
            {
                bool ok = mapping.TryGetValue(key, out ids);
                if (ok)
                {
                    mapping.Remove(key);
                    if (ids.id != 0)
                    {
                        objects[ids.id - 1] = Guid.Empty;
                        holes.Push(ids.id);
                    }
                }
                return ok;
            }

            /// <summary>
            /// Zero, negative and past-the-end ids, and ids whose slot was freed, all give false
            /// with Guid.Empty.
            /// </summary>
            public bool FindFromId(int entity_id, out Guid guid)
            {
                if (entity_id > 0 && entity_id <= objects.Count)
                {
                    guid = objects[entity_id - 1];
                    return guid != Guid.Empty;
                }
                guid = Guid.Empty;
                return false;
            }

            /// <summary>
            /// Returns the backing list itself, so callers see freed slots as Guid.Empty and must
            /// skip them.
            /// </summary>
            public IEnumerable<Guid> GetAllGuidsIncludingEmpty() => objects;
        }

        /// <summary>
        /// container_id here is the cdef id of the block definition holding the object, or 0 for
        /// top level.
        /// </summary>
        GuidMapping all_entities;         // guid -> new ent_id + cdef_id
        /// <summary>
        /// Always registered with container 0, so the entity id serves as the cdef id.
        /// </summary>
        GuidMapping all_block_cdefs;      // guid -> new cdef_id

        // raw info kept from last update
        Dictionary<Guid, QMatDefinition> rmaterials;

        /// call to initialise.
        public UpdateTracker(RhinoDoc doc)
        {
            this.doc = doc;
            all_entities = new GuidMapping();
            all_block_cdefs = new GuidMapping();
            rmaterials = new Dictionary<Guid, QMatDefinition>();
            // Recorded so CheckMainThread can reject calls from any other thread.
            main_thread = Thread.CurrentThread;
        }


        // register an object in the given cdef, with or without an entity id;
        // doesn't check geometry validity or whether block is visible
        public void RegisterObjectGUIDWithoutEntityId(Guid guid, int cdef_id)
        {
            all_entities.PutWithNoEntityId(guid, cdef_id);
        }
        public int RegisterObjectGUIDWithEntityId(Guid guid, int cdef_id)
        {
            return all_entities.PutWithEntityId(guid, cdef_id);
        }

        public int RegisterComponentDefinition(Guid guid)
        {
            // A known definition Guid returns its existing cdef id; a new one takes the next free
            // id.
            return all_block_cdefs.PutWithEntityId(guid, 0);
        }

        public bool TryGetComponentDefinition(Guid guid, out int cdef_id)
        {
            bool ok = all_block_cdefs.TryGetIds(guid, out var cdef_and_zero);
            // On a miss the out tuple is default, so cdef_id is 0, the same as the top-level
            // container; callers must check the return value.
            cdef_id = cdef_and_zero.id;
            return ok;
        }

        // return the instance definition for a cdef id
        public InstanceDefinition FindInstanceDefinition(int cdef_id)
        {
            // Null for ids never issued or already freed; a null from Find is passed through as
            // well.
            if (all_block_cdefs.FindFromId(cdef_id, out Guid guid))
                return doc.InstanceDefinitions.Find(guid, true);
            return null;
        }

        public IEnumerable<InstanceDefinition> GetAllInstanceDefinitions()
        {
            // Walks cdef ids in ascending order, skipping freed slots and definitions the document
            // no longer returns.
            foreach (Guid guid in all_block_cdefs.GetAllGuidsIncludingEmpty())
            {
                if (guid == Guid.Empty)
                    continue;
                var instance_def = doc.InstanceDefinitions.Find(guid, true);
                if (instance_def != null)
                    yield return instance_def;
            }
        }


        ///////////////////////////////////////////////////////////////////////////
        ///   Materials   ///
        ///

        public void UpdateMaterials(out List<QMatDefinition> all_materials)
        {
            // Replaces the material cache as a side effect; later GetSerializedMaterialIndex calls
            // use the indices set here.
            all_materials = UpdateMaterialsAndReturnAllMaterials(doc.RenderMaterials);
        }

        List<QMatDefinition> UpdateMaterialsAndReturnAllMaterials(IEnumerable<RenderMaterial> rmats)
        {
            var result_list = new List<QMatDefinition>();
            var new_rmaterials = new Dictionary<Guid, QMatDefinition>();
            // Each material in the enumeration yields exactly one entry, and its position in the
            // list becomes its _mat_id.
            foreach (var rmat in rmats)
            {
                uint rmat_hash = rmat.RenderHash;
                // A cached definition is reused only when both render hash and display name still
                // match; any difference rebuilds it.
                if (!rmaterials.TryGetValue(rmat.Id, out var qmat) ||
                    qmat._render_hash != rmat_hash || qmat.material_def.display_name != rmat.Name)
                {
                    int? texture_channel_id = null;

                    RenderTexture rsrc_tex = rmat.GetTextureFromUsage(
                        RenderMaterial.StandardChildSlots.Diffuse);
                    int tex_w = 0, tex_h = 0, tex_count = 0;
                    if (rsrc_tex != null)
                        rsrc_tex.PixelSize(out tex_w, out tex_h, out tex_count);
                    // Only a positive pixel size with at most one depth layer counts as a texture:
                    // 512x512 with count 1 gives 'T'; 0x0 or count 6 gives 'S' and the texture is
                    // dropped.
                    char tex  = (tex_w > 0 && tex_h > 0 && tex_count <= 1) ? 'T' : 'S';
                    if (tex != 'T')
                        rsrc_tex = null;

                    // The prefix letter is part of the key, so a material switching between
                    // textured and solid gets a different key.
                    qmat = new QMatDefinition(tex + rmat.Id.ToString(), rmat.Name);
                    var physmat = rmat.ConvertToPhysicallyBased(RenderTexture.TextureGeneration.Skip);
                    double opacity = physmat.Opacity;
                    // NaN fails the comparison, so NaN and anything at or above 1 become 1.0; with
                    // the next line, 1.7 gives 1.0 and -0.2 gives 0.0.
                    if (!(opacity < 1.0))      opacity = 1.0;     // catch nans
                    if (opacity <= 0.0)        opacity = 0.0;

                    Color4f base_color;
                    if (rsrc_tex != null)
                    {
                        texture_channel_id = rsrc_tex.GetMappingChannel();
                        qmat.material_def.SetTextured(tex_w, tex_h);
                        using var evaluator = rsrc_tex.CreateEvaluator(
                            RenderTexture.TextureEvaluatorFlags.DisableLocalMapping |
                            RenderTexture.TextureEvaluatorFlags.DisableAdjustment |
                            RenderTexture.TextureEvaluatorFlags.DisableProjectionChange
                        );
                        // Samples the middle of the texture once to get a single base color; the
                        // evaluator flags skip local mapping, adjustment and projection changes.
                        base_color = evaluator.GetColor(new Point3d(0.5, 0.5, 0.5),   // always supply this
                                   new Vector3d(1.0, 1.0, 1.0),
                                   new Vector3d(1.0, 1.0, 1.0));
                        // Keeps the texture on the definition so its pixels can be read later.
                        qmat._pending_rtex = rsrc_tex;
                    }
                    else
                    {
                        base_color = physmat.BaseColor;
                    }
                    qmat.material_def.SetColorAndAlpha(base_color, (float)opacity);
                    qmat._texture_channel_id = texture_channel_id;
                    qmat._render_hash = rmat_hash;
                }
                // Set for reused entries too, so indices follow the current order of
                // doc.RenderMaterials even when the definition is cached.
                qmat._mat_id = result_list.Count;
                new_rmaterials[rmat.Id] = qmat;
                result_list.Add(qmat);
            }

            // Swapping in the new dictionary drops materials no longer in the document, so their
            // lookups return -1 from then on.
            rmaterials = new_rmaterials;
            return result_list;
        }


        // Query for the actual serialized_materials index which (if present)
        // stores this material

        public int GetSerializedMaterialIndex(Material mat, out int? texture_channel_id)
            => GetSerializedMaterialIndex(mat?.RenderMaterial, out texture_channel_id);

        /// <summary>
        /// Reads the cache from the last UpdateMaterials call; a null material or one not seen then
        /// gives -1 and a null channel.
        /// </summary>
        public int GetSerializedMaterialIndex(RenderMaterial rmat, out int? texture_channel_id)
        {
            if (rmat != null)
            {
                if (rmaterials.TryGetValue(rmat.Id, out QMatDefinition qmat))
                {
                    texture_channel_id = qmat._texture_channel_id;
                    return qmat._mat_id;
                }
            }
            texture_channel_id = null;
            return -1;
        }

        ///////////////////////////////////////////////////////////////////////////
        ///   Change queue   ///
        ///

        Thread main_thread;

        /// <summary>
        /// Prints the current stack to the command line before throwing, so the wrong-thread call
        /// can be traced.
        /// </summary>
        void CheckMainThread()
        {
            if (Thread.CurrentThread != main_thread)
            {
                var stack = new System.Diagnostics.StackTrace();
                var message = "VR Sketch UpdateTracker is unexpectedly running on a non-UI thread";
                RhinoApp.WriteLine(string.Format("{0}: {1}", message, stack));
                throw new Exception(message);
            }
        }

        /// Caller is expected to use VRSketchRhinoPlugin.ExecuteCapturingTracebacks()

        public void StartChangeQueue(ModelTracker tracker)
        {
            CheckMainThread();
            // A second call without StopChangeQueue throws, which also keeps the handlers from
            // being attached twice.
            if (this.tracker != null)
                throw new InvalidOperationException("UpdateTracker.tracker already set");
            this.tracker = tracker;

            // These are static RhinoDoc events; each handler must be detached with the same
            // delegate in StopChangeQueue.
            RhinoDoc.MaterialTableEvent += OnMaterialTableEvent;
            RhinoDoc.AddRhinoObject += OnAddOrUndeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject += OnAddOrUndeleteRhinoObject;
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        }
        public void StopChangeQueue()
        {
            // Stopping an unstarted queue, or stopping twice, does nothing.
            if (tracker == null)
                return;
            CheckMainThread();

            RhinoDoc.MaterialTableEvent -= OnMaterialTableEvent;
            RhinoDoc.AddRhinoObject -= OnAddOrUndeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject -= OnAddOrUndeleteRhinoObject;
            RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
            RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
            RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
            
            // Drops any unsent batch; an Idle handler still subscribed will find changes_recorded
            // null and send nothing.
            changes_recorded = null;
            tracker = null;
        }

        class ChangesRecorded
        {
            /// <summary>
            /// Stays null until a block deletion is seen, which lets SendModelUpdate leave
            /// removed_cdef_ids null.
            /// </summary>
            public HashSet<Guid> deleted_blocks = null;
            /// <summary>
            /// Layer events only set this flag; which objects they affect is worked out when the
            /// batch is sent.
            /// </summary>
            public bool any_layer_change;
            public HashSet<Guid> changed_objects = new HashSet<Guid>();
        }

        /// <summary>
        /// The first call opens a batch and subscribes OnIdle; later calls reuse it, so all events
        /// raised before the next idle go out as one update.
        /// </summary>
        ChangesRecorded RecordChanges()
        {
            CheckMainThread();
            if (changes_recorded == null)
            {
                RhinoApp.Idle += OnIdle;
                changes_recorded = new ChangesRecorded();
            }
            return changes_recorded;
        }

        void OnIdle(Object sender, EventArgs e)
        {
            // Unsubscribed first so it runs once per subscription; RecordChanges resubscribes for
            // a new batch and Triggering after a pause.
            RhinoApp.Idle -= OnIdle;
            CheckMainThread();
            lock (wait_lock)
            {
                // While a wait token is set, the batch is kept but not sent; since
                // changes_recorded stays non-null, RecordChanges won't resubscribe, so only
                // Triggering brings OnIdle back.
                if (wait_until_triggered_before_sending_more != null)
                    return;
            }
            VRSketchRhinoPlugin.ExecuteCapturingTracebacks(() =>
            {
                var rec = changes_recorded;
                // Cleared before sending so events raised during SendModelUpdate start a new batch
                // rather than being lost.
                changes_recorded = null;
                if (rec != null && tracker != null)
                {
                    // A closed connection ends tracking: handlers are detached and this batch is
                    // dropped.
                    if (tracker.ConnectionIsClosed == true)
                    {
                        StopChangeQueue();
                        return;
                    }
                    SendModelUpdate(rec);
                }
            });
        }


        /// <summary>
        /// Built from the current layer table on first use if no update has set it yet.
        /// </summary>
        public LayersInfo GetLayersInfo()
        {
            if (layers_info == null)
                layers_info = new LayersInfo(doc);
            return layers_info;
        }

        public class LayersInfo
        {
            /// <summary>
            /// Indexed by layer index; invalid or deleted layers stay false and are left out of
            /// index_mapping.
            /// </summary>
            readonly bool[] layers_visible;
            readonly Dictionary<Guid, int> index_mapping;

            public LayersInfo(RhinoDoc doc) : this(
                doc, layer => layer.IsVisible)
            {
            }

            private LayersInfo(RhinoDoc doc, Func<Layer, bool> check_visible)
            {
                int layer_count = doc.Layers.Count;
                layers_visible = new bool[layer_count];
                index_mapping = new Dictionary<Guid, int>();
                for (int i = 0; i < layer_count; i++)
                {
                    var layer = doc.Layers[i];
                    if (layer.IsValid && !layer.IsDeleted)
                    {
                        // RemapLayers supplies a different visibility test here.
                        layers_visible[i] = check_visible(layer);
                        index_mapping[layer.Id] = i;
                    }
                }
            }

            /// <summary>
            /// Lays the recorded visibility out by the current layer indices, matched by layer Id,
            /// and gives layers new since then their current visibility. If layer X was hidden at
            /// index 2 and is now visible at index 3, the result has false at 3, so comparing it
            /// with a fresh LayersInfo shows the change even though indices moved.
            /// </summary>
            public LayersInfo RemapLayers(RhinoDoc doc)
            {
                return new LayersInfo(doc, layer =>
                {
                    return index_mapping.TryGetValue(layer.Id, out var old_index)
                        ? LayerIndexIsVisible(old_index) : layer.IsVisible;
                });
            }

            /// <summary>
            /// Element-wise; arrays of different lengths compare unequal.
            /// </summary>
            public bool SameVisibilityList(LayersInfo other) =>
                layers_visible.SequenceEqual(other.layers_visible);

            /// <summary>
            /// An index outside the array counts as visible.
            /// </summary>
            private bool LayerIndexIsVisible(int layer_index) =>
                !(layer_index >= 0 && layer_index < layers_visible.Length) ||
                layers_visible[layer_index];

            /// <summary>
            /// Null, deleted or hidden objects never count as displaying, so a changed Guid with no
            /// findable object is treated as removed.
            /// </summary>
            public bool IsDisplaying(RhinoObject obj)
            {
                if (obj != null && !obj.IsDeleted && !obj.IsHidden)
                {
                    var layer_index = obj.Attributes.LayerIndex;
                    return LayerIndexIsVisible(layer_index);
                }
                return false;
            }
        }

        public class DiffEntities
        {
            // an entity_id is removed when we no longer know its GUID: in particular,
            // it's not needed any longer, or the object is now in a different cdef
            public List<int> removed_or_modified_entity_ids = new List<int>();
            // an entity is added when it's either modified, or appears for the first
            // time; in this case we add the RhinoObject
            public List<RhinoObject> new_or_modified = new List<RhinoObject>();
        }

        public class DiffModel
        {
            // for each cdef_id: the removed and the new or modified entities
            public Dictionary<int, DiffEntities> new_or_modified = new Dictionary<int, DiffEntities>();
            /// <summary>
            /// Null unless the batch held block deletions.
            /// </summary>
            public List<int> removed_cdef_ids;

            // special cdef_id: 0 for top-level objects
            public static DiffModel BuildInitialDiffModel()
            {
                var diff = new DiffModel();
                // The initial model holds a null entry under container 0, whereas diffs built by
                // SendModelUpdate hold only non-null DiffEntities.
                diff.new_or_modified[0] = null;
                return diff;
            }
        }

        /// <summary>
        /// Block deletions come first so objects in deleted definitions fail the cdef lookup below;
        /// the layer pass comes before the object loop because it adds Guids to
        /// rec.changed_objects.
        /// </summary>
        void SendModelUpdate(ChangesRecorded rec)
        {
            var diff = new DiffModel();

            if (rec.deleted_blocks != null)
            {
                diff.removed_cdef_ids = new List<int>();
                foreach (var guid in rec.deleted_blocks)
                {
                    // Only registered definitions produce a removed cdef id; the freed id can be
                    // handed out again later.
                    if (all_block_cdefs.Remove(guid, out var cdef_and_zero))
                        diff.removed_cdef_ids.Add(cdef_and_zero.id);
                }
            }

            LayersInfo prev_layers_info = null;

            // Creates a container's entry on first use, so unchanged containers are absent from
            // the diff.
            DiffEntities GetDiffEntities(int cdef_id)
            {
                if (!diff.new_or_modified.TryGetValue(cdef_id, out var diff_ent))
                {
                    diff_ent = new DiffEntities();
                    diff.new_or_modified.Add(cdef_id, diff_ent);
                }
                return diff_ent;
            }

            // Layers

            if (rec.any_layer_change && layers_info != null)
                prev_layers_info = layers_info.RemapLayers(doc);

            // A fresh snapshot is taken on every update, layer change or not, and becomes the
            // baseline for the next one.
            layers_info = new LayersInfo(doc);
            // Objects are rescanned only when some layer's visibility actually differs; layer
            // events that leave every visibility unchanged skip the scan.
            if (prev_layers_info != null && !prev_layers_info.SameVisibilityList(layers_info))
            {
                void CheckObjectsLayers(IEnumerable<RhinoObject> objs)
                {
                    foreach (var obj in objs)
                    {
                        // An object whose displayed state flips is queued as changed, so the loop
                        // below removes or re-adds it.
                        bool prev_vis = prev_layers_info.IsDisplaying(obj);
                        bool new_vis = layers_info.IsDisplaying(obj);
                        if (prev_vis != new_vis)
                            rec.changed_objects.Add(obj.Id);
                    }
                }
                // Covers top-level objects and objects inside each registered block definition.
                CheckObjectsLayers(UpdateDef.GetAllObjectsTopLevel(doc));
                foreach (var cont in GetAllInstanceDefinitions())
                    CheckObjectsLayers(UpdateDef.GetAllObjectsInInstanceDef(cont));
            }

            // Find the parent cdef of all changed objects, and fill
            // "diff = {instance_def_id_or_0: changed_sub_objects}"

            FindParentInstanceDef find = new FindParentInstanceDef(doc);

            foreach (Guid guid in rec.changed_objects)
            {
                // FindId can return null, for example for a deleted object; IsDisplaying then
                // returns false and the object is treated as removed.
                RhinoObject obj = doc.Objects.FindId(guid);
                if (!layers_info.IsDisplaying(obj))
                {
                    // The removal is reported under the container it was registered in, and only
                    // if it held a real id.
                    if (all_entities.Remove(guid, out var removed_ids))
                    {
                        if (removed_ids.id != 0)
                            GetDiffEntities(removed_ids.container_id)
                                .removed_or_modified_entity_ids.Add(removed_ids.id);
                    }
                    continue;
                }

                // Captured before anything changes, so UnregisterObj and the container check below
                // both see the old registration.
                bool previously_registered = all_entities.TryGetIds(guid, out var previous_ids);

                // Reports the old id as removed in the old container and clears
                // previously_registered so the check below does not report it again.
                void UnregisterObj()
                {
                    if (previously_registered)
                    {
                        all_entities.Remove(guid);
                        if (previous_ids.id != 0)
                            GetDiffEntities(previous_ids.container_id)
                                .removed_or_modified_entity_ids.Add(previous_ids.id);
                        previously_registered = false;
                    }
                }

                int local_cdef_id;
                switch (find.GetParent(obj,
                        out var instance_def_id_or_null_for_top_level))
                {
                    // Top-level object
                    case FindParentInstanceDef.EResult.TopLevel:
                        local_cdef_id = 0;
                        break;

                    // Sub-object of an InstanceDefinition: remap the parent into a cdef_id
                    // or unregister the object
                    case FindParentInstanceDef.EResult.InInstance:
                        // Objects in a definition that was never registered, or was just removed
                        // above, are dropped from tracking.
                        bool ok = TryGetComponentDefinition(
                            instance_def_id_or_null_for_top_level,
                            out local_cdef_id);
                        if (!ok)
                        {
                            UnregisterObj();
                            continue;
                        }
                        break;

                    // Any other parent result also unregisters the object and skips it.
                    default:
                        UnregisterObj();
                        continue;
                }

                var diff_ent = GetDiffEntities(local_cdef_id);

                // Same container with a real id: the old id goes into
                // removed_or_modified_entity_ids so it can be replaced; a container change reports
                // removal in the old container instead.
                if (previously_registered)
                {
                    // It's already registered: if it was in a different cdef,
                    // unregister it; otherwise report its previous entity id
                    // as modified.
                    if (previous_ids.container_id != local_cdef_id)
                    {
                        UnregisterObj();
                    }
                    else if (previous_ids.id != 0)
                    {
                        diff_ent.removed_or_modified_entity_ids.Add(previous_ids.id);
                    }
                }

                // Finally, add the object
                diff_ent.new_or_modified.Add(obj);
            }

            // Finally
            tracker.SendModelUpdates(diff);
        }

        ///////////////////////////////////////////////////////////////////////////
        ///   Rhino Event Handler   ///
        ///

        void OnAddOrUndeleteRhinoObject(Object sender, RhinoObjectEventArgs e) =>
            RecordChanges().changed_objects.Add(e.ObjectId);
        /// <summary>
        /// Deletions are queued like additions; since the object no longer displays,
        /// SendModelUpdate turns it into a removal.
        /// </summary>
        void OnDeleteRhinoObject(Object sender, RhinoObjectEventArgs e) =>
            RecordChanges().changed_objects.Add(e.ObjectId);

        void OnMaterialTableEvent(Object sender, MaterialTableEventArgs e)
        {
            // Only a change of the current material is ignored; any other material event opens a
            // batch, which triggers a SendModelUpdate on the next idle even if it holds nothing
            // else.
            if (e.EventType != MaterialTableEventType.Current)
                RecordChanges();
        }

        void OnInstanceDefinitionTableEvent(Object sender, InstanceDefinitionTableEventArgs e)
        {
            if (e.EventType == InstanceDefinitionTableEventType.Deleted)
            {
                // The Guid is read by index at event time and kept until SendModelUpdate removes
                // it from all_block_cdefs.
                var guid = doc.InstanceDefinitions[e.InstanceDefinitionIndex].Id;

                var rec = RecordChanges();
                if (rec.deleted_blocks == null)
                    rec.deleted_blocks = new HashSet<Guid>();
                rec.deleted_blocks.Add(guid);
            }
        }

        /// <summary>
        /// Any attribute change re-sends the object as modified.
        /// </summary>
        void OnModifyObjectAttributes(Object sender, RhinoModifyObjectAttributesEventArgs e) =>
            RecordChanges().changed_objects.Add(e.RhinoObject.Id);

        /// <summary>
        /// Only flags the batch; SendModelUpdate works out which objects are affected.
        /// </summary>
        void OnLayerTableEvent(Object sender, LayerTableEventArgs e) =>
            RecordChanges().any_layer_change = true;
    

        ///////////////////////////////////////////////////////////////////////////

        object wait_until_triggered_before_sending_more;
        /// <summary>
        /// Guards the wait token shared by WaitUntilTriggeredBeforeSendingMore, Triggering and
        /// OnIdle.
        /// </summary>
        object wait_lock = new object();

        /// <summary>
        /// Each call replaces any earlier token, so only the latest one can resume sending.
        /// </summary>
        public object WaitUntilTriggeredBeforeSendingMore()
        {
            lock (wait_lock) {
                wait_until_triggered_before_sending_more = new object();
                return wait_until_triggered_before_sending_more;
            }
        }

        public void Triggering(object wait)
        {
            lock (wait_lock) {
                // A stale token is ignored and the pause stays in place.
                if (wait_until_triggered_before_sending_more != wait)
                    return;
                wait_until_triggered_before_sending_more = null;
            }
            // Subscribed outside the lock; OnIdle then sends any batch held during the pause, or
            // does nothing if none is pending.
            RhinoApp.Idle += OnIdle;
        }
    }
}
