namespace MusicShareClient.Model
{
    /// <summary>
    /// A provider of the zone's share list.
    /// </summary>
    public interface IUPnPZoneProvider
    {
    }
}
