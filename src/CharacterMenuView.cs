/*
 * Shows the character carousel and short notices on one screen-space overlay canvas that is built
 * on first use. ShowMenu fills the title, prompt and arrows for the wrapped choice and takes its
 * picture from CharacterPreviewStage. The stage places 3D figures of the choices far from the
 * world origin, where only its own camera sees them, and returns what CharacterPreviewSurface
 * draws. Figures are cached by id and built lazily, at most one per Draw call. ShowNotice and Hide
 * tear the stage down through ClearPreview, so the next menu rebuilds it, and
 * CharacterSelectorFade darkens the screen edges over the previews.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace LethalCharacterSelect;

internal sealed class CharacterMenuView
{
    private static readonly Vector2 Center = new(0.5f, 0.5f);
    private static readonly Color Backdrop = new(0f, 0f, 0f, 0.76f);
    private GameObject canvas, leftArrow, rightArrow;
    private RectTransform menu, toast;
    private RawImage preview;
    private TMP_Text title, confirm, notice;
    /// <summary>
    /// Owns every preview object; it is torn down by Hide or ShowNotice and rebuilt on the next
    /// Draw.
    /// </summary>
    private readonly CharacterPreviewStage stage = new();

    internal void ShowMenu(PlayerControllerB player, CharacterChoice[] choices, int position, int category, bool checkAvailability)
    {
        EnsureCanvas();
        ApplyGameFont(player);
        // Any position is wrapped, so -1 with 4 choices selects index 3.
        CharacterChoice choice = choices[CarouselIndex.Wrap(position, choices.Length)];
        // A negative category or checkAvailability false skips the check; a reason from
        // CharacterChange replaces the prompt at 30 instead of 58 points.
        string problem = checkAvailability && category >= 0 ? CharacterChange.Unavailable(player,
            CharacterSelection.Active(player), choice.Provider) : null;
        title.text = choice.Name;
        confirm.text = problem ?? "ENTER / E";
        confirm.fontSize = problem == null ? 58 : 30f;
        leftArrow.SetActive(choices.Length > 1);
        rightArrow.SetActive(choices.Length > 1);
        // Each call moves the turntable one step toward position, so the title changes at once
        // while the figures glide.
        preview.texture = stage.Draw(player, choices, position);
        toast.gameObject.SetActive(false);
        menu.gameObject.SetActive(true);
        canvas.SetActive(true);
    }

    internal void ShowNotice(string text)
    {
        EnsureCanvas();
        ApplyGameFont(CharacterMenu.LocalPlayer);
        // The stage only holds objects while the menu is shown, so it is released only then.
        if(menu.gameObject.activeSelf)
            ClearPreview();
        menu.gameObject.SetActive(false);
        notice.text = text;
        toast.gameObject.SetActive(true);
        canvas.SetActive(true);
    }

    internal void Hide()
    {
        if(canvas == null)
            return;
        ClearPreview();
        menu.gameObject.SetActive(false);
        canvas.SetActive(false);
    }

    private void ClearPreview()
    {
        // Detached before Dispose so the RawImage no longer points at the texture the stage handed
        // out.
        preview.texture = null;
        stage.Dispose();
    }

    private void EnsureCanvas()
    {
        if (canvas != null)
            return;

        // Builds the whole hierarchy once: the full-screen menu with its preview frame, fade and
        // chrome, and the notice bar at the top.
        canvas = new GameObject("Lethal Character Select UI", typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));
        var overlay = canvas.GetComponent<Canvas>();
        overlay.renderMode = RenderMode.ScreenSpaceOverlay;
        overlay.sortingOrder = 500;
        var scaler = canvas.GetComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f,1080f);
        // Authored at 1920x1080; Expand keeps the whole reference area on screen at other aspect
        // ratios.
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        RectTransform root = (RectTransform)canvas.transform;

        menu = CreateRect(root,"Character carousel",Center,Vector2.zero,Vector2.zero);
        menu.anchorMin = Vector2.zero;
        menu.anchorMax = Vector2.one;
        Fill(menu,Backdrop);

        var layout = CreateRect(menu,"Selector layout",Center,Vector2.zero,new Vector2(1920f,1080f));
        var previewFrame = CreateRect(layout,"Frame",Center,new Vector2(0f,52f),new Vector2(1700f,870f));
        var previewArea = CreateRect(previewFrame,"Character previews",Center,new Vector2(0f,7f),new Vector2(1690f,620f));
        preview = previewArea.gameObject.AddComponent<RawImage>();
        preview.raycastTarget = false;

        var fade = CreateRect(menu,"Screen edge fade",Center,Vector2.zero,Vector2.zero);
        fade.anchorMin = Vector2.zero;
        fade.anchorMax = Vector2.one;
        // Made the last child now so it draws over the preview, while the chrome added next still
        // draws over the fade.
        fade.SetAsLastSibling();
        fade.gameObject.AddComponent<CharacterSelectorFade>().raycastTarget = false;

        var chrome = CreateRect(menu,"Selector chrome",Center,Vector2.zero,new Vector2(1920f,1080f));
        var controls = CreateRect(chrome,"Frame controls",Center,new Vector2(0f,52f),new Vector2(1700f,870f));
        // side takes -1 and 1, giving all four borders; 432 is half the 870 height minus half the
        // 6-unit line (435 - 3), and 847 is 850 - 3.
        for(int side = -1;side <= 1;side += 2)
        {
            Panel(controls,"Horizontal border",new Vector2(0f,side * 432f),new Vector2(1700f,6f),Color.white);
            Panel(controls,"Vertical border",new Vector2(side * 847f,0f),new Vector2(6f,870f),Color.white);
        }
        leftArrow = Arrow(controls,-1);
        rightArrow = Arrow(controls,1);
        confirm = Label(controls,"Confirm",new Vector2(0f,-354f),new Vector2(1400f,104f),58);
        title = Label(chrome,"Selected character",new Vector2(0f,-443f),new Vector2(1600f,88f),52);

        toast = Panel(root,"Notice",new Vector2(0f,-83f),new Vector2(1330f,70f),Backdrop);
        // Anchored to the top center, so the notice stays 83 units below the top edge at any
        // screen height.
        toast.anchorMin = toast.anchorMax = new Vector2(0.5f,1f);
        notice = Label(toast,"Notice text",Vector2.zero,new Vector2(1290f,60f),23);
        menu.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds a right-pointing arrow from three bars and turns the left one by 180 degrees; the two
    /// strokes, offset 9 units up and down and turned by -45 and 45 degrees, meet ahead of the
    /// shaft to form the head.
    /// </summary>
    private static GameObject Arrow(RectTransform frame, int direction)
    {
        var arrow = CreateRect(frame,direction < 0 ? "Left arrow" : "Right arrow",
            Center,new Vector2(direction * 765f,7f),new Vector2(54f,54f));
        if(direction < 0) arrow.localRotation = Quaternion.Euler(0f,0f,180f);
        Panel(arrow,"Shaft",new Vector2(-3f,0f),new Vector2(42f,9f),Color.white);
        Panel(arrow,"Upper stroke",new Vector2(9f,9f),new Vector2(31f,9f),Color.white).localRotation = Quaternion.Euler(0f,0f,-45f);
        Panel(arrow,"Lower stroke",new Vector2(9f,-9f),new Vector2(31f,9f),Color.white).localRotation = Quaternion.Euler(0f,0f,45f);
        return arrow.gameObject;
    }

    private static RectTransform CreateRect(RectTransform parent,string name,Vector2 anchor,Vector2 position,Vector2 size)
    {
        // With worldPositionStays false the values below are relative to the parent, and equal
        // anchors make sizeDelta the absolute size.
        var rect = (RectTransform)new GameObject(name,typeof(RectTransform)).transform;
        rect.SetParent(parent,false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static RectTransform Panel(RectTransform parent,string name,Vector2 position,Vector2 size,Color color)
    {
        var rect = CreateRect(parent,name,Center,position,size);
        Fill(rect,color);
        return rect;
    }

    private static void Fill(RectTransform rect,Color color)
    {
        var graphic = rect.gameObject.AddComponent<Image>();
        graphic.color = color;
        graphic.raycastTarget = false;
    }

    private static TMP_Text Label(RectTransform parent,string name,Vector2 position,Vector2 size,int fontSize)
    {
        var rect = CreateRect(parent,name,Center,position,size);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.alignment = TextAlignmentOptions.Midline;
        text.raycastTarget = false;
        text.richText = false;
        return text;
    }

    private void ApplyGameFont(PlayerControllerB player)
    {
        // Borrows the font of the player's cursor tip; with no player, tip or font, or when the
        // title already uses it, the labels keep what they have.
        var font = player is not null ? player.cursorTip?.font : null;
        if (font == null || title.font == font)
            return;
        confirm.font = notice.font = title.font = font;
    }
}

/// <summary>
/// Draws a black horizontal gradient across its rect: nearly opaque at both edges, clear between
/// 35% and 65% of the width, and blended between the stops.
/// </summary>
internal sealed class CharacterSelectorFade : MaskableGraphic
{
    private static readonly float[] Stops = {0f,0.09f,0.17f,0.26f,0.35f,0.65f,0.74f,0.83f,0.91f,1f};
    private static readonly byte[] Opacity = {250,232,175,86,0,0,86,175,232,250};

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = GetPixelAdjustedRect();
        // Each stop adds a bottom and a top vertex at the same x, so stop i owns vertices 2i
        // (bottom) and 2i+1 (top).
        for(int i = 0;i < Stops.Length;i++)
        {
            float x = Mathf.Lerp(r.xMin,r.xMax,Stops[i]);
            var color = new Color32(0,0,0,Opacity[i]);
            mesh.AddVert(new Vector3(x,r.yMin),color,Vector2.zero);
            mesh.AddVert(new Vector3(x,r.yMax),color,Vector2.zero);
            // From the second stop on, two triangles join this column to the previous one; for i =
            // 1 they are (0,1,3) and (3,2,0), and alpha is interpolated across the quad.
            if(i <= 0) continue;
            int i2 = i * 2;
            mesh.AddTriangle(i2 - 2,i2 - 1,i2 + 1);
            mesh.AddTriangle(i2 + 1,i2,i2 - 2);
        }
    }
}

internal sealed class CharacterPreviewStage
{
    /// <summary>
    /// Figures, camera culling and lights all use this layer, so the stage camera draws only
    /// figures and the lights affect only them.
    /// </summary>
    private const int Layer = 5;
    private const float TurntableSpeed = 7f;
    private GameObject root;
    private CharacterPreviewSurface surface;
    private Material spriteMaterial;
    private float center;
    private CharacterChoice[] lastChoices;
    /// <summary>
    /// Per choice id: the built figure, or null with the unscaled time after which a rebuild may be
    /// tried; a build that threw stores infinity and is never retried.
    /// </summary>
    private readonly Dictionary<string, (Figure Figure, float RetryAt)> figures = new(StringComparer.Ordinal);
    private sealed class Figure(GameObject slot, Mesh bakedMesh)
    {
        internal GameObject Slot { get; } = slot;
        internal Mesh BakedMesh { get; } = bakedMesh;
    }

    internal Texture Draw(PlayerControllerB player,CharacterChoice[] choices,int position)
    {
        if(root == null)
            Create(position);
        // A different array, compared by reference, snaps the center to position; otherwise the
        // center moves at most TurntableSpeed times the unscaled frame time toward it.
        bool rebuild = lastChoices != choices;
        float selected = rebuild ? position : Mathf.MoveTowards(center,position,Time.unscaledDeltaTime * TurntableSpeed),
            visibleRadius = Mathf.Min(2.55f,(choices.Length - 1) * 0.5f + 0.25f);
        bool redraw = rebuild || selected != center;
        // Cached figures are kept and reused by id across lists; only their slots are hidden until
        // placed again.
        if(rebuild)
        {
            foreach (var entry in figures.Values)
                entry.Figure?.Slot.SetActive(false);
            lastChoices = choices;
        }
        center = selected;
        int count = choices.Length;
        CharacterChoice active = choices[CarouselIndex.Wrap(position,count)];
        // At most one figure is built per call, the selected one first, else the first visible one
        // still needed, which spreads building over calls.
        if(NeedsFigure(active.Id))
        {
            BuildFigure(player,active);
            redraw = true;
        }
        else
        {
            for(int i = 0;i < count;i++)
            {
                float distance = CarouselIndex.Distance(i,center,count);
                var choice = choices[i];
                if(Mathf.Abs(distance) > visibleRadius || !NeedsFigure(choice.Id))
                    continue;
                BuildFigure(player,choice);
                redraw = true;
                break;
            }
        }
        for(int i = 0;i < count;i++)
        {
            float distance = CarouselIndex.Distance(i,center,count);
            // Choices with a missing or failed figure take no slot, and the rest are shown only
            // within the visible radius.
            if (!figures.TryGetValue(choices[i].Id,out var entry) || entry.Figure is not Figure figure)
                continue;
            bool shown = Mathf.Abs(distance) <= visibleRadius;
            figure.Slot.SetActive(shown);
            if(!shown) continue;
            // Places each figure on an arc: at distance 1 the angle is 0.35 rad, giving x ≈ 1.83,
            // z ≈ 0.19 further back, a 19-degree turn and scale 0.84.
            float curve = distance * 0.35f;
            figure.Slot.transform.localPosition = new Vector3(Mathf.Sin(curve) * 5.35f,0f, (1f - Mathf.Cos(curve)) * 3.2f);
            figure.Slot.transform.localRotation = Quaternion.Euler(0f,distance * 19f,0f);
            figure.Slot.transform.localScale = Vector3.one * Mathf.Max(0.55f,1f - 0.16f * Mathf.Abs(distance));
        }
        // redraw tells the surface whether the center moved or a figure was built or hidden this
        // call.
        return surface.Draw(redraw);
    }

    private void Create(int position)
    {
        center = position;
        root = new GameObject("Character Select Preview Stage");
        // The stage sits 5000 units above the world origin.
        root.transform.position = new Vector3(0f,5000f,0f);
        var cameraObject = new GameObject("Carousel Camera");
        cameraObject.transform.SetParent(root.transform,false);
        cameraObject.transform.localPosition = new Vector3(0f,1.1f,-8f);
        var cam = cameraObject.AddComponent<Camera>();
        cam.cameraType = CameraType.Game;
        cam.cullingMask = 1 << Layer;
        cam.orthographic = true;
        // Size 1.4 shows 2.8 units of height; with the camera 1.1 up that spans -0.3 to 2.5,
        // framing figures normalized to 2.27 tall from 0.
        cam.orthographicSize = 1.4f;
        cam.nearClipPlane = 0.1f;
        cam.farClipPlane = 18f;
        cam.depth = -80f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = CharacterPreviewSurface.ClearColor;
        var data = cameraObject.GetComponent<HDAdditionalCameraData>() ?? cameraObject.AddComponent<HDAdditionalCameraData>();
        data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        data.backgroundColorHDR = cam.backgroundColor;
        // No volume layers apply to this camera; post-processing and custom passes are switched
        // off, and the override mask marks those two fields so the custom values take effect.
        data.volumeLayerMask = 0;
        data.customRenderingSettings = true;
        data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.Postprocess, false);
        data.renderingPathCustomFrameSettings.SetEnabled(FrameSettingsField.CustomPass, false);
        data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.Postprocess] = true;
        data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.CustomPass] = true;

        surface = new CharacterPreviewSurface(cam);
        AddLight(new Vector3(-3.5f,4f,-4f),new Color(0.8f,0.93f,1f),35f);
        AddLight(new Vector3(4f,3f,-2f),new Color(1f,0.72f,0.51f),24f);
    }

    private void AddLight(Vector3 position,Color color,float intensity)
    {
        var lightObject = new GameObject("Carousel Light");
        lightObject.transform.SetParent(root.transform,false);
        lightObject.transform.localPosition = position;
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 14f;
        light.intensity = intensity;
        light.color = color;
        light.cullingMask = 1 << Layer;
        light.shadows = LightShadows.None;
    }

    /// <summary>
    /// True when the id was never tried, or when its build produced no figure and the retry time
    /// has passed.
    /// </summary>
    private bool NeedsFigure(string id) => !figures.TryGetValue(id,out var entry) ||
        (entry.Figure == null && Time.unscaledTime >= entry.RetryAt);

    private void BuildFigure(PlayerControllerB player,CharacterChoice choice)
    {
        // Each outcome is recorded: no figure is retried after a second, and an exception stores
        // infinity so the choice is never retried.
        try { figures[choice.Id] = (CreateFigure(player,choice),Time.unscaledTime + 1f); }
        catch(Exception exception)
        {
            Plugin.Log.LogWarning("Preview unavailable for " + choice.Id + ": " + exception.Message);
            figures[choice.Id] = (null,float.PositiveInfinity);
        }
    }

    private Figure CreateFigure(PlayerControllerB player,CharacterChoice choice)
    {
        Mesh employeeMesh = null;
        // The employee id or a suit choice is baked from the player's own model; other ids come
        // from CharacterSelection.Preview.
        var preview = choice.Id == CharacterSelection.EmployeeId || choice.Suit != null ?
            Employee(player,choice.Suit,out employeeMesh) : CharacterSelection.Preview(choice.Id,player);
        if(preview == null) return null;
        var source = preview.Model;
        if(source == null && preview.Sprite is { } sprite && sprite != null) source = SpriteModel(sprite);
        if(source == null) return null;
        var slot = new GameObject(choice.Id);
        slot.transform.SetParent(root.transform,false);
        source.transform.SetParent(slot.transform,false);
        source.transform.localPosition = Vector3.zero;
        source.transform.localRotation = Quaternion.identity;
        // Every child moves to the stage layer, and its scripts and colliders are disabled so the
        // copy runs no behaviour and has no physics.
        foreach(var transform in source.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = Layer;
        foreach(var behaviour in source.GetComponentsInChildren<MonoBehaviour>(true))
            behaviour.enabled = false;
        foreach(var collider in source.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        // Only active renderers are found here; a figure without any is discarded with its baked
        // mesh and retried a second later.
        var renderers = source.GetComponentsInChildren<Renderer>();
        if(renderers.Length == 0)
        {
            UnityEngine.Object.Destroy(slot);
            if(employeeMesh != null) UnityEngine.Object.Destroy(employeeMesh);
            return null;
        }
        var bounds = renderers[0].bounds;
        foreach(var renderer in renderers)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            bounds.Encapsulate(renderer.bounds);
        }
        var feet = slot.transform.InverseTransformPoint(new Vector3(bounds.center.x,bounds.min.y,bounds.center.z));
        // Normalizes height to 2.27 units, so a 1.8-unit model gets scale ≈ 1.26; bounds shorter
        // than 0.1 are treated as 0.1.
        float scale = 2.27f / Mathf.Max(0.1f,bounds.size.y);
        source.transform.localScale *= scale;
        // The foot point, taken before scaling, is scaled too, so this puts the model's feet on
        // the slot origin.
        source.transform.localPosition = -feet * scale;
        return new Figure(slot,employeeMesh);
    }

    private static CharacterPreview Employee(PlayerControllerB player,int? suit,out Mesh mesh)
    {
        var source = player.thisPlayerModel;
        mesh = null;
        if(source == null || source.sharedMesh == null) return null;
        mesh = new Mesh { name = "Employee preview mesh" };
        // Bakes the skinned model's current pose into a new mesh that the figure owns and Dispose
        // destroys.
        source.BakeMesh(mesh);
        var model = new GameObject("Employee Preview");
        var meshObject = new GameObject("Baked employee",typeof(MeshFilter),typeof(MeshRenderer));
        meshObject.transform.SetParent(model.transform,false);
        // Removes the player's own facing, keeps the model's rotation relative to the player, then
        // turns it 180 degrees about Y.
        meshObject.transform.localRotation = Quaternion.Euler(0f,180f,0f) *
            Quaternion.Inverse(player.transform.rotation) * source.transform.rotation;
        meshObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = meshObject.GetComponent<MeshRenderer>();
        // sharedMaterials returns a copy of the array, so replacing an entry leaves the player's
        // renderer untouched.
        var materials = source.sharedMaterials;
        // A different suit inside the unlockables list swaps the first material; otherwise,
        // including the current suit, the player's property block is copied.
        if(suit is int wantedSuit && wantedSuit != player.currentSuitID && materials.Length > 0 &&
            StartOfRound.Instance?.unlockablesList?.unlockables is { } unlockables && wantedSuit < unlockables.Count)
            materials[0] = unlockables[wantedSuit].suitMaterial;
        else
        {
            var properties = new MaterialPropertyBlock();
            source.GetPropertyBlock(properties);
            renderer.SetPropertyBlock(properties);
        }
        renderer.sharedMaterials = materials;
        return new CharacterPreview(model);
    }

    private GameObject SpriteModel(Sprite sprite)
    {
        var model = new GameObject("Student Preview",typeof(SpriteRenderer));
        var renderer = model.GetComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        var shader = Shader.Find("HDRP/Unlit");
        if(shader == null) return model;
        // One alpha-tested, double-sided material is shared by all sprite figures, and each
        // renderer's texture goes in its own property block.
        spriteMaterial ??= new Material(shader);
        spriteMaterial.SetFloat("_AlphaCutoffEnable",1f);
        spriteMaterial.SetFloat("_AlphaCutoff",0.05f);
        spriteMaterial.SetFloat("_CullMode",0f);
        spriteMaterial.EnableKeyword("_ALPHATEST_ON");
        var properties = new MaterialPropertyBlock();
        properties.SetTexture("_UnlitColorMap",sprite.texture);
        renderer.sharedMaterial = spriteMaterial;
        renderer.SetPropertyBlock(properties);
        return model;
    }

    internal void Dispose()
    {
        // Baked meshes are assets outside root, so they are destroyed one by one before the cache
        // is cleared.
        foreach(var entry in figures.Values) if(entry.Figure?.BakedMesh != null) UnityEngine.Object.Destroy(entry.Figure.BakedMesh);
        figures.Clear();
        // With lastChoices and root cleared, the next Draw recreates the stage and rebuilds
        // figures from scratch.
        lastChoices = null;
        surface?.Dispose();
        surface = null;
        if(root != null) UnityEngine.Object.Destroy(root);
        if(spriteMaterial != null) UnityEngine.Object.Destroy(spriteMaterial);
        root = null;
        spriteMaterial = null;
    }
}
