// Stand-in for the render pipeline's helpers the mod calls (UnityEngine.Rendering.HighDefinition):
// HDMaterial.ValidateMaterial and the camera's extra data component. Nothing is drawn here, so a
// material is always valid and the camera data holds no render settings to carry over.
namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => material != null;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public void CopyTo(HDAdditionalCameraData data)
        {
        }
    }
}
