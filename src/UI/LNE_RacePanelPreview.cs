/*
 * Builds an off-screen, lit copy of the local player's character in a chosen race and renders it
 * into a RenderTexture that a UI RawImage shows. Show creates the camera, lights and texture once
 * (EnsureRuntime), rebuilds the model clone for the race (RebuildClone, which has two separate
 * Midgar paths) and frames the camera on it. The Set* methods restyle the live clone, and Hide and
 * Cleanup deactivate or destroy everything. Orbit, Pan, Zoom and ResetView only change the shared
 * view fields and raise Dirty. Tick advances the auto-turn and, when Dirty is set, applies the
 * view and renders once with the game's sun, fog and ambient swapped out. All state is static, so
 * only one preview exists at a time.
 */
using System;
using System.Collections.Generic;
using ObleTo.Systems;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ObleTo.UI;

// Render del clon de preview (lo ejecuta LNE_RacePanelPreviewRotator).
internal static class LNE_RacePanelPreview
{
    // Luces de estudio: key cálida + relleno frío + ambiente plano.
    private static readonly Color StudioAmbient = new Color(0.34f, 0.34f, 0.36f, 1f);
    private static readonly Color KeyColor = new Color(1.00f, 0.95f, 0.88f, 1f);
    private static readonly Color FillColor = new Color(0.62f, 0.70f, 0.85f, 1f);
    /// <summary>
    /// Shader globals that RenderPreview overwrites with the key light and studio ambient for one
    /// render call and then restores, so the game's own values come back afterwards.
    /// </summary>
    private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
    private static readonly int AmbientColorId = Shader.PropertyToID("_AmbientColor");

    // Todo lo del clon vive en este layer: Camera.main no lo ve y la cámara del preview solo
    // dibuja este layer, sin ningún destello del juego.
    private const int PreviewLayer = 30;

    /// <summary>
    /// Runtime objects created by EnsureRuntime and nulled by Cleanup. _root parents the camera,
    /// both lights and the current model, and RebuildClone replaces _model on every rebuild.
    /// </summary>
    private static GameObject _root;
    private static GameObject _model;
    private static Camera _camera;
    private static Light _keyLight;
    private static Light _fillLight;
    private static LNE_RacePanelPreviewRotator _rotator;
    private static RenderTexture _texture;
    /// <summary>
    /// RawImage currently showing the texture. Hide clears its texture so it does not keep showing
    /// the last frame.
    /// </summary>
    private static RawImage _target;

    // Vista: el modelo gira solo (yaw crece) hasta que el jugador orbita, desplaza o hace zoom.
    private static string _viewRace;
    /// <summary>
    /// Yaw in degrees, applied to the model rather than the camera. It grows without bound while
    /// the model auto-turns.
    /// </summary>
    private static float _yaw;
    private static float _pitch;
    private static float _zoom = 1f;
    /// <summary>
    /// Camera distance at zoom 1, and the model height. These defaults hold until FrameClone
    /// measures a clone, which keeps the distance at 3.2 or more.
    /// </summary>
    private static float _baseDistance = 3.2f;
    private static float _modelHeight = 2f;
    /// <summary>
    /// Camera-space offset in world units, which Pan keeps within ±60% of _modelHeight.
    /// </summary>
    private static Vector2 _pan;
    /// <summary>
    /// Set by any orbit, any pan or any nonzero zoom step. Once it is true, Tick stops the
    /// auto-turn until ResetView clears it.
    /// </summary>
    private static bool _userControlled;
    private const float KeyIntensity = 1.15f;
    private const float FillIntensity = 0.45f;
    /// <summary>
    /// Auto-turn rate in degrees per second, used by Tick.
    /// </summary>
    private const float AutoTurnSpeed = 14f;
    private const float MaxZoom = 5f;
    /// <summary>
    /// Render request flag: setters raise it and Tick clears it after one render, so an idle,
    /// user-controlled view does no rendering.
    /// </summary>
    internal static bool Dirty = true;
    /// <summary>
    /// Point the camera looks at, stored in _root's local space. FrameClone sets it slightly above
    /// the clone's bounds center.
    /// </summary>
    private static Vector3 _focus;
    /// <summary>
    /// Exact renderer names, compared case-sensitively (which is why both "body" and "Body"
    /// appear), that ApplyInGameBodyLook treats as race body parts. Matching renderers get the
    /// armor layers cleared from their material.
    /// </summary>
    private static readonly HashSet<string> RaceBodyRendererNames = new()
    {
        "body", "bodyfem", "male", "bodyfem.004", "body.001", "Body",
        "bodyfem.001", "EnanoMen.002", "Fenring_001.001", "Fenring_001.002",
        "Cuerpotrollfemeninop", "caraelfoosc"
    };
    /// <summary>
    /// Renderer names treated as race face parts. They get a skin material copy plus a property
    /// block whose armor layers are transparent.
    /// </summary>
    private static readonly HashSet<string> RaceFaceRendererNames = new()
    {
        "Caraorco", "orejas", "Head", "head", "Trollhands", "Caratroll", "Cuernos", "Aro"
    };
    /// <summary>
    /// Every Material this class creates for the current clone. DestroyCurrentModel destroys them
    /// all and empties the list.
    /// </summary>
    private static readonly List<Material> _ownedMaterials = new();
    /// <summary>
    /// IDs of the armor-layer texture slots that ClearArmorTextures resets.
    /// </summary>
    private static readonly int ChestTexId = Shader.PropertyToID("_ChestTex");
    private static readonly int ChestBumpMapId = Shader.PropertyToID("_ChestBumpMap");
    private static readonly int ChestMetalId = Shader.PropertyToID("_ChestMetal");
    private static readonly int LegsTexId = Shader.PropertyToID("_LegsTex");
    private static readonly int LegsBumpMapId = Shader.PropertyToID("_LegsBumpMap");
    private static readonly int LegsMetalId = Shader.PropertyToID("_LegsMetal");
    // Brazos bajados a 22° de la vertical.
    private const float ArmAngleFromVertical = 22f;
    // Textura transparente de 1x1 que tapa las capas de armadura en las caras de la raza.
    private static Texture2D _clearTexture;

    /// <summary>
    /// Displays a race. The target stays blank and transparent until a clone is built, so any early
    /// return or failure leaves an empty panel rather than a stale image. Any exception is logged
    /// as a warning and swallowed.
    /// </summary>
    internal static void Show(string racePrefab, RawImage target)
    {
        try
        {
            // _target is stored before the null check, so Hide and Cleanup act on the latest
            // request even when that request is null.
            _target = target;
            if (target == null)
            {
                LNE_Logger.Debug("[LNE RacePreview] Sin RawImage destino.");
                return;
            }

            target.texture = null;
            target.color = new Color(1f, 1f, 1f, 0f);
            // The RawImage accepts raycasts, and LNE_RacePanelPreviewInput is added only when the
            // target does not already carry one.
            target.raycastTarget = true;
            if (target.GetComponent<LNE_RacePanelPreviewInput>() == null)
                target.gameObject.AddComponent<LNE_RacePanelPreviewInput>();

            Player source = Player.m_localPlayer;
            if (source == null || source.m_visEquipment == null)
            {
                LNE_Logger.Debug("[LNE RacePreview] Player o VisEquipment no disponible.");
                return;
            }

            // The race must exist as an item prefab in ObjectDB, Midgar included. This check also
            // guarantees that RebuildClone's fallback prefab lookup succeeds.
            if (string.IsNullOrWhiteSpace(racePrefab) ||
                ObjectDB.instance == null ||
                ObjectDB.instance.GetItemPrefab(racePrefab) == null)
            {
                LNE_Logger.Debug($"[LNE RacePreview] Prefab racial no disponible: " +
                                  racePrefab);
                return;
            }

            EnsureRuntime();

            // The view resets only when the race changes, so showing the same race again keeps the
            // previous orbit, pan and zoom.
            if (_viewRace != racePrefab)
            {
                _viewRace = racePrefab;
                ResetView();
            }
            // For the troll and for races that LNE_RaceBodyAppearance supports, the camera aspect
            // matches the RawImage rectangle, with the height floored at 1 so it never divides by
            // zero; a 300x600 rect gives 0.5. Other races return to the camera's automatic aspect.
            if (racePrefab == "LNE_Troll" ||
                LNE_RaceBodyAppearance.Supports(racePrefab))
                _camera!.aspect = target.rectTransform.rect.width /
                                  Mathf.Max(1f, target.rectTransform.rect.height);
            else
                _camera!.ResetAspect();

            // On failure the target keeps no texture and stays transparent.
            if (!RebuildClone(source, racePrefab))
                return;

            target.texture = _texture;
            target.color = Color.white;
            LNE_Logger.Debug($"[LNE RacePreview] Preview creado: {racePrefab} | modelo=" +
                              $"{source.m_visEquipment.GetModelIndex().ToString()}");
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[LNE RacePreview] No se pudo crear preview de {racePrefab}: " +
                             exception.Message);
        }
    }

    /// <summary>
    /// Reapplies the troll accessories first, then the color variant and paint, on the live clone,
    /// passing the player's model index. Without a clone or player it returns without marking
    /// Dirty.
    /// </summary>
    internal static void SetTrollVariant(
        int variant,
        int accessories = 0,
        int paint = 0)
    {
        Player source = Player.m_localPlayer;
        if (_model == null || source == null || source.m_visEquipment == null)
            return;

        LNE_TrollAccessories.Apply(
            _model,
            accessories,
            source.m_visEquipment.GetModelIndex());
        LNE_TrollAppearance.Apply(
            _model,
            variant,
            source.m_visEquipment.GetModelIndex(),
            paint);
        Dirty = true;
    }

    /// <summary>
    /// Unlike SetTrollVariant, this method and SetBodyAppearance mark Dirty even when there is no
    /// clone to change.
    /// </summary>
    internal static void SetTaurenAccessories(int value)
    {
        Player source = Player.m_localPlayer;
        if (_model != null && source?.m_visEquipment != null)
            LNE_TaurenAppearance.Apply(
                _model,
                value,
                source.m_visEquipment.GetModelIndex());
        Dirty = true;
    }

    /// <summary>
    /// Forwards the chosen appearance value for the given race to LNE_RaceBodyAppearance on the
    /// live clone.
    /// </summary>
    internal static void SetBodyAppearance(string race, int value)
    {
        Player source = Player.m_localPlayer;
        if (_model != null && source?.m_visEquipment != null)
            LNE_RaceBodyAppearance.Apply(
                _model,
                race,
                source.m_visEquipment.GetModelIndex(),
                value);
        Dirty = true;
    }

    /// <summary>
    /// Drops the panel link and deactivates the clone and the rig. The camera, lights and texture
    /// stay alive, so the next Show reuses them through EnsureRuntime.
    /// </summary>
    internal static void Hide()
    {
        if (_target != null)
            _target.texture = null;
        _target = null;
        if (_model != null)
            _model.SetActive(false);
        if (_root != null)
            _root.SetActive(false);
    }

    /// <summary>
    /// Full teardown. The camera is detached before its texture is released. DestroyCurrentModel
    /// runs before _root is destroyed, because destroying the GameObjects alone does not free the
    /// runtime materials and baked meshes.
    /// </summary>
    internal static void Cleanup()
    {
        Hide();
        if (_camera != null)
            _camera.targetTexture = null;
        DestroyCurrentModel();
        if (_root != null)
            UnityEngine.Object.Destroy(_root);
        if (_texture != null)
        {
            if (_texture.IsCreated())
                _texture.Release();
            UnityEngine.Object.Destroy(_texture);
        }

        // Clearing _viewRace makes the next Show reset the view. The yaw, pitch, zoom and pan
        // values themselves stay as they are until then.
        _root = null;
        _model = null;
        _camera = null;
        _keyLight = null;
        _fillLight = null;
        _rotator = null;
        _texture = null;
        _target = null;
        _viewRace = null;
    }

    /// <summary>
    /// Creates the preview rig on first use. Later calls only reactivate it and request a render.
    /// </summary>
    private static void EnsureRuntime()
    {
        if (_root != null)
        {
            _root.SetActive(true);
            Dirty = true;
            return;
        }

        _root = new GameObject("LNE_RacePanelPreview");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // The rig sits 10000 units below the origin, away from the game scene.
        _root.transform.position = new Vector3(0f, -10000f, 0f);

        // The camera uses a 27° field of view and a 0.02–25 clipping range, and it draws only
        // PreviewLayer.
        GameObject cameraObject = new("PreviewCamera");
        cameraObject.transform.SetParent(_root.transform, false);
        _camera = cameraObject.AddComponent<Camera>();
        _camera.clearFlags = CameraClearFlags.SolidColor;
        // Alpha 0 en la RenderTexture: el panel se ve del mismo color que su fondo.
        _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        _camera.cullingMask = 1 << PreviewLayer;
        _camera.fieldOfView = 27f;
        _camera.nearClipPlane = 0.02f;
        _camera.farClipPlane = 25f;
        _camera.enabled = false; // Se renderiza manualmente en RenderPreview

        // Key cálida + fill frío; el ambiente plano se aplica en RenderPreview.
        _keyLight = MakeLight("PreviewKeyLight", Quaternion.Euler(35f, 212f, 0f), KeyColor, KeyIntensity);
        _fillLight = MakeLight("PreviewFillLight", Quaternion.Euler(12f, 148f, 0f), FillColor, FillIntensity);

        // 512x768 ARGB32 texture with a 16-bit depth buffer. The alpha channel carries the
        // transparent background into the UI.
        _texture = new RenderTexture(512, 768, 16, RenderTextureFormat.ARGB32);
        _texture.name = "LNE_RacePanelPreviewRT";
        _texture.Create();
        _camera.targetTexture = _texture;

        // The rotator lives on _root, so deactivating _root in Hide deactivates the rotator too.
        _rotator = _root.AddComponent<LNE_RacePanelPreviewRotator>();
        Dirty = true;
    }

    /// <summary>
    /// Creates a directional light parented to _root. It casts no shadows, affects only
    /// PreviewLayer and starts disabled, so it lights nothing outside RenderPreview.
    /// </summary>
    private static Light MakeLight(string name, Quaternion rotation, Color color,
        float intensity)
    {
        GameObject source = new(name);
        source.transform.SetParent(_root.transform, false);
        source.transform.localRotation = rotation;
        Light light = source.AddComponent<Light>();
        light.type = LightType.Directional;
        light.color = color;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        light.cullingMask = 1 << PreviewLayer;
        light.enabled = false; // RenderPreview las enciende solo durante el Render
        return light;
    }

    /// <summary>
    /// Replaces any current clone with a new one for racePrefab and returns whether a model was
    /// built. Midgar first tries a clean rest-pose body and falls back to baking the live player's
    /// meshes. If the first attempt throws, its partial model is destroyed before the fallback
    /// runs.
    /// </summary>
    private static bool RebuildClone(Player source, string racePrefab)
    {
        DestroyCurrentModel();
        if (string.Equals(racePrefab, "LNE_MIDGAR", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (RebuildVanillaRestPose(source, racePrefab))
                    return true;
            }
            catch (Exception error)
            {
                Debug.LogWarning(
                    $"[LNE RacePreview] Midgar: no se pudo armar el modelo limpio ({error.Message}); se copia el player.");
                DestroyCurrentModel();
            }

            return RebuildVanillaPlayerClone(source, racePrefab);
        }

        // Other races take their model from the lineage's model source, falling back to the race
        // prefab itself.
        string modelSource =
            LNE_CreatorLineages.ModelSource(racePrefab);
        GameObject raceRoot = ObjectDB.instance.GetItemPrefab(modelSource)
                              ?? ObjectDB.instance.GetItemPrefab(racePrefab);
        // Model index 0 selects the male attachment; any other index selects the female one.
        bool femaleBody = source.m_visEquipment.GetModelIndex() != 0;
        Transform visualRoot = raceRoot.transform.Find(
            femaleBody ? "attach_female" : "attach_male");
        Transform visual = visualRoot != null
            ? visualRoot.Find("attach_skin")
            : null;
        if (visual == null)
        {
            ObleToPlugin.ObleToLogger.LogWarning(
                $"[LNE RacePreview] Falta " +
                $"{(femaleBody ? "attach_female/attach_skin" : "attach_male/attach_skin")} en {racePrefab}");
            return false;
        }
        // The whole attach_male or attach_female node is instantiated; attach_skin only has to
        // exist under it.
        _model = UnityEngine.Object.Instantiate(
            visualRoot.gameObject,
            _root.transform);
        _model.name = $"LNE_RacePreviewModel_{racePrefab}";
        _model.transform.localPosition = Vector3.zero;
        _model.transform.localRotation = Quaternion.identity;
        _model.SetActive(true);
        PieceManager.MaterialReplacer.ApplyCharacterMaterialFixNow(_model);
        ApplyInGameBodyLook(_model, source.m_visEquipment);
        // Renderers may be disabled or force-hidden on the prefab, so every one is switched on for
        // the preview.
        foreach (Renderer renderer in _model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }
        SetLayerRecursively(_model.transform, PreviewLayer);
        LowerArms(_model.transform);
        FrameClone();
        return true;
    }

    // Los renderers de cuerpo y cara de la raza usan una copia del material de piel del jugador
    // con las texturas propias de la raza. El cuerpo queda sin texturas de armadura; las caras
    // reciben el bloque de propiedades del jugador con las capas de armadura transparentes.
    private static void ApplyInGameBodyLook(GameObject model, VisEquipment vis)
    {
        // Without a material on the player's body renderer nothing changes, and the race keeps its
        // own materials.
        Material skinTemplate = vis != null && vis.m_bodyModel != null
            ? vis.m_bodyModel.sharedMaterial
            : null;
        if (model == null || skinTemplate == null)
            return;

        MaterialPropertyBlock headBlock = null;
        foreach (SkinnedMeshRenderer renderer in
                 model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer == null)
                continue;

            bool raceBody = RaceBodyRendererNames.Contains(renderer.name);
            bool raceFace = RaceFaceRendererNames.Contains(renderer.name);
            if (!raceBody && !raceFace)
                continue;

            // The race's main, normal and emission maps are copied onto the skin material copy
            // only when both shaders have the slot and the race texture is set. Emission color is
            // copied only together with an emission map.
            Material srcMat = renderer.sharedMaterial;
            Material skinned = new Material(skinTemplate);
            if (srcMat != null)
            {
                foreach (string slot in new[] { "_MainTex", "_BumpMap", "_EmissionMap" })
                {
                    if (srcMat.HasProperty(slot) && skinned.HasProperty(slot)
                                                   && srcMat.GetTexture(slot) != null)
                        skinned.SetTexture(slot, srcMat.GetTexture(slot));
                }
                if (srcMat.HasProperty("_EmissionMap")
                    && srcMat.GetTexture("_EmissionMap") != null
                    && srcMat.HasProperty("_EmissionColor")
                    && skinned.HasProperty("_EmissionColor"))
                    skinned.SetColor("_EmissionColor", srcMat.GetColor("_EmissionColor"));
            }

            // _Color is forced to white so the race texture shows without a tint.
            if (skinned.HasProperty("_Color"))
                skinned.SetColor("_Color", Color.white);
            if (raceBody)
                ClearArmorTextures(skinned, vis);
            _ownedMaterials.Add(skinned);
            renderer.sharedMaterial = skinned;
            // All face renderers share one property block, built from the player's body renderer
            // block the first time a face is found. The 1x1 clear texture is created once and kept
            // across scene loads for later previews.
            if (raceFace)
            {
                if (headBlock == null)
                {
                    if (_clearTexture == null)
                    {
                        _clearTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                        _clearTexture.SetPixel(0, 0, Color.clear);
                        _clearTexture.Apply();
                        UnityEngine.Object.DontDestroyOnLoad(_clearTexture);
                    }
                    headBlock = new MaterialPropertyBlock();
                    vis.m_bodyModel.GetPropertyBlock(headBlock);
                    headBlock.SetTexture("_ChestTex", _clearTexture);
                    headBlock.SetTexture("_ChestBumpMap", _clearTexture);
                    headBlock.SetTexture("_LegsTex", _clearTexture);
                    headBlock.SetTexture("_LegsBumpMap", _clearTexture);
                }
                renderer.SetPropertyBlock(headBlock);
            }
        }
    }

    // Deja el material del cuerpo sin armadura: texturas vacías del VisEquipment en pecho y
    // piernas, sin metal ni bump de piernas.
    private static void ClearArmorTextures(Material mat, VisEquipment vis)
    {
        if (mat == null || vis == null)
            return;
        // Each slot is checked with HasProperty, so a shader that lacks some armor slots is
        // changed only where a slot exists. A null material or VisEquipment is ignored.
        if (mat.HasProperty(ChestTexId))
            mat.SetTexture(ChestTexId, vis.m_emptyBodyTexture);
        if (mat.HasProperty(ChestBumpMapId))
            mat.SetTexture(ChestBumpMapId, vis.m_emptyBodyBumpTexture);
        if (mat.HasProperty(ChestMetalId))
            mat.SetTexture(ChestMetalId, null);
        if (mat.HasProperty(LegsTexId))
            mat.SetTexture(LegsTexId, vis.m_emptyLegsTexture);
        if (mat.HasProperty(LegsBumpMapId))
            mat.SetTexture(LegsBumpMapId, null);
        if (mat.HasProperty(LegsMetalId))
            mat.SetTexture(LegsMetalId, null);
    }

    /// <summary>
    /// Freezes the skinned renderer's current pose into a new static mesh under _model. If baking
    /// throws, the empty mesh is destroyed and the method returns false. DestroyCurrentModel finds
    /// baked meshes by this name prefix, and DontSave keeps them out of saved scenes.
    /// </summary>
    private static bool BakeRendererInto(SkinnedMeshRenderer sourceRenderer,
        Transform visualRoot, bool baseTextures)
    {
        Mesh mesh = new()
        {
            name = $"LNE_MidgarPreviewMesh_{sourceRenderer.name}",
            hideFlags = HideFlags.DontSave
        };

        try
        {
            sourceRenderer.BakeMesh(mesh);
        }
        catch
        {
            UnityEngine.Object.Destroy(mesh);
            return false;
        }

        GameObject part = new($"LNE_MidgarPreviewPart_{sourceRenderer.name}");
        part.transform.SetParent(_model.transform, false);
        // Position and rotation are expressed relative to visualRoot, so each part sits on _model
        // where it sat on the player's visual.
        part.transform.localPosition =
            visualRoot.InverseTransformPoint(sourceRenderer.transform.position);
        part.transform.localRotation = Quaternion.Inverse(visualRoot.rotation)
                                       * sourceRenderer.transform.rotation;
        // Scale is the ratio of world scales on each axis: a source at 0.5 under a root at 1 gets
        // 0.5. When a root axis is near zero, the source value is kept so nothing divides by zero.
        Vector3 rootScale = visualRoot.lossyScale;
        Vector3 sourceScale = sourceRenderer.transform.lossyScale;
        part.transform.localScale = new Vector3(
            SafeScaleRatio(sourceScale.x, rootScale.x),
            SafeScaleRatio(sourceScale.y, rootScale.y),
            SafeScaleRatio(sourceScale.z, rootScale.z));

        MeshFilter filter = part.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        // The source materials are shared at this point. RebuildVanillaPlayerClone replaces them
        // with owned copies afterwards.
        Material[] materials = sourceRenderer.sharedMaterials;
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        CopyPropertyBlocks(sourceRenderer, renderer, materials, baseTextures);
        return true;
    }

    // Copia los MaterialPropertyBlock del renderer original al clon. Con baseTextures, la
    // textura base (_MainTex/_BaseMap) de cada material pisa la que traiga el bloque.
    private static void CopyPropertyBlocks(Renderer from, Renderer to,
        Material[] materials, bool baseTextures)
    {
        // The renderer-wide block is copied first. Then each per-material block that holds values
        // is copied by index; empty ones are skipped.
        MaterialPropertyBlock shared = new();
        from.GetPropertyBlock(shared);
        if (!shared.isEmpty)
            to.SetPropertyBlock(shared);

        for (int i = 0; i < materials.Length; i++)
        {
            MaterialPropertyBlock block = new();
            from.GetPropertyBlock(block, i);
            if (block.isEmpty)
                continue;

            if (baseTextures && materials[i] != null)
            {
                foreach (string slot in new[] { "_MainTex", "_BaseMap" })
                {
                    if (materials[i].HasProperty(slot) && materials[i].GetTexture(slot) != null)
                        block.SetTexture(slot, materials[i].GetTexture(slot));
                }
            }
            to.SetPropertyBlock(block, i);
        }
    }

    /// <summary>
    /// Rotates each upper arm bone so the arm-to-forearm direction points down and outward at
    /// ArmAngleFromVertical. A side is left alone when its Arm or ForeArm bone is missing or the
    /// two bones coincide.
    /// </summary>
    private static void LowerArms(Transform root)
    {
        foreach (string side in new[] { "Left", "Right" })
        {
            Transform arm = FindDeep(root, $"{side}Arm");
            Transform fore = FindDeep(root, $"{side}ForeArm");
            if (arm == null || fore == null)
                continue;

            Vector3 currentDirection = fore.position - arm.position;
            if (currentDirection.sqrMagnitude < 0.00000001f)
                continue;

            // The outward sign comes from the side the arm already points to, so each arm stays on
            // its own side of the body.
            float outward =
                Vector3.Dot(currentDirection, root.right) >= 0f ? 1f : -1f;
            float angle = ArmAngleFromVertical * Mathf.Deg2Rad;
            // Abajo y hacia afuera, del lado al que ya apunta el brazo.
            Vector3 targetDirection = (-root.up * Mathf.Cos(angle)
                                       + root.right * (outward * Mathf.Sin(angle))).normalized;
            // At 22° the target direction is about 0.927 down and 0.375 sideways. The correction
            // is a world-space rotation placed in front of the current one, so the arm bone and
            // its child bones turn together.
            arm.rotation =
                Quaternion.FromToRotation(currentDirection.normalized, targetDirection)
                * arm.rotation;
        }
    }

    /// <summary>
    /// Returns the first transform with exactly this name, searching root itself and every
    /// descendant, inactive ones included. Returns null when nothing matches.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            if (transform != null && transform.name == name)
                return transform;
        return null;
    }

    // Midgar: arma un cuerpo limpio desde el prefab Player, con los huesos copiados, la malla
    // del modelo del jugador y el material del cuerpo sin armadura.
    private static bool RebuildVanillaRestPose(Player source, string racePrefab)
    {
        VisEquipment visEquip = source != null ? source.m_visEquipment : null;
        GameObject playerPrefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("Player") : null;
        VisEquipment prefabVis = playerPrefab != null
            ? playerPrefab.GetComponent<VisEquipment>() : null;
        SkinnedMeshRenderer sourceRenderer = prefabVis != null ? prefabVis.m_bodyModel : null;
        // Any missing piece (the live VisEquipment, the Player prefab, its body renderer, bones or
        // visual) returns false, and RebuildClone then falls back to baking.
        if (visEquip == null || prefabVis == null || sourceRenderer == null
            || sourceRenderer.bones == null || prefabVis.m_visual == null)
            return false;

        // The mesh follows the player's model index in the prefab's model list, falling back to
        // the prefab body mesh. The material prefers the live player's body material over that
        // model's base material.
        int modelIndex = visEquip.GetModelIndex();
        Mesh mesh = null;
        Material sourceMaterial = null;
        if (prefabVis.m_models != null && modelIndex >= 0 && modelIndex < prefabVis.m_models.Length
            && prefabVis.m_models[modelIndex] != null)
        {
            mesh = prefabVis.m_models[modelIndex].m_mesh;
            sourceMaterial = prefabVis.m_models[modelIndex].m_baseMaterial;
        }
        if (mesh == null)
            mesh = sourceRenderer.sharedMesh;
        Material material = visEquip.m_bodyModel != null && visEquip.m_bodyModel.sharedMaterial != null
            ? visEquip.m_bodyModel.sharedMaterial : sourceMaterial;
        if (mesh == null || material == null)
            return false;

        Transform sourceVisual = prefabVis.m_visual.transform;
        _model = new GameObject($"LNE_RacePreviewModel_{racePrefab}");
        _model.transform.SetParent(_root.transform, false);
        _model.transform.localPosition = Vector3.zero;
        _model.transform.localRotation = Quaternion.identity;

        // The map starts with the prefab visual mapped to _model, so copied bone chains stop there
        // and hang directly under the clone. Bones keep the prefab's local transforms, which gives
        // the rest pose.
        Dictionary<Transform, Transform> copies = new() { [sourceVisual] = _model.transform };
        Transform[] sourceBones = sourceRenderer.bones;
        Transform[] bones = new Transform[sourceBones.Length];
        for (int i = 0; i < sourceBones.Length; i++)
        {
            // A null bone slot stays null in the copy, which keeps bone indices aligned with the
            // mesh's bone weights. A bone outside the visual aborts the whole build.
            if (sourceBones[i] == null)
                continue;
            bones[i] = CopyBone(sourceBones[i], sourceVisual, copies);
            if (bones[i] == null)
            {
                DestroyCurrentModel();
                return false;
            }
        }

        // The body object goes under the copy of the renderer's original parent, or under _model
        // when that parent lies outside the visual.
        Transform parent = CopyBone(sourceRenderer.transform.parent, sourceVisual, copies)
                           ?? _model.transform;
        GameObject bodyObject = new("LNE_MidgarPreviewPart_body");
        bodyObject.transform.SetParent(parent, false);
        bodyObject.transform.localPosition = sourceRenderer.transform.localPosition;
        bodyObject.transform.localRotation = sourceRenderer.transform.localRotation;
        bodyObject.transform.localScale = sourceRenderer.transform.localScale;
        SkinnedMeshRenderer renderer = bodyObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = sourceRenderer.rootBone != null
            ? CopyBone(sourceRenderer.rootBone, sourceVisual, copies) : null;
        renderer.quality = sourceRenderer.quality;
        // The prefab renderer's local bounds are copied with offscreen updates turned off, so the
        // bounds stay as given.
        renderer.localBounds = sourceRenderer.localBounds;
        renderer.updateWhenOffscreen = false;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Copia del material del cuerpo, en blanco y sin texturas de armadura.
        Material body = new Material(material);
        if (body.HasProperty("_Color"))
            body.SetColor("_Color", Color.white);
        ClearArmorTextures(body, visEquip);
        _ownedMaterials.Add(body);
        renderer.sharedMaterial = body;
        _model.SetActive(true);
        SetLayerRecursively(_model.transform, PreviewLayer);
        LowerArms(_model.transform);
        FrameClone();
        Debug.Log("[LNE RacePreview] Midgar: modelo limpio (sin pose ni armadura).");
        return true;
    }

    /// <summary>
    /// Copies t and, recursively, any ancestors not yet copied, up to visualRoot. Every copy is
    /// memoized in copies, so shared ancestors are created only once. Example: Hips under Armature
    /// under the visual creates Armature under _model, then Hips under Armature. Returns null for
    /// null input or for any transform outside visualRoot.
    /// </summary>
    private static Transform CopyBone(Transform t, Transform visualRoot,
        Dictionary<Transform, Transform> copies)
    {
        if (t == null)
            return null;
        if (copies.TryGetValue(t, out Transform copied))
            return copied;
        if (!t.IsChildOf(visualRoot))
            return null;
        Transform parentCopy = CopyBone(t.parent, visualRoot, copies);
        if (parentCopy == null)
            return null;
        GameObject node = new(t.name);
        Transform nodeTransform = node.transform;
        nodeTransform.SetParent(parentCopy, false);
        nodeTransform.localPosition = t.localPosition;
        nodeTransform.localRotation = t.localRotation;
        nodeTransform.localScale = t.localScale;
        copies[t] = nodeTransform;
        return nodeTransform;
    }

    /// <summary>
    /// Midgar fallback: bakes every active skinned mesh of the live player except the body renderer
    /// into static parts under a new _model, then frames on the player's body bounds.
    /// </summary>
    private static bool RebuildVanillaPlayerClone(Player source, string racePrefab)
    {
        GameObject visual = source?.m_visEquipment?.m_visual;
        if (visual == null)
        {
            LNE_Logger.Debug("[LNE RacePreview] Visual vanilla no disponible para Midgar.");
            return false;
        }

        _model = new GameObject($"LNE_RacePreviewModel_{racePrefab}");
        _model.transform.SetParent(_root.transform, false);
        _model.transform.localPosition = Vector3.zero;
        _model.transform.localRotation = Quaternion.identity;
        Transform visualRoot = visual.transform;
        SkinnedMeshRenderer[] renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        int copiedCount = 0;
        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (renderer == null || renderer.sharedMesh == null)
                continue;
            if (renderer == source.m_visEquipment.m_bodyModel
                || !renderer.gameObject.activeInHierarchy)
                continue;
            if (BakeRendererInto(renderer, visualRoot, false))
                copiedCount++;
        }

        // Each baked part gets its own material copies with the armor layers cleared, and those
        // copies are tracked for destruction.
        foreach (MeshRenderer renderer in _model.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                    continue;
                materials[i] = new Material(materials[i]);
                ClearArmorTextures(materials[i], source.m_visEquipment);
                _ownedMaterials.Add(materials[i]);
            }

            renderer.sharedMaterials = materials;
        }

        // When nothing was baked, the empty model is destroyed and the preview stays blank.
        if (copiedCount <= 0)
        {
            DestroyCurrentModel();
            Debug.Log("[LNE RacePreview] Midgar: no se encontraron mallas del player para copiar.");
            return false;
        }

        // El encuadre parte de los bounds del cuerpo del jugador. Cada pieza copiada entra solo
        // si su centro queda cerca de esa caja y su tamaño no es desproporcionado; las demás se
        // descartan.
        Nullable<Bounds> bodyBounds = default;
        SkinnedMeshRenderer sourceBody = source.m_visEquipment.m_bodyModel;
        if (sourceBody != null)
        {
            // The body bounds are moved into visualRoot space by transforming the center and all
            // eight corners. This is the space the baked parts were placed in.
            Bounds framing = new(
                visualRoot.InverseTransformPoint(sourceBody.bounds.center),
                Vector3.zero);
            foreach (Vector3 corner in Corners(sourceBody.bounds))
                framing.Encapsulate(visualRoot.InverseTransformPoint(corner));
            bodyBounds = framing;
        }

        int discarded = 0;
        if (bodyBounds.HasValue)
        {
            Bounds framing = bodyBounds.Value;
            // Example: a body 1.8 units tall gives a limit of max(1.5, 2.16) = 2.16. A piece is
            // kept when its center is within that distance and its bounds diagonal is at most
            // three times the body's.
            float limit = Mathf.Max(1.5f, framing.size.y * 1.2f);
            foreach (MeshRenderer renderer in _model.GetComponentsInChildren<MeshRenderer>(true))
            {
                Bounds pieceBounds = renderer.bounds;
                Vector3 cloneCenter = _model.transform.InverseTransformPoint(pieceBounds.center);
                if (Vector3.Distance(cloneCenter, framing.center) <= limit
                    && pieceBounds.size.magnitude <= framing.size.magnitude * 3f)
                {
                    framing.Encapsulate(_model.transform.InverseTransformPoint(pieceBounds.min));
                    framing.Encapsulate(_model.transform.InverseTransformPoint(pieceBounds.max));
                }
                else
                {
                    // La malla horneada no se libera al destruir el objeto: se destruye aparte.
                    MeshFilter discardedFilter = renderer.GetComponent<MeshFilter>();
                    if (discardedFilter != null && discardedFilter.sharedMesh != null)
                        UnityEngine.Object.Destroy(discardedFilter.sharedMesh);
                    UnityEngine.Object.Destroy(renderer.gameObject);
                    discarded++;
                }
            }

            // The enlarged box is stored back, so FrameClone fits the kept pieces and not just the
            // body.
            bodyBounds = framing;
        }

        Debug.Log(
            $"[LNE RacePreview] Midgar: {(copiedCount - discarded).ToString()} piezas copiadas"
            + $"{(discarded > 0 ? $", {discarded.ToString()} quitadas (tela fuera de lugar)." : ".")}");

        _model.SetActive(true);
        SetLayerRecursively(_model.transform, PreviewLayer);

        if (bodyBounds.HasValue)
            FrameClone(bodyBounds.Value);
        else
            FrameClone();
        return true;
    }

    private static float SafeScaleRatio(float value, float root)
    {
        return Mathf.Abs(root) > 0.0001f ? value / root : value;
    }

    /// <summary>
    /// Only meshes carrying the bake prefix are destroyed, since other meshes on the clone belong
    /// to prefabs. Object.Destroy takes effect later in the frame, but _model is cleared at once so
    /// a new clone can be built right away. The material list is emptied so no material is
    /// destroyed twice.
    /// </summary>
    private static void DestroyCurrentModel()
    {
        if (_model == null)
            return;

        MeshFilter[] filters = _model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            Mesh mesh = filters[i]?.sharedMesh;
            if (mesh != null && mesh.name.StartsWith("LNE_MidgarPreviewMesh_"))
                UnityEngine.Object.Destroy(mesh);
        }

        UnityEngine.Object.Destroy(_model);
        _model = null;
        foreach (Material material in _ownedMaterials)
        {
            if (material != null)
                UnityEngine.Object.Destroy(material);
        }
        _ownedMaterials.Clear();
    }

    // Encuadre sobre el clon. Si se pasan bounds locales del modelo, se usan en vez de
    // Renderer.bounds.
    private static void FrameClone(Nullable<Bounds> modelLocalBounds = default)
    {
        // An axis-aligned box measured on a turned model would come out wider than the model
        // itself.
        if (_model == null || _camera == null)
            return;

        // Se mide sin rotación y el yaw se reaplica después.
        Quaternion pose = _model.transform.localRotation;
        _model.transform.localRotation = Quaternion.identity;

        Bounds bounds = new(_model.transform.position, Vector3.one);
        bool hasBounds = false;
        // When local bounds are given, their eight corners are moved to world space. Otherwise the
        // box grows to cover every enabled renderer's world bounds, starting from the first one.
        if (modelLocalBounds.HasValue)
        {
            Bounds local = modelLocalBounds.Value;
            bounds = new Bounds(_model.transform.TransformPoint(local.center), Vector3.zero);
            foreach (Vector3 corner in Corners(local))
                bounds.Encapsulate(_model.transform.TransformPoint(corner));
            hasBounds = true;
        }
        else
        {
            foreach (Renderer renderer in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                    continue;
                }
                bounds.Encapsulate(renderer.bounds);
            }
        }

        _model.transform.localRotation = pose;

        if (!hasBounds)
        {
            LNE_Logger.Debug("[LNE RacePreview] El clon no contiene renderers visibles.");
            return;
        }

        // Example: a clone 2 units tall gets its focus 0.08 above the box center, a _modelHeight
        // of 2 and a base distance of max(3.2, 4.3) = 4.3. Very short clones still get at least
        // 0.5 height and 3.2 distance.
        _focus = _root.transform.InverseTransformPoint(
            bounds.center + Vector3.up * bounds.size.y * 0.04f);
        _modelHeight = Mathf.Max(0.5f, bounds.size.y);
        _baseDistance = Mathf.Max(3.2f, bounds.size.y * 2.15f);
        ApplyView();
        Dirty = true;
    }

    /// <summary>
    /// Returns the eight corners of the box from its center and extents.
    /// </summary>
    private static Vector3[] Corners(Bounds b)
    {
        Vector3 c = b.center;
        Vector3 e = b.extents;
        return
        [
            c + new Vector3(-e.x, -e.y, -e.z), c + new Vector3(e.x, -e.y, -e.z),
            c + new Vector3(-e.x, e.y, -e.z), c + new Vector3(e.x, e.y, -e.z),
            c + new Vector3(-e.x, -e.y, e.z), c + new Vector3(e.x, -e.y, e.z),
            c + new Vector3(-e.x, e.y, e.z), c + new Vector3(e.x, e.y, e.z)
        ];
    }

    /// <summary>
    /// Restores the default view and turns the auto-turn back on.
    /// </summary>
    internal static void ResetView()
    {
        _yaw = 0f;
        _pitch = 0f;
        _zoom = 1f;
        _pan = Vector2.zero;
        _userControlled = false;
        Dirty = true;
    }

    /// <summary>
    /// A horizontal drag adds FillIntensity (0.45) degrees of yaw per pixel, so 100 pixels turn the
    /// model 45°. A vertical drag moves pitch by 0.25° per pixel against its sign, kept within -30
    /// to 40.
    /// </summary>
    internal static void Orbit(Vector2 pixelDelta)
    {
        _userControlled = true;
        _yaw += pixelDelta.x * FillIntensity;
        _pitch = Mathf.Clamp(_pitch - pixelDelta.y * 0.25f, -30f, 40f);
        Dirty = true;
    }

    internal static void Pan(Vector2 pixelDelta)
    {
        _userControlled = true;
        // The step per pixel grows with distance and shrinks with zoom: a base distance of 4.3 at
        // zoom 1 gives about 0.0069 units per pixel. Each axis is clamped to ±60% of the model
        // height, for example ±1.2 for a 2-unit model.
        float scale = 0.0016f * _baseDistance / _zoom;
        float limit = _modelHeight * 0.6f;
        _pan.x = Mathf.Clamp(_pan.x - pixelDelta.x * scale, -limit, limit);
        _pan.y = Mathf.Clamp(_pan.y - pixelDelta.y * scale, -limit, limit);
        Dirty = true;
    }

    internal static void Zoom(float scroll)
    {
        if (Mathf.Abs(scroll) > 10f) scroll /= 120f; // convierte deltas de rueda en pasos
        // Example: a raw delta of 120 becomes one step and multiplies zoom by 1.15. Steps are
        // capped at ±3 and zoom stays within 1 to 5, so the camera never moves past the framed
        // distance. A zero step changes nothing and leaves the auto-turn on.
        scroll = Mathf.Clamp(scroll, -3f, 3f);
        if (Mathf.Abs(scroll) < 0.0001f) return;
        _userControlled = true;
        _zoom = Mathf.Clamp(_zoom * (1f + 0.15f * scroll), 1f, MaxZoom);
        Dirty = true;
    }

    /// <summary>
    /// Per-frame driver. The auto-turn adds 14° per second (7° for 0.5 s) and forces a render.
    /// Under user control nothing renders until a setter raises Dirty.
    /// </summary>
    internal static void Tick(float elapsed)
    {
        if (_model == null || _camera == null)
            return;

        if (!_userControlled)
        {
            _yaw += AutoTurnSpeed * elapsed;
            Dirty = true;
        }

        // Renderiza solo cuando algo cambió: entre frames la RenderTexture conserva la última
        // imagen.
        if (!Dirty)
            return;

        ApplyView();
        RenderPreview();
        Dirty = false;
    }

    /// <summary>
    /// The model spins about its vertical axis while the camera stays on the +Z side of the focus.
    /// Positive pitch lifts the camera, and the distance is the base distance divided by zoom: 4.3
    /// at zoom 2 gives 2.15.
    /// </summary>
    private static void ApplyView()
    {
        if (_model == null || _camera == null || _root == null)
            return;

        _model.transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        Vector3 focusWorld = _root.transform.TransformPoint(_focus);
        float distance = _baseDistance / Mathf.Clamp(_zoom, 1f, MaxZoom);
        Vector3 offset = Quaternion.Euler(-_pitch, 0f, 0f)
                         * new Vector3(0f, 0.05f, distance);
        _camera.transform.position = focusWorld + offset;
        _camera.transform.LookAt(focusWorld);

        // Pan shifts the camera and its look target by the same camera-space offset, so the view
        // slides without turning.
        Vector3 panOffset = _camera.transform.right * _pan.x + _camera.transform.up * _pan.y;
        _camera.transform.position += panOffset;
        _camera.transform.LookAt(focusWorld + panOffset);
    }

    /// <summary>
    /// Renders one frame with studio lighting. The game's directional light, fog, ambient settings
    /// and sun and ambient shader globals are saved, replaced for this render and restored in
    /// finally, even if Render throws.
    /// </summary>
    private static void RenderPreview()
    {
        if (_camera == null)
            return;

        Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        bool sunWasEnabled = sun != null && sun.enabled;
        bool fog = RenderSettings.fog;
        AmbientMode ambientMode = RenderSettings.ambientMode;
        Color ambient = RenderSettings.ambientLight;
        Vector4 sunDirection = Shader.GetGlobalVector(SunDirId);
        Color sunColor = Shader.GetGlobalColor(SunColorId);
        Color lifeAmbient = Shader.GetGlobalColor(AmbientColorId);

        try
        {
            if (sunWasEnabled)
                sun.enabled = false;
            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = StudioAmbient;

            if (_keyLight != null)
            {
                // The global sun direction points toward the key light (the negative of its
                // forward axis), and the key color is pre-multiplied by its intensity.
                Shader.SetGlobalVector(SunDirId, -_keyLight.transform.forward);
                Shader.SetGlobalColor(SunColorId, KeyColor * KeyIntensity);
                _keyLight.enabled = true;
            }
            Shader.SetGlobalColor(AmbientColorId, StudioAmbient);
            if (_fillLight != null)
                _fillLight.enabled = true;

            _camera.Render();
        }
        finally
        {
            if (_keyLight != null)
                _keyLight.enabled = false;
            if (_fillLight != null)
                _fillLight.enabled = false;
            // The game's sun is switched back on only if it was on before.
            if (sunWasEnabled && sun != null)
                sun.enabled = true;
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.ambientLight = ambient;
            Shader.SetGlobalVector(SunDirId, sunDirection);
            Shader.SetGlobalColor(SunColorId, sunColor);
            Shader.SetGlobalColor(AmbientColorId, lifeAmbient);
        }
    }

    /// <summary>
    /// Besides moving every descendant to the layer, this activates each one, so children that are
    /// inactive in the source also show in the clone.
    /// </summary>
    private static void SetLayerRecursively(Transform root, int layer)
    {
        root.gameObject.SetActive(true);
        root.gameObject.layer = layer;
        foreach (Transform child in root)
            SetLayerRecursively(child, layer);
    }
}
