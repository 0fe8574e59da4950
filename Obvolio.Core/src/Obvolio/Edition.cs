using System;
using System.IO;

namespace Obvolio
{
    /// <summary>
    /// The edition this build is: its name, version and the features it offers.
    /// </summary>
    public static class Edition
    {
        public static string ApplicationName => "Obvolio";
        public static string CompanyName => "Obvolio";
        public static string EditionName => "Full";
        public static string DisplayVersion => "4.0";

        /// <summary>
        /// A plain integer in text form; settings written by older builds are migrated by comparing
        /// against it.
        /// </summary>
        public static string BuildNumber => "3210";

        /// <summary>
        /// The trailing dot-separated field is the build number.
        /// </summary>
        public static string FullVersion => DisplayVersion + "." + BuildNumber;

        public static string CopyrightMessage => "Copyright (C) " + ApplicationName;

        /// <summary>
        /// The folder for the user's songs, racks and recordings (named even while the documents
        /// folder doesn't exist yet; it is created when first written to).
        /// </summary>
        public static string UserFolder => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments, System.Environment.SpecialFolderOption.DoNotVerify), ApplicationName);

        /// <summary>
        /// This build carries no branding bundle.
        /// </summary>
        public static Branding Branding => null;

        /// <summary>
        /// True if this build offers the feature. This build offers every feature it knows.
        /// </summary>
        public static bool Has(Feature feature)
        {
            return Enum.IsDefined(typeof(Feature), feature);
        }
    }
}
