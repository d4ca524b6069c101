// Stand-in for the Unity engine: the serialization attribute namespace (UnityEngine.Serialization).
using System;

namespace UnityEngine.Serialization
{
    /// <summary>Names a field's former name, so old saved data still fills it.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}
