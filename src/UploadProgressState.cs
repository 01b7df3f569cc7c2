/*
 * Names upload phases; Erasing is listed last, so its value is 5.
 */
namespace ValdaRo
{
    public enum UploadProgressState
    {
        Pending,
        Uploading,
        Validating,
        Success,
        Error,
        Erasing
    }
}
