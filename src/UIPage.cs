/*
 * Names the screens of a find, connect and firmware update sequence, including TRYAGAIN failure
 * pages; values run 0 to 10.
 */
namespace ValdaRo
{
    public enum UIPage
    {
        FIND_SPEAKER,
        FINDING_SPEAKER,
        NO_SPEAKER_FOUND_TRYAGAIN,
        CONNECT_TO_SPEAKER,
        CONNECTING_TO_SPEAKER,
        CONNECT_TO_SPEAKER_ERROR_TRYAGAIN,
        UPDATE_FIRMWARE,
        DOWNLOADING_FIRMWARE,
        UPDATING_FIRMWARE,
        UPLOAD_FAILED_TRYAGAIN,
        UPLOAD_COMPLETE
    }
}
