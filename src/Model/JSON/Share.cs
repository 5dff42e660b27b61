/*
 * Holds one share entry in the zone database JSON; property names match its keys, and
 * JavaScriptSerializer fills a list of these in ShareListManager. Compare treats two shares as the
 * same only when all four fields are equal, using case-sensitive string equality.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace MusicShareClient.Model.JSON
{
    [DataContract]
    public class Share
    {
        [DataMember]
// ReSharper disable InconsistentNaming
        public string uri { get; set; }

        [DataMember]
        public string title { get; set; }

        [DataMember]
        public string userName { get; set; }

        [DataMember]
        public string password { get; set; }
// ReSharper restore InconsistentNaming

        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        public bool Compare(INorlaNorSharable sharable)
        {
            var share = sharable.ShareInfo();
            return (share.userName == userName &&
                    share.password == password &&
                    share.uri == uri &&
                    share.title == title);
        }
    }
}
