/*
 * Result types returned by the API methods: spiApiResponse carries a pass/fail flag, a message and
 * a value, while SdResponse and apiResponseDetails carry a status and raw response bytes.
 */
namespace AlgoApi
{
    public enum spiApiResponseStatus
    {
        Success,
    }

    public class SdResponse
    {
        public spiApiResponseStatus Status { get; set; }

        public byte[] ResponseData { get; set; }

        public long ResponseTimeMs { get; set; }
    }

    public class apiResponseDetails
    {
        public spiApiResponseStatus Status { get; set; }

        public byte[] ResponseData { get; set; }
    }

    public class spiApiResponse
    {
        public bool Fail { get; set; }

        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }
}
