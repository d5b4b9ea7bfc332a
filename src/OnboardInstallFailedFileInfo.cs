/*
 * Pairs a file name with the error message recorded for it.
 */
namespace LorbeVan
{
    public class OnboardInstallFailedFileInfo
    {
        public string FileName { get; set; }
        public string ErrorMsg { get; set; }
    }
}
