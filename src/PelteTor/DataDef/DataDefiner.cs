/*
 * Builds the storage path of a data package from the root folder, a folder or day folder, and the
 * sample, method and injection time.
 */
namespace PelteTor.DataDef
{
    /// <summary>
    /// Where data packages are stored.
    /// </summary>
    public static class DataDefiner
    {
        /// <summary>
        /// {root}/Data/{folder, or the injection date}/{sample_}{method_}{yyyyMMdd_HHmmss}.data
        /// </summary>
        public static string GetDataPath(DateTime injectTime, string folder, string sample, string method)
        {
            // Empty or null sample and method parts are skipped, so no stray underscores appear;
            // with both empty the name is only the timestamp.
            var name = string.Concat(new[] { sample, method }.Where(s => !string.IsNullOrEmpty(s)).Select(s => s + "_"))
                + injectTime.ToString("yyyyMMdd_HHmmss") + ".data";
            // Without a folder, packages are grouped by injection day.
            var dir = string.IsNullOrEmpty(folder) ? injectTime.ToString("yyyy-MM-dd") : folder;
            return $"{Common.mConfig.GetRootPath()}/Data/{dir}/{name}";
        }
    }
}
