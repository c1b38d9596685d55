// Stand-in for UnityEngine.LODGroup and LOD: levels of detail with their screen heights, copied in and out.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public float size { get; set; } = 1f;

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            _lods = (LOD[])lods.Clone();
        }
    }
}
