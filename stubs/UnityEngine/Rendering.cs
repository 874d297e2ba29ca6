// Stand-in for Unity (rendering and animation data): Renderer, Material, MeshFilter, Light, Camera and Animator as plain data holders; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get; set; } = new Material[0];

    }

    public class MeshFilter : Component
    {
    }

    public class Material : Object
    {
        private Material()
        {
        }

        public Material(Material source)
        {
            // Only the name and colour are copied, while Unity's copy also takes the shader and
            // every other property.
            name = source.name;
            color = source.color;
        }

        public Color color { get; set; } = Color.white;
    }

    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
    }

    public enum AnimatorControllerParameterType
    {
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";

        public AnimatorControllerParameterType type { get; set; }
    }

    // The animator knows the parameters that have been set on it; no state machine runs, so a trigger stays set.
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, AnimatorControllerParameter> m_Parameters = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();

        public AnimatorCullingMode cullingMode { get; set; }

        public bool isInitialized => gameObject.activeInHierarchy;

        public AnimatorControllerParameter[] parameters => new List<AnimatorControllerParameter>(m_Parameters.Values).ToArray();

        /// <summary>
        /// Setting a name the animator doesn't have adds it as a new parameter here. In Unity the
        /// controller fixes the parameter list, and an unknown name is ignored with a warning.
        /// </summary>
        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            if (!m_Parameters.ContainsKey(name))
            {
                m_Parameters[name] = new AnimatorControllerParameter { name = name, type = type };
            }
            m_Values[name] = value;
        }

        private float Get(string name) => m_Values.TryGetValue(name, out float v) ? v : 0f;

        public bool GetBool(string name) => Get(name) != 0f;

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);

        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);
    }
}
