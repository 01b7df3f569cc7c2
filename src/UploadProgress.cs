/*
 * A progress report passed to callbacks and returned as the result; new instances start Pending at
 * 0.
 */
namespace ValdaRo
{
    public class UploadProgress
    {
        public UploadProgressState State;
        public double PercentageComplete;
        public UARTFrameType WriteAckType;

        public UploadProgress()
        {
            State = UploadProgressState.Pending;
            PercentageComplete = 0;
        }
    }
}
