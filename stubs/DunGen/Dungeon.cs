// Stand-in for DunGen (the interior generator): the generated interior, a plain holder.
namespace DunGen
{
    /// <summary>A generated interior. The stand-in game builds none; the type only gives the namespace a member.</summary>
    public class Dungeon : UnityEngine.MonoBehaviour
    {
    }
}
