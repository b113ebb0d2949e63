/*
 * A data contract whose aaData field carries table rows, one object array per row.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PokerGameServer
{

[DataContract]
    public class DataTableJsonResponseObject
    {
        [DataMember]
        public List<object[]> aaData;
    }
}
