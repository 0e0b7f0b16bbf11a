using Rhino.Display;
using Rhino.Render;

namespace VRSketchRhino
{
    /// A material as the VR app gets it (material_def), with what UpdateTracker keeps beside it
    /// to see whether it changed and where it stands in the list sent.
    public class QMatDefinition
    {
        public class MaterialDef
        {
            public string name;
            public string display_name;
            public float[] color;           // r, g, b, alpha
            public int[] texture_size;      // width, height; null when not textured

            public void SetTextured(int width, int height) => texture_size = new[] { width, height };

            public void SetColorAndAlpha(Color4f base_color, float alpha) =>
                color = new[] { base_color.R, base_color.G, base_color.B, alpha };
        }

        public readonly MaterialDef material_def;
        public uint _render_hash;
        public RenderTexture _pending_rtex;         // texture whose pixels are still to be sent
        public int? _texture_channel_id;
        public int _mat_id;                         // index in the list of materials sent

        public QMatDefinition(string name, string display_name)
        {
            material_def = new MaterialDef { name = name, display_name = display_name };
        }
    }
}
