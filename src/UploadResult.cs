/*
 * Combines the main and low-latency outcomes; a part succeeds when its state is Success or it was
 * never attempted.
 */
namespace ValdaRo
{
    public class UploadResult
    {
        public UploadProgress MainUploadResult;
        public UploadProgress LowLatencyResult;
        public bool IsSuccess
        {
            get => _IsSuccess(MainUploadResult) && _IsSuccess(LowLatencyResult);
        }

        private bool _IsSuccess (UploadProgress r)
        {
            return r == null || r.State == UploadProgressState.Success;
            
        }
    }
}
