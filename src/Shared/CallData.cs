namespace Entities.CallCenter.Classes
{
    public enum CallDirection
    {
        Unknown,
        Inbound,
        Outbound
    }

    /// <summary>
    /// One call as handed to OnNotify.
    /// </summary>
    public class CallData
    {
        public string PhoneNumber { get; set; }
        public string CallerName { get; set; }
        public CallDirection CallDirection { get; set; }
    }
}
