// Stand-in for the Unity engine's renderers, meshes and lights: they draw nothing, but keep what
// is set and report their bounds.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Material : Object
    {
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();

        protected virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;

        // The mesh's own bounds carried through the transform, as a world box around its corners.
        public Bounds bounds
        {
            get
            {
                var mesh = Shape;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(b.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        protected override Mesh Shape => sharedMesh;

        // The pose now is the rest pose, so the bake is the shared mesh, scaled when asked.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var b = sharedMesh.bounds;
            var s = useScale ? transform.lossyScale : Vector3.one;
            mesh.bounds = new Bounds(Vector3.Scale(b.center, s), Vector3.Scale(b.size, s));
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }
}
