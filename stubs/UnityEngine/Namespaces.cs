// Stand-ins for the Unity namespaces that the mod imports beside UnityEngine (not rebuilt).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.Events
{
    /// <summary>A listener object, so that RemoveListener finds the same one it was given.</summary>
    public sealed class UnityAction<T0, T1, T2>(Action<T0, T1, T2> action)
    {
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => action(arg0, arg1, arg2);
        public static implicit operator UnityAction<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
    }
}
