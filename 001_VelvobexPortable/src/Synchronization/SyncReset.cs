/*
 * Request payload that SyncCommunicator.GetResetState posts: run info, the tables concerned and
 * the last logged-in user. Null members are left out of the output.
 */
using System;
using System.Runtime.Serialization;

namespace Velvobex.Portable.Synchronization
{
    [DataContract(Namespace = "")]
    public class SyncReset
    {
        [DataMember(EmitDefaultValue = false)]
        public SyncInfo Info { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SyncResetData[] Tables { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Guid? LastLoggedInUserId { get; set; }
    }
}
