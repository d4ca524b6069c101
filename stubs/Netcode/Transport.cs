// Stand-in for Unity Netcode's transport package: the transport component the game's network manager carries.
namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// The game's transport component. Nothing here reads it: named messages travel through
    /// NetworkManager.MessageTransport.
    /// </summary>
    public class UnityTransport : UnityEngine.MonoBehaviour
    {
    }
}
