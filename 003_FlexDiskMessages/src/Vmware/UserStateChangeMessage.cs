using System;

namespace FlexDiskMessages.Vmware
{
    /// <summary>
    /// A user's logon (Connected) or logoff, or a machine-level event, as the notifier in the guest
    /// reports it.
    /// </summary>
    public class UserStateChangeMessage
    {
        public bool Connected { get; set; }
        public bool InsideGuestSourced { get; set; }
        public string UserSid { get; set; }
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public string HostName { get; set; }
        public DateTime EventTime { get; set; }
        public string MachineId { get; set; }
        public string VcServerName { get; set; }
        public bool MachineLevel { get; set; }
    }
}
