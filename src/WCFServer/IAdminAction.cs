using System.ServiceModel;

namespace MusicShareClient.WCFServer
{
    /// <summary>
    /// What the elevated copy of the program does for the client: the Windows share work.
    /// </summary>
    [ServiceContract]
    public interface IAdminAction
    {
        [OperationContract]
        bool CreateShare(string shareName, string path);

        [OperationContract]
        bool IsShareNameAlreadyUsed(string shareName);

        [OperationContract]
        void RemoveShare(string networkPath);

        [OperationContract]
        bool IsReallyAdmin();
    }
}
