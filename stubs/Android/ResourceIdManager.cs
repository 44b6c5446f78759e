// Stand-in for Android's Android.Runtime.ResourceIdManager: on Android it renumbers the resource ids
// of the app's libraries at start; here there are no libraries' resources to renumber.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
