/*
 * Translation ids that the paired devices show on the panel.
 */
namespace SOLNOTEC.SDK.Bridge
{
    /// <summary>
    /// Translation ids.
    /// </summary>
    public static class Translations
    {
        /// <summary>Label of a device's own panel page</summary>
        public const string ui = "ui";
    }
}
