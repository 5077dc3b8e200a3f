/*
 * A fixed switch read by the analysis run; while it is false, file assets are uploaded.
 */
namespace Brironix.ERPAnalyser.GUI
{
    static class AssetUploads
    {
        public static bool AreDisabled => false;
    }
}
