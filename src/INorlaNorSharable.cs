using MusicShareClient.Model.JSON;

namespace MusicShareClient
{
    /// <summary>
    /// A share that can be listed on the zone: its JSON form and where it lives.
    /// </summary>
    public interface INorlaNorSharable
    {
        string LocalPath { get; }
        string NetworkPath { get; }
        string MachineName { get; }

        Share ShareInfo();
        dynamic ShareInfoJson();
        bool updateJsonShare(dynamic jsonObj);
        bool Compare(Share share);
    }
}
