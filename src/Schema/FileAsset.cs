namespace Brironix.ERPAnalyser.Schema
{
    /// <summary>
    /// A file that goes up with the report. CloudFilename is empty until the file is uploaded.
    /// </summary>
    public class FileAsset
    {
        public string LocalFilePath { get; set; }
        public string CloudFolder { get; set; }
        public string CloudFilename { get; set; }
    }
}
