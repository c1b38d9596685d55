// Stand-in for Unity's mesh rendering: Mesh, MeshFilter and the Renderer family with world bounds.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Bounds bounds { get; set; }

        // Setting vertices refits the bounds to them.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            Bounds b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        // The world box around the renderer's mesh, through its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? base.bounds : mesh.bounds.Through(transform.localToWorldMatrix);
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _localBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // Relative to the root bone; the mesh's own bounds until set.
        public Bounds localBounds
        {
            get => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds());
            set => _localBounds = value;
        }

        public override Bounds bounds
        {
            get
            {
                Transform anchor = rootBone != null ? rootBone : transform;
                return localBounds.Through(anchor.localToWorldMatrix);
            }
        }
    }
}
