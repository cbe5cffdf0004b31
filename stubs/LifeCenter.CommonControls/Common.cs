// Stand-in for the host application's shared control state (LifeCenter.CommonControls.Common):
// the flag that the host sets when it has no camera.
namespace LifeCenter.CommonControls
{
    public static class Common
    {
        public static bool IsNoCamAvailable { get; set; }
    }
}
