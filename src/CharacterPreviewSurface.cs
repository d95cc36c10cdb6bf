/*
 * Renders a dedicated camera into an offscreen target and turns each finished frame into a
 * transparent preview texture. OnCameraRendered flags a finished frame from the render pipeline's
 * end-of-camera event; Draw then copies it back, asynchronously when supported or with a blocking
 * ReadPixels otherwise, and Upload writes it into composite. Draw is meant to be called every
 * frame, and its dirty flag switches the camera on or off. Dispose unhooks the event and leaves
 * the target to OnReadback while a readback is pending.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalCharacterSelect;

internal sealed class CharacterPreviewSurface
{
    internal static readonly Color ClearColor = new(1f, 0f, 1f, 0f);
    private const int Width = 1090, Height = 400;
    private readonly Camera camera;
    private readonly RenderTexture target;
    private readonly Texture2D composite;
    /// <summary>
    /// useAsync begins as the platform capability and is switched off after a failed readback.
    /// </summary>
    private bool frameReady, readbackPending, disposed, useAsync = SystemInfo.supportsAsyncGPUReadback;

    internal CharacterPreviewSurface(Camera camera)
    {
        this.camera = camera;
        target = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32)
        {
            name = "Character Select Camera Target"
        };
        composite = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
        {
            name = "Character Select Transparent Preview",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        // Zero-filled so that the preview shows fully transparent until the first frame arrives.
        composite.GetRawTextureData<Color32>().CopyFrom(new Color32[Width * Height]);
        composite.Apply(false);
        camera.targetTexture = target;
        camera.aspect = (float)Width / Height;
        RenderPipelineManager.endCameraRendering += OnCameraRendered;
    }

    internal Texture Draw(bool dirty)
    {
        // At most one readback is in flight, and clearing frameReady stops the same frame from
        // being read twice.
        if (frameReady && !readbackPending)
        {
            frameReady = false;
            if (useAsync)
            {
                readbackPending = true;
                AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, OnReadback);
            }
            else
            {
                var active = RenderTexture.active;
                try
                {
                    RenderTexture.active = target;
                    composite.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
                }
                finally
                {
                    // Restores the previous active render texture even if ReadPixels throws.
                    RenderTexture.active = active;
                }
                Upload(composite.GetRawTextureData<Color32>());
            }
        }
        // composite may still hold an older frame while a readback is pending.
        camera.enabled = dirty;
        return composite;
    }

    private void OnCameraRendered(ScriptableRenderContext context, Camera rendered)
    {
        if (rendered == camera) frameReady = true;
    }

    private void OnReadback(AsyncGPUReadbackRequest request)
    {
        readbackPending = false;
        // Dispose skipped releasing the target during the readback, so it is released here.
        if (disposed) { ReleaseTarget(); return; }
        // On error, later frames use ReadPixels, and frameReady lets the next Draw retry at once.
        if (request.hasError) { useAsync = false; frameReady = true; return; }
        Upload(request.GetData<Color32>());
    }

    private void Upload(Unity.Collections.NativeArray<Color32> source)
    {
        // The first pixel of the last row is the reference. When it has zero alpha and sampling
        // finds visible alpha, the rendered alpha is copied as is. Otherwise, pixels within 4 of
        // the reference in each of r, g and b become fully transparent and the rest become opaque:
        // a reference of (255,0,255) clears (252,3,254).
        var expected = source[Width * (Height - 1)];
        var destination = composite.GetRawTextureData<Color32>();
        var textureAlpha = expected.a == 0 && HasVisibleAlpha(source);
        for (var i = 0; i < destination.Length; i++)
        {
            var p = source[i];
            if (textureAlpha) { destination[i] = p; continue; }
            var transparent = Mathf.Abs(p.r - expected.r) <= 4 &&
                              Mathf.Abs(p.g - expected.g) <= 4 &&
                              Mathf.Abs(p.b - expected.b) <= 4;
            p.a = 255; destination[i] = transparent ? default : p;
        }
        composite.Apply(false);
    }

    private static bool HasVisibleAlpha(Unity.Collections.NativeArray<Color32> source)
    {
        // Samples every 16th pixel in both directions, 69 by 25 points, and counts alpha above 16
        // as visible.
        for (var y = 0; y < Height; y += 16)
            for (var x = 0; x < Width; x += 16)
                if (source[y * Width + x].a > 16) return true;
        return false;
    }

    internal void Dispose()
    {
        disposed = true;
        RenderPipelineManager.endCameraRendering -= OnCameraRendered;
        camera.enabled = false;
        camera.targetTexture = null;
        Object.Destroy(composite);
        // A pending readback still reads from target, so release waits for OnReadback.
        if (!readbackPending) ReleaseTarget();
    }

    private void ReleaseTarget()
    {
        target.Release();
        Object.Destroy(target);
    }
}
