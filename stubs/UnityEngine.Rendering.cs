/*
 * Stand-in for Unity's rendering API, the HD render pipeline's camera data (UnityEngine.Rendering,
 * UnityEngine.Rendering.HighDefinition) and Unity.Collections' NativeArray; not a rebuild. No
 * renderer exists: a camera's frame ends without drawing, leaving its target as it was.
 */
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void EndCameraRendering(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }

    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] data;
        public bool hasError => data == null;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct => new Unity.Collections.NativeArray<T>((T[])(object)data);
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Copies the texture at once and reports on the same call.</summary>
        public static void Request(Texture source, int mipIndex, TextureFormat format, Action<AsyncGPUReadbackRequest> callback) =>
            callback(new AsyncGPUReadbackRequest { data = (Color32[])source.pixels.Clone() });
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField { Postprocess = 15, CustomPass = 6 }

    public sealed class FrameSettings
    {
        private readonly bool[] enabled = new bool[128];
        public void SetEnabled(FrameSettingsField field, bool value) => enabled[(int)field] = value;
        public bool IsEnabled(FrameSettingsField field) => enabled[(int)field];
    }

    public sealed class BitArray128
    {
        private readonly bool[] bits = new bool[128];
        public bool this[uint index] { get => bits[index]; set => bits[index] = value; }
    }

    public sealed class FrameSettingsOverrideMask
    {
        public BitArray128 mask = new BitArray128();
    }

    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
        public int volumeLayerMask;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings = new FrameSettings();
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask = new FrameSettingsOverrideMask();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>A view over a managed array: writes go to the array that backs it.</summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void CopyFrom(T[] source) => Array.Copy(source, items, items.Length);
    }
}
