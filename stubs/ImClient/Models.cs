// Stand-in for the ImController client's message models (Evritra.Modern.ImController.ImClient.Models):
// the request, response and event envelopes that the host and the plug-in exchange as XML.
namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string Contract { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
    }

    public class BrokerResponseTask
    {
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public int KeepAliveMinutes { get; set; }
        public ContractResponse ContractResponse { get; set; }
        public FailureData Error { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class ResponseData
    {
        public string DataType { get; set; }
        public string Data { get; set; }
    }

    public class FailureData
    {
        public string ResultDescription { get; set; }
    }

    public class EventReaction
    {
        public string Monitor { get; set; }
        public string Trigger { get; set; }
        public string Parameter { get; set; }
    }

    public class EventResponse
    {
        public int KeepAliveMinutes { get; set; }
        public string Data { get; set; }
    }
}
