// Stand-in for the Unity engine: audio sources and clips (values only, nothing is heard).
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public sealed class AudioClip : Object
    {
    }

    /// <summary>Holds its clip and settings; Play marks it playing, PlayOneShot leaves no trace.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public float pitch { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }
    }
}
