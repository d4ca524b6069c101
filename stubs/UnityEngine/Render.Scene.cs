// Stand-in for the Unity engine: lights, cameras and animators (values only: nothing lit, drawn or animated).
namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Point
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;
    }

    public class Camera : Behaviour
    {
    }

    /// <summary>Holds the state it is told to go to and its speed; nothing plays.</summary>
    public class Animator : Behaviour
    {
        private string state;

        public float speed { get; set; } = 1f;

        /// <summary>Goes to the state (the transition itself is not played).</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            state = stateName;
        }
    }
}
