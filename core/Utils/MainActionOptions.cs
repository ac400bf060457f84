/*
 * Names the main download actions that a caller can choose between.
 */
namespace VD.Core.Utils
{
    public enum MainActionOptions
    {
        DOWNLOAD,
        DOWNLOAD_PLAYLIST,
        FLASH_DOWNLOAD
    }
}
