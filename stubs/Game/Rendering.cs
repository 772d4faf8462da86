// Stand-in for the engine's renderers, meshes and lights: plain data holders, nothing is drawn.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }

    public enum LightType { Spot, Directional, Point, Area }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    }

    /// <summary>
    /// This is empty in this stub, and Mesh and LODGroup below are empty too, unlike Unity, where
    /// SkinnedMeshRenderer carries a shared mesh and bones, Mesh holds vertices and triangles, and
    /// LODGroup holds LOD levels.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer { }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class LODGroup : Component { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
