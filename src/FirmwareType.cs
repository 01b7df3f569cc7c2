/*
 * Declares what each firmware image kind provides: validity and kind checks, version lookup in raw
 * bytes, page addressing and write frame type.
 */
namespace ValdaRo
{
    public interface FirmwareType
    {
        byte[] VersionNeedle { get; }
        bool IsValid();
        bool IsMain();
        bool IsLowLatency();
        FirmwareVersion GetVersionFromHaystack(byte[] haystack, int position);
        uint CalculatePageAddress(uint pageNum);
        UARTFrameType GetFrameTypeForWrite(uint pageNum);
    }
}
