/*
 * Stand-in for the cakeslice outline effect (it can't be had here): only the two members the
 * shelf sets, with no drawing.
 */
namespace cakeslice
{
    public class Outline : UnityEngine.MonoBehaviour
    {
        public UnityEngine.MeshRenderer meshRenderer;
        public UnityEngine.MeshFilter meshFilter;
    }
}
