/*
 * Pairs a local source path with a destination path relative to the repository root;
 * Control.PushFile uploads the first to the second, and the parameterless constructor leaves both
 * null.
 */
namespace ServerDeployer.FTP
{
    public class UploadFile
    {
        public string destinationFilename
        {
            get;
            set;
        }
        public string sourceFilename
        {
            get;
            set;
        }

        public UploadFile() { }
        public UploadFile(string destFilename, string srcFilename)
        {
            destinationFilename = destFilename;
            sourceFilename = srcFilename;
        }
    }
}
