// Stand-in for the Unity render pipelines: volumes, volume profiles and the HD pipeline's fog (values only).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>One setting of a volume component.</summary>
    public class VolumeParameter<T>
    {
        public T value;

        public VolumeParameter(T value)
        {
            this.value = value;
        }
    }

    /// <summary>A float setting with a minimum, which its starting value keeps to.</summary>
    public class MinFloatParameter : VolumeParameter<float>
    {
        public MinFloatParameter(float value, float min) : base(value < min ? min : value)
        {
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    /// <summary>A set of volume components, at most one of each type.</summary>
    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
            {
                if (c is T found)
                {
                    component = found;
                    return true;
                }
            }
            component = null;
            return false;
        }

        /// <summary>Adds a component of the type (an error when one is already there).</summary>
        public T Add<T>() where T : VolumeComponent
        {
            if (TryGet(out T _)) throw new System.InvalidOperationException("Component already exists in the volume");
            T added = CreateInstance<T>();
            components.Add(added);
            return added;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class Fog : VolumeComponent
    {
        /// <summary>How far light travels in the fog before it is scattered: longer is thinner.</summary>
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public float meanFreePath;
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters { meanFreePath = 1f };
    }
}
