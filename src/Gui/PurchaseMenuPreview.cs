/*
 * The purchase menu's player preview: a figure of the local player in the inspected suit, staged
 * far below the level with its own camera and light, rendered into a texture that the inspector
 * shows and that dragging turns. A model-replacement suit is built by
 * PurchaseMenuModelReplacement.cs; otherwise the figure copies the player's body mesh and wears
 * the suit's material. Suit cards get pictures of their suits through the same stage, one per due
 * frame. Every step runs guarded: a failure logs once and leaves the preview offline while the
 * menu keeps working.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        private const int PreviewTextureSide = 512;

        /// <summary>
        /// Runs one preview step. Only the first exception logs a warning, because the flag stays
        /// set after that. Every failure tears the rig down, so the next PrepareEmployeePreviewRig
        /// starts from nothing instead of a half-built stage.
        /// </summary>
        private static void GuardEmployeePreview(Action step)
        {
            try { step(); }
            catch (Exception ex)
            {
                if (!_employeePreviewWarned)
                {
                    _employeePreviewWarned = true;
                    Plugin.Log?.LogWarning("[PlayerMenu] the player preview is offline: " + ex.Message);
                }
                // Releasing nulls _employeePreviewTexture, which SyncEmployeePreviewViewport reads
                // as offline and answers by showing the offline marker.
                ReleaseEmployeePreviewResources();
            }
        }

        /// <summary>
        /// Builds the stage once: a root object placed at EmployeePreviewOrigin, with a
        /// square-aspect camera and a spotlight as its children. Because the early return comes
        /// first, the ticker is added only when a rig is freshly built while _root exists.
        /// </summary>
        private static void PrepareEmployeePreviewRig()
        {
            if (_employeePreviewRoot != null) return;
            _employeePreviewRoot = new GameObject("ZENRIRIX_EmployeePreview");
            // Kept across scene loads, so the root has to be destroyed explicitly in
            // ReleaseEmployeePreviewResources.
            Object.DontDestroyOnLoad(_employeePreviewRoot);
            _employeePreviewRoot.transform.position = EmployeePreviewOrigin;
            var cameraObject = new GameObject("PreviewCamera");
            cameraObject.transform.SetParent(_employeePreviewRoot.transform, false);
            _employeePreviewCamera = cameraObject.AddComponent<Camera>();
            _employeePreviewCamera.aspect = 1f;
            // The camera stays disabled so it draws only on explicit Render() calls: the warm-up
            // render, the throttled render and suit-picture passes.
            _employeePreviewCamera.enabled = false;
            // A single-bit mask, so only objects on EmployeePreviewLayer are drawn; this is why
            // BuildFigure sets that layer on every part of a figure.
            _employeePreviewCamera.cullingMask = 1 << EmployeePreviewLayer;
            // The 24-bit depth buffer lets the figure's own parts hide one another correctly.
            _employeePreviewTexture = new RenderTexture(PreviewTextureSide, PreviewTextureSide, 24);
            _employeePreviewCamera.targetTexture = _employeePreviewTexture;
            var lightObject = new GameObject("PreviewSpotlight");
            lightObject.transform.SetParent(_employeePreviewRoot.transform, false);
            _employeePreviewSpotlight = lightObject.AddComponent<Light>();
            if (_root != null && _employeePreviewTicker == null) _employeePreviewTicker = _root.AddComponent<EmployeePreviewTicker>();
        }

        /// <summary>Rebuilds the figure when the inspected suit or the player's look changed.</summary>
        private static void RefreshEmployeePreviewModel()
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (_employeePreviewRoot == null || player == null) return;
            // The selected suit is shown unless none is selected (a negative id) or the comparison
            // asks for the worn suit. For example, with selection 3 and ShowWorn false the figure
            // wears suit 3; with ShowWorn true it wears player.currentSuitID.
            int suitId = _selectedSuitId >= 0 && (_suitCompare == null || !_suitCompare.ShowWorn) ? _selectedSuitId : player.currentSuitID;
            PreviewFigure figure = _employeePreviewFigure;
            // A rebuild happens only when the model is marked stale, missing, or wearing a
            // different suit, so calling this every tick usually costs one comparison.
            if (!_employeePreviewModelStale && figure.Model != null && figure.SuitId == suitId) return;
            _employeePreviewModelStale = false;
            // The old model is released first so two figures never stand on the stage together.
            figure.Release();
            BuildFigure(figure, player, suitId, _employeePreviewRoot.transform);
            FrameEmployeePreview(figure, Vector3.zero);
        }

        /// <summary>
        /// Puts the camera and the spotlight in front of a figure standing at stageOffset in the
        /// preview rig, at the distance and height its measured bounds need.
        /// </summary>
        private static void FrameEmployeePreview(PreviewFigure figure, Vector3 stageOffset)
        {
            if (_employeePreviewCamera == null) return;
            // The solve uses the camera aspect, which the rig fixes at 1 to match the square
            // texture.
            PreviewCameraFrame frame = PlayerPreviewFraming.SolveCameraFrame(figure.FramingBounds, _employeePreviewCamera.aspect);
            _employeePreviewCamera.fieldOfView = frame.FieldOfView;
            _employeePreviewCamera.nearClipPlane = frame.NearClip;
            _employeePreviewCamera.farClipPlane = frame.FarClip;
            // Adding stageOffset lets one solved frame serve a figure at the rig origin or one on
            // the suit-card stage. The identity rotation keeps the camera looking along the rig's
            // forward axis.
            _employeePreviewCamera.transform.localPosition = stageOffset + new Vector3(frame.CameraX, frame.CameraY, frame.CameraZ);
            _employeePreviewCamera.transform.localRotation = Quaternion.identity;
            if (_employeePreviewSpotlight != null)
                _employeePreviewSpotlight.transform.localPosition = stageOffset + new Vector3(frame.SpotlightX, frame.SpotlightY, frame.SpotlightZ);
        }

        private static void BuildFigure(PreviewFigure figure, PlayerControllerB player, int suitId, Transform stage)
        {
            List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            // A missing list or an id outside it gives a null suit, so the replacement lookup and
            // the builder receive a null name.
            UnlockableItem suit = unlockables != null && suitId >= 0 && suitId < unlockables.Count ? unlockables[suitId] : null;
            Type replacement = ResolveSuitReplacementType(player, suitId, suit?.unlockableName);
            figure.SuitId = suitId;
            figure.SourcePlayer = player;
            // The custom model is used only when a replacement type resolves and the builder
            // reports success; otherwise the plain body copy is built.
            if (replacement != null && BuildCustomSuitPreviewModel(figure, player, suitId, suit?.unlockableName, replacement, false))
            {
                figure.Model.transform.SetParent(stage, false);
            }
            else
            {
                // The fallback figure is a bare SkinnedMeshRenderer that references the player's
                // mesh asset rather than a copy of it.
                figure.Model = new GameObject(figure.ModelName);
                figure.Model.transform.SetParent(stage, false);
                figure.SourceMesh = player.thisPlayerModel;
                figure.BodyMesh = figure.Model.AddComponent<SkinnedMeshRenderer>();
                if (player.thisPlayerModel != null) figure.BodyMesh.sharedMesh = player.thisPlayerModel.sharedMesh;
                // The suit's own material comes first, then the player's default one; if both are
                // missing, the renderer keeps its default material.
                Material material = suit?.suitMaterial ?? ResolveDefaultVanillaSuitMaterial(player);
                if (material != null) figure.BodyMesh.sharedMaterial = material;
            }
            SetLayerRecursively(figure.Model, EmployeePreviewLayer);
            // Bounds are measured only after the model sits on its stage, because
            // MeasureFigureBounds takes renderer world bounds relative to the model's world
            // position.
            MeasureFigureBounds(figure);
        }

        private static void WarmEmployeePreviewRender()
        {
            // One immediate render gives the texture content before the throttled render first
            // comes due.
            RefreshEmployeePreviewModel();
            if (_employeePreviewCamera != null) _employeePreviewCamera.Render();
        }

        private static void TickEmployeePreview()
        {
            if (_employeePreviewRoot == null) return;
            RefreshEmployeePreviewModel();
            // The shown yaw is the base yaw plus the drag offset, so dragging never changes
            // _employeePreviewCurrentYaw itself.
            if (_employeePreviewFigure.Model != null)
                _employeePreviewFigure.Model.transform.localRotation = Quaternion.Euler(0f, _employeePreviewCurrentYaw + _employeePreviewYawOffset, 0f);
        }

        private static void SyncEmployeePreviewViewport(bool force)
        {
            RawImage image = _inspector?.PlayerPreviewTexture;
            if (image == null) return;
            // Passing force rebinds the texture even when it is already set; otherwise it is
            // assigned only when it differs.
            if (force || image.texture != _employeePreviewTexture) image.texture = _employeePreviewTexture;
            // The offline marker is shown exactly while no preview texture exists.
            if (_inspector.PreviewOffline != null) _inspector.PreviewOffline.gameObject.SetActive(_employeePreviewTexture == null);
        }

        private static void RenderEmployeePreviewIfDue()
        {
            // Unscaled time keeps renders coming while the time scale is zero.
            if (_employeePreviewCamera == null || Time.unscaledTime < _nextEmployeePreviewRenderAt) return;
            // The next due time counts from now rather than from the previous due time, so a late
            // frame produces one render instead of a burst.
            _nextEmployeePreviewRenderAt = Time.unscaledTime + EmployeePreviewRenderInterval;
            _employeePreviewCamera.Render();
        }

        private static void ReleaseEmployeePreviewResources()
        {
            // The figure is released before its parent root is destroyed. The fields are nulled at
            // once, even though Destroy takes effect later, so PrepareEmployeePreviewRig builds a
            // fresh root.
            _employeePreviewFigure.Release();
            if (_employeePreviewRoot != null) Object.Destroy(_employeePreviewRoot);
            // Release frees the texture's GPU memory; the reference is dropped two lines below.
            if (_employeePreviewTexture != null) _employeePreviewTexture.Release();
            _employeePreviewRoot = null;
            _employeePreviewCamera = null;
            _employeePreviewSpotlight = null;
            _employeePreviewTexture = null;
            // Marking the model stale makes the next rig rebuild its figure even if the suit is
            // unchanged.
            _employeePreviewModelStale = true;
        }

        internal static void ReleaseEmployeePreview()
        {
            // The full teardown also frees the suit-card figure, every cached picture and the
            // ticker. The guarded failure path frees only the rig.
            ReleaseEmployeePreviewResources();
            _suitCardFigure.Release();
            _suitPictures.ReleaseAll(picture => picture.Release());
            if (_employeePreviewTicker != null) Object.Destroy(_employeePreviewTicker);
            _employeePreviewTicker = null;
        }

        /// <summary>
        /// Each unit of horizontal drag turns the figure half a degree the opposite way; for
        /// example, deltaX 20 lowers the offset by 10.
        /// </summary>
        private static void RotateEmployeePreview(float deltaX) => _employeePreviewYawOffset -= deltaX * 0.5f;

        /// <summary>Shows the preview in the inspector and lets a drag over it turn the figure.</summary>
        private static void BindPlayerPreview()
        {
            if (_inspector == null) return;
            // The two steps are guarded separately, so a rig failure still shows the panel with
            // its offline marker.
            GuardEmployeePreview(PrepareEmployeePreviewRig);
            _inspector.PlayerPreview.gameObject.SetActive(true);
            // The drag handler is added only once, however often the preview is bound.
            if (_inspector.PlayerPreview.GetComponent<PlayerPreviewDragHandler>() == null)
                _inspector.PlayerPreview.gameObject.AddComponent<PlayerPreviewDragHandler>();
            GuardEmployeePreview(() => RefreshEmployeePreviewModel());
            SyncEmployeePreviewViewport(true);
        }

        // ---------------------------------------------------------------- figure helpers

        /// <summary>Keeps only what draws: transforms, renderers and their meshes.</summary>
        private static void StripCloneToRenderComponents(GameObject root)
        {
            // Animator components survive alongside transforms, renderers and mesh filters.
            // Everything else is destroyed immediately so the clone is already inert within the
            // same frame.
            foreach (Component part in root.GetComponentsInChildren<Component>(true))
                if (!(part is Transform) && !(part is Renderer) && !(part is MeshFilter) && !(part is Animator)) Object.DestroyImmediate(part);
        }

        private static void DestroyChildrenExcept(Transform parent, params string[] keep)
        {
            // Walking backwards keeps the remaining indices valid while DestroyImmediate removes
            // children.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (Array.IndexOf(keep, child.name) < 0) Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        /// The search is depth-first in child order, the first match wins, and the parent itself is
        /// never compared.
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string name)
        {
            if (parent == null) return null;
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindDeepChild(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null) return;
            foreach (Transform part in root.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = layer;
        }

        /// <summary>Pairs each model bone with the rig bone of the same name.</summary>
        private static void BuildPreviewBonePairs(Transform modelRoot, Transform riggedSpine, List<(Transform model, Transform riggedSpine)> pairs)
        {
            pairs.Clear();
            if (modelRoot == null || riggedSpine == null) return;
            foreach (Transform rigged in riggedSpine.GetComponentsInChildren<Transform>(true))
            {
                // For the rig's root bone, a same-named descendant of the model is preferred, then
                // the model root itself if its name matches. Other bones are sought among
                // descendants only.
                Transform model = rigged == riggedSpine ? FindDeepChild(modelRoot, rigged.name) ?? (modelRoot.name == rigged.name ? modelRoot : null) : FindDeepChild(modelRoot, rigged.name);
                if (model != null) pairs.Add((model, rigged));
            }
        }

        private static void CopyPreviewPose(List<(Transform model, Transform riggedSpine)> pairs)
        {
            foreach ((Transform model, Transform rigged) in pairs)
            {
                if (model == null || rigged == null) continue;
                // Only local position and rotation are copied, so the copied pose matches only
                // where paired bones have matching parent chains.
                model.localPosition = rigged.localPosition;
                model.localRotation = rigged.localRotation;
            }
        }

        private static void PoseCustomSuitPreviewFromSkeleton(PreviewFigure figure)
        {
            // Bindings missing either bone are skipped. Each avatar bone gets the vanilla bone's
            // world rotation composed with its stored offset; positions are untouched.
            foreach (PreviewAvatarBoneBinding binding in figure.AvatarBoneBindings)
                if (binding.AvatarBone != null && binding.PreviewVanillaBone != null)
                    binding.AvatarBone.rotation = binding.PreviewVanillaBone.rotation * binding.RotationOffset;
        }

        private static void MeasureFigureBounds(PreviewFigure figure)
        {
            // The scratch list is shared between figures and cleared on every call.
            _previewRendererBoundsScratch.Clear();
            if (figure.Model == null) return;
            Vector3 origin = figure.Model.transform.position;
            foreach (Renderer renderer in figure.Model.GetComponentsInChildren<Renderer>(true))
            {
                Bounds bounds = renderer.bounds;
                // Centres become offsets from the model's position, while sizes stay in world
                // units. For example, a model at y -500 with a renderer centred at y -499.1 gives
                // a local centre y of 0.9.
                _previewRendererBoundsScratch.Add(new PreviewLocalBounds(bounds.center.x - origin.x, bounds.center.y - origin.y, bounds.center.z - origin.z,
                    bounds.size.x, bounds.size.y, bounds.size.z));
            }
            figure.HasBounds = PlayerPreviewFraming.TryCombineRendererBounds(_previewRendererBoundsScratch, out PreviewLocalBounds combined);
            // Resting and active bounds both start at the combined value; if combining fails, both
            // keep their previous values.
            if (figure.HasBounds) figure.RestingBounds = figure.ActiveBounds = combined;
        }

        /// <summary>No emote is previewed in this build, so there is never a pose to mirror.</summary>
        private static bool TryMirrorSelectedEmotePose() => false;

        private static void EnablePreviewRenderersOnObject(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only each renderer's own object is activated; inactive parents stay as they are.
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
            }
        }

        /// <summary>The suit's vest, a child named after it on the wearer, rides the figure's chest.</summary>
        private static void AttachDondaVestToCustomSuitPreview(PreviewFigure figure, PlayerControllerB player, int suitId, Dictionary<string, (Transform bone, CapturedBoneOffsetInfo info)> bonesByName)
        {
            // The vest may sit anywhere under the player. The copy needs a live "spine.003" bone
            // in the map.
            Transform vest = FindDeepChild(player?.transform, "DondaVest");
            if (vest == null || bonesByName == null || !bonesByName.TryGetValue("spine.003", out var chest) || chest.bone == null) return;
            // Parented without keeping world space, so the copy keeps its local offset under the
            // chest bone. It is then stripped to drawing parts.
            GameObject copy = Object.Instantiate(vest.gameObject, chest.bone, false);
            StripCloneToRenderComponents(copy);
            figure.SourceVest = copy.transform;
        }

        // ---------------------------------------------------------------- suit pictures

        private static void ClearSuitPictureSlots() => _suitPictures.ClearSlots();

        private static bool TryGetSuitPicture(int suitId, out RenderTexture picture) => _suitPictures.TryGetShown(suitId, out picture);

        private static void RegisterSuitPictureSlot(int suitId, CosmeticCardView card) =>
            _suitPictures.Register(suitId, new SuitPictureSlot(card.Icon, card.IconPane));

        private static SuitPictureKey SuitPictureKeyFor(SuitPictureSlot slot)
        {
            Color backdrop = slot.IconPane != null ? slot.IconPane.color : Color.black;
            // A picture key differs whenever the cosmetic signature or the card pane's colour
            // differs. A missing pane counts as black, and a missing state as an empty signature.
            return new SuitPictureKey(_cosmeticState?.Signature ?? string.Empty, backdrop.r, backdrop.g, backdrop.b);
        }

        // The icon stays hidden until its picture arrives, so the slot is live while its card's pane shows.
        private static bool IsSuitPictureSlotLive(SuitPictureSlot slot) => slot.Icon != null && slot.IconPane != null && slot.IconPane.gameObject.activeInHierarchy;

        /// <summary>Renders at most one due suit picture per frame, on the suit card stage.</summary>
        private static void RenderNextSuitPictureIfDue()
        {
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (_employeePreviewRoot == null || player == null) return;
            // The picture store decides which single suit, slot and key are due this frame; when
            // nothing is due, nothing is built.
            if (!_suitPictures.TryTakeDue(Time.frameCount, SuitPictureSlotIsLive, SuitPictureKeyOf, out int suitId, out SuitPictureSlot slot, out SuitPictureKey key)) return;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The previous card figure is released before the next one is built.
            _suitCardFigure.Release();
            var stage = new GameObject("SuitCardStage").transform;
            stage.SetParent(_employeePreviewRoot.transform, false);
            stage.localPosition = SuitCardStageOffset;
            BuildFigure(_suitCardFigure, player, suitId, stage);
            Canvas canvas = _root != null ? _root.GetComponent<Canvas>() : null;
            // The side follows the icon's height and the canvas scale. A missing icon passes
            // height 0, and a missing canvas passes a scale of 1.
            int side = PlayerPreviewFraming.SuitCardPictureSide(slot.Icon != null ? slot.Icon.rectTransform.rect.height : 0f, canvas != null ? canvas.scaleFactor : 1f);
            var picture = new RenderTexture(side, side, 24);
            // The inspector camera is borrowed: its target is swapped to the picture and framed on
            // the card stage, rendered, then restored.
            RenderTexture previous = _employeePreviewCamera.targetTexture;
            _employeePreviewCamera.targetTexture = picture;
            FrameEmployeePreview(_suitCardFigure, SuitCardStageOffset);
            _employeePreviewCamera.Render();
            _employeePreviewCamera.targetTexture = previous;
            // The camera is reframed on the inspector figure so its next render is not framed for
            // the card.
            FrameEmployeePreview(_employeePreviewFigure, Vector3.zero);
            Object.Destroy(stage.gameObject);
            // The elapsed milliseconds and the frame number go to the store together with the
            // picture and its key.
            _suitPictures.Store(suitId, picture, in key, watch.Elapsed.TotalMilliseconds, Time.frameCount);
            if (slot.Icon == null) return;
            // The icon is revealed only now that its picture has arrived.
            slot.Icon.texture = picture;
            slot.Icon.gameObject.SetActive(true);
        }
    }
}
