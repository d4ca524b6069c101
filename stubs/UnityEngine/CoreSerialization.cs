// Stand-in for the Unity engine: the serialization attribute namespace (UnityEngine.Serialization).
using System;

namespace UnityEngine.Serialization
{
    /// <summary>Names a field's former name. Nothing uses it; the type only gives the namespace a member.</summary>
    public class FormerlySerializedAsAttribute : Attribute
    {
    }
}
