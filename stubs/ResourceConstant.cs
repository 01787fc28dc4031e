// Stand-in for the resource designer that the .NET for Android build generates from
// src/Resources: the constants of the app's layouts and view ids.
namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public static class Id
        {
            public const int cancelScan = 0x7f080000;
            public const int loadProgress = 0x7f080001;
            public const int preview = 0x7f080002;
            public const int webView = 0x7f080003;
        }

        public static class Layout
        {
            public const int activity_barcode_scan = 0x7f0b0000;
            public const int activity_main = 0x7f0b0001;
        }
    }
}
