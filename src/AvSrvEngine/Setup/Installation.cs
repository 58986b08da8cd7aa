using System;
using System.IO;

namespace Setup
{
    public static class LabelSetup
    {
        public const string LabelName = "Security";

        public static string LabelNameNoSpace
        {
            get { return LabelName.Replace(" ", ""); }
        }
    }

    /// <summary>
    /// Where the service keeps its data: the ProgramData folder (the environment variable, else the
    /// common application data folder) plus the product label.
    /// </summary>
    public static class Installation
    {
        public static readonly string AppData = CreateAppData();

        public static readonly string DatabasePath = Path.Combine(AppData, "Database");

        private static string CreateAppData()
        {
            var programData = Environment.GetEnvironmentVariable("ProgramData");
            if (string.IsNullOrEmpty(programData))
                programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            var appData = Path.Combine(programData, LabelSetup.LabelNameNoSpace);
            Directory.CreateDirectory(appData);
            return appData;
        }
    }
}
