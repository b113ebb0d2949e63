/*
 * Pairs a skin id with a decimal ratio, serialized as a data contract with IdSkin first.
 */
using System.Runtime.Serialization;

namespace PokerGameServer
{
    [DataContract]
    public class Provider
    {
        [DataMember(Order = 1)]
        public int IdSkin { get; set; }
        [DataMember(Order = 2)]
        public decimal Ratio { get; set; }
    }
}
