/*
 * Carries one record's data string and partition key for a put request.
 */
namespace IXVEVO.Analytics.Helpers.WebEmitter
{
    internal class KinesisPutRecordRequest
    {
        public string Data { get; set; }
        public string PartitionKey { get; set; }
    }
}
