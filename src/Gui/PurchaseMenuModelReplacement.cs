/*
 * Optionally hooks into a model-replacement plugin, entirely through reflection, to preview a
 * replacement suit on a menu figure. ResolveModelReplacementReflection looks up the plugin's types
 * and members once and caches them in static fields, and every other method calls it or checks
 * those fields first. ResolveSuitReplacementType picks the body type for a suit.
 * BuildCustomSuitPreviewModel then loads that type's prefab through a hidden probe and clones it.
 * It normalizes the clone's height and retargets its materials, then binds its humanoid bones,
 * with offsets from ReadCapturedBoneOffsetInfo, to a stripped copy of the wearer's skeleton before
 * attaching worn cosmetics to the same bone map.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ZENRIRIXInteractions;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        // ModelReplacementAPI — optional preview integration. Reflection-only,
        // mod detection via BepInEx.Chainloader.
        private static bool ResolveModelReplacementReflection()
        {
            // Once a lookup has thrown, the integration stays off for the session, because only
            // the catch below sets _mrapiFailed.
            if (_mrapiFailed) return false;
            // Later calls reuse the cached handles. Success needs only the body type and the load
            // method, the two members the preview build cannot do without; every other handle may
            // be null and each caller checks its own.
            if (_mrapiResolved) return _mrapiBodyType != null && _mrapiLoadAssetsMethod != null;
            // Set before any lookup, so a negative result such as an absent plugin is cached too.
            // The next call then returns false from the line above without searching again.
            _mrapiResolved = true;
            try
            {
                // The plugin must be registered with the BepInEx chainloader, and its assembly is
                // then found by simple name among the loaded assemblies.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("meow.ModelReplacementAPI")) return false;
                System.Reflection.Assembly asm = null;
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "ModelReplacementAPI") { asm = a; break; }
                if (asm == null) return false;

                // GetType with throwOnError false returns null for a missing type, so each group
                // of members is looked up only when its type exists. These static fields are later
                // read with GetValue(null).
                _mrapiApiType = asm.GetType("ModelReplacement.ModelReplacementAPI", false);
                if (_mrapiApiType != null)
                {
                    _mrapiReplacementsDictField = _mrapiApiType.GetField("RegisteredModelReplacements", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiOverrideTypeField = _mrapiApiType.GetField("RegisteredModelReplacementOverride", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiDefaultTypeField = _mrapiApiType.GetField("RegisteredModelReplacementDefault", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiExceptionsListField = _mrapiApiType.GetField("RegisteredModelReplacementExceptions", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }

                // Instance members of the body base type, read from or invoked on components of
                // that type attached to a player or to the probe.
                _mrapiBodyType = asm.GetType("ModelReplacement.BodyReplacementBase", false);
                if (_mrapiBodyType != null)
                {
                    _mrapiModelField = _mrapiBodyType.GetField("replacementModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiDontConvertField = _mrapiBodyType.GetField("DontConvertUnsupportedShaders", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiCosmeticManagerField = _mrapiBodyType.GetField("cosmeticManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiSuitNameProp = _mrapiBodyType.GetProperty("suitName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Only the parameterless overload matches, because Type.EmptyTypes is passed
                    // as the signature.
                    _mrapiLoadAssetsMethod = _mrapiBodyType.GetMethod("LoadAssetsAndReturnModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                // Supplies the rig's root position offset and root scale, which
                // BuildCustomSuitPreviewModel uses to place and size the clone.
                _mrapiOffsetBuilderType = asm.GetType("ModelReplacement.AvatarBodyUpdater.OffsetBuilder", false);
                if (_mrapiOffsetBuilderType != null)
                {
                    _mrapiRootPosOffsetField = _mrapiOffsetBuilderType.GetField("rootPositionOffset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiRootScaleField = _mrapiOffsetBuilderType.GetField("rootScale", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                // Per-bone rotation offset and cosmetic placement fields, consumed only by
                // ReadCapturedBoneOffsetInfo.
                _mrapiRotationOffsetType = asm.GetType("ModelReplacement.AvatarBodyUpdater.RotationOffset", false);
                if (_mrapiRotationOffsetType != null)
                {
                    _mrapiRotOffsetQuatField = _mrapiRotationOffsetType.GetField("offset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiRenderMccField = _mrapiRotationOffsetType.GetField("RenderMCC", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiMccPosField = _mrapiRotationOffsetType.GetField("MCCPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mrapiMccRotField = _mrapiRotationOffsetType.GetField("MCCRotation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                _mrapiMaterialHelperType = asm.GetType("ModelReplacement.Scripts.MaterialHelper", false);
                if (_mrapiMaterialHelperType != null)
                {
                    // A single helper instance is created here and reused for every later material
                    // retarget. Activator.CreateInstance throws without a public parameterless
                    // constructor, which lands in the catch and disables the whole integration.
                    _mrapiMaterialHelperInstance = Activator.CreateInstance(_mrapiMaterialHelperType);
                    // Matched by the exact (Material, Material) signature.
                    // UpgradePreviewReplacementMaterials passes the suit base first and the
                    // original material second.
                    _mrapiGetReplacementMatMethod = _mrapiMaterialHelperType.GetMethod("GetReplacementMaterial", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Material), typeof(Material) }, null);
                }

                // This type is only needed to reach its instance-list field, so the type itself is
                // not cached.
                Type cosmeticManagerType = asm.GetType("ModelReplacement.Monobehaviors.MoreCompanyCosmeticManager", false);
                if (cosmeticManagerType != null)
                    _mrapiCosmeticInstancesField = cosmeticManagerType.GetField("cosmeticInstances", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ;

                // The same success rule as the cached path at the top.
                return _mrapiBodyType != null && _mrapiLoadAssetsMethod != null;
            }
            catch (Exception ex)
            {
                // The flag also keeps the warning to a single log line, since every later call
                // returns at the first check.
                _mrapiFailed = true;
                Plugin.CustomLogger?.LogWarning("[ZENRIRIXMenu] ModelReplacementAPI preview integration disabled: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears MoreCompany cosmetics MRAPI has cached on a BodyReplacementBase.
        /// </summary>
        private static void ClearMrapiPlayerCosmeticCache(PlayerControllerB player)
        {
            // Reflection is resolved on demand, so this works even if nothing else has triggered
            // the lookup yet.
            if (player == null || !ResolveModelReplacementReflection())
                return;
            // Any reflection error leaves the cache as it was and is swallowed.
            try
            {
                // GetComponent(Type) gives null when the player has no replacement body attached.
                Component bodyReplacement = player.GetComponent(_mrapiBodyType);
                if (bodyReplacement == null || _mrapiCosmeticManagerField == null ||
                    _mrapiCosmeticInstancesField == null)
                    return;

                object cosmeticManager = _mrapiCosmeticManagerField.GetValue(bodyReplacement);
                if (cosmeticManager == null)
                    return;

                // Clears the manager's own list in place. A value that is not an IList yields null
                // and nothing happens.
                IList cosmeticInstances = _mrapiCosmeticInstancesField.GetValue(cosmeticManager) as IList;
                cosmeticInstances?.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The player's live MRAPI replacement model, or null (no MRAPI mod, no replacement
        /// on the player, or reflection unavailable).
        /// </summary>
        private static GameObject TryGetLocalReplacementModel(PlayerControllerB player)
        {
            // Even with the body type resolved, the model cannot be read without the model field.
            if (player == null || !ResolveModelReplacementReflection() || _mrapiModelField == null)
                return null;
            try
            {
                Component bodyReplacement = player.GetComponent(_mrapiBodyType);
                if (bodyReplacement == null)
                    return null;
                GameObject model = _mrapiModelField.GetValue(bodyReplacement) as GameObject;
                // This comparison uses Unity's overloaded equality, so a destroyed GameObject
                // still held by the field comes back as a real null.
                return model != null ? model : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replica of MRAPI's BodyReplacementManager suit-type resolution: exceptions (only for
        /// the player's current suit), then the override type, then the per-suit
        /// registration dictionary (requires the target suit name), then the default type.
        /// Result is checked against BodyReplacementBase; abstract or rejected types give null.
        /// </summary>
        private static Type ResolveSuitReplacementType(PlayerControllerB player, int suitId, string suitName)
        {
            // Every failure path returns null, which callers treat as "no replacement for this
            // suit".
            if (!ResolveModelReplacementReflection())
                return null;
            try
            {
                Type result = null;

                // Exceptions apply only when previewing the suit the player already wears. In that
                // case the live body component's concrete type is reused if it appears in the
                // exceptions list.
                if (player != null && suitId == player.currentSuitID)
                {
                    Component current = player.GetComponent(_mrapiBodyType);
                    if (current != null)
                    {
                        IList exceptionsList = _mrapiExceptionsListField?.GetValue(null) as IList;
                        if (exceptionsList != null)
                        {
                            Type currentType = current.GetType();
                            if (exceptionsList.Contains(currentType))
                                result = currentType;
                        }
                    }
                }

                // An override type, when set, wins for every suit and skips the per-suit lookup.
                if (result == null && _mrapiOverrideTypeField != null)
                    result = _mrapiOverrideTypeField.GetValue(null) as Type;

                if (result == null && !string.IsNullOrEmpty(suitName))
                {
                    IDictionary replacements = _mrapiReplacementsDictField?.GetValue(null) as IDictionary;
                    if (replacements != null)
                    {
                        // Registration keys are the suit name lower-cased with its spaces removed,
                        // so "Green Suit" is looked up as "greensuit".
                        string key = suitName.ToLower().Replace(" ", "");
                        if (replacements.Contains(key))
                            result = replacements[key] as Type;
                    }
                }

                // The default type is the last resort, after exceptions, override and per-suit
                // entry all gave nothing.
                if (result == null && _mrapiDefaultTypeField != null)
                    result = _mrapiDefaultTypeField.GetValue(null) as Type;

                // The filter runs once, after selection, and does not fall back. An abstract
                // override type therefore yields null even when a per-suit or default type is
                // registered. Abstract types are excluded because AddComponent cannot create them.
                if (result != null && (!_mrapiBodyType.IsAssignableFrom(result) || result.IsAbstract || _previewRejectedReplacementTypes.Contains(result)))
                    result = null;

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a preview copy of a modified suit from the replacement prefab MRAPI loads for
        /// the suit type. The clone is parented under the preview figure and its bones are
        /// bound to a stripped copy of the player's vanilla skeleton.
        /// </summary>
        private static bool BuildCustomSuitPreviewModel(
            PreviewFigure figure,
            PlayerControllerB player,
            int targetSuitId,
            string targetSuitName,
            Type replacementType,
            bool mirrorSelectedEmote)
        {
            // Declared outside the try so the catch can destroy whatever was already created when
            // a later step throws.
            GameObject probeObject = null;
            GameObject sourcePrefab = null;
            GameObject cloneRoot = null;
            try
            {
                // Type-local body instance that loads the suit prefab for the target suit name.
                probeObject = new GameObject("ZENRIRIX_PreviewSuitProbe");
                probeObject.SetActive(false); // inactive so the probe's Awake doesn't run
                // The probe component only serves as the receiver for the suit name and for the
                // asset-loading call below.
                Component probe = probeObject.AddComponent(replacementType);
                if (probe == null)
                {
                    UnityEngine.Object.Destroy(probeObject);
                    return false;
                }

                // Set before loading so the loader sees the target suit. A null name is passed as
                // an empty string.
                if (_mrapiSuitNameProp != null && _mrapiSuitNameProp.CanWrite)
                    _mrapiSuitNameProp.SetValue(probe, targetSuitName ?? string.Empty, null);

                // Read from the probe's own field value. Only a stored bool true counts, and
                // anything else leaves conversion on.
                bool dontConvert = _mrapiDontConvertField != null && _mrapiDontConvertField.GetValue(probe) is bool dontConvertValue && dontConvertValue;

                // The load method is invoked without arguments. A result that is not a GameObject
                // counts as failure.
                sourcePrefab = _mrapiLoadAssetsMethod.Invoke(probe, null) as GameObject;
                if (sourcePrefab == null)
                {
                    UnityEngine.Object.Destroy(probeObject);
                    return false;
                }

                // The preview always works on this copy, never on what the loader returned.
                cloneRoot = UnityEngine.Object.Instantiate(sourcePrefab);
                cloneRoot.name = "EmployeePreviewReplacementClone";

                Scene sourcePrefabScene = sourcePrefab.scene;
                // A returned object with a valid scene is a live scene instance rather than a
                // prefab asset, so it is destroyed once it has been copied. Assets have an invalid
                // scene and are left alone.
                if (sourcePrefabScene.IsValid() && sourcePrefab != cloneRoot)
                    UnityEngine.Object.Destroy(sourcePrefab);
                // Cleared so the catch will not try to destroy it a second time.
                sourcePrefab = null;
                UnityEngine.Object.Destroy(probeObject);
                probeObject = null;

                // Forced active and placed at the world origin so the bounds measured below are
                // not offset by the prefab's stored transform.
                cloneRoot.SetActive(true);
                cloneRoot.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

                // --- Rig discovery: animator and the offset builder on its rig.
                Animator replacementAnimator = cloneRoot.GetComponentInChildren<Animator>(true);
                // Without an Animator no humanoid bones can be looked up, so the clone is
                // discarded.
                if (replacementAnimator == null)
                {
                    UnityEngine.Object.Destroy(cloneRoot);
                    return false;
                }

                // Root position offset and root scale from the rig's offset builder.
                Vector3 rootPosCompensation = Vector3.zero;
                // With no offset builder the defaults apply: zero position offset and unit scale.
                Vector3 rootScaleCompensation = Vector3.one;
                // The offset builder is searched on the Animator's own object first, then anywhere
                // under the clone, including inactive objects.
                Component rigRootOffsetBuilder = _mrapiOffsetBuilderType != null && replacementAnimator != null
                    ? (((Component)replacementAnimator).GetComponent(_mrapiOffsetBuilderType) ??
                        cloneRoot.GetComponentInChildren(_mrapiOffsetBuilderType, true))
                    : null;
                if (rigRootOffsetBuilder != null)
                {
                    object ro = _mrapiRootPosOffsetField?.GetValue(rigRootOffsetBuilder);
                    // Each type test also covers a missing field, since a null value is not a
                    // Vector3.
                    if (ro is Vector3)
                    {
                        Vector3 roVector = (Vector3)ro;
                        rootPosCompensation = roVector;
                    }

                    object rs = _mrapiRootScaleField?.GetValue(rigRootOffsetBuilder);
                    if (rs is Vector3)
                    {
                        Vector3 rsVector = (Vector3)rs;
                        rootScaleCompensation = rsVector;
                    }
                }

                // No camera of the clone may render.
                foreach (Camera clonedCamera in cloneRoot.GetComponentsInChildren<Camera>(true))
                    clonedCamera.enabled = false;

                // Measure the clone's extents and normalize it to the vanilla figure's height.
                bool anyRenderers = false;
                // Min and max start at zero but are only used after the first real mesh seeds
                // them.
                Vector3 cloneMin = Vector3.zero;
                Vector3 cloneMax = Vector3.zero;
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in cloneRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Each skinned renderer is switched on, with updateWhenOffscreen set, before
                    // its world bounds are read.
                    skinnedMeshRenderer.gameObject.SetActive(true);
                    skinnedMeshRenderer.enabled = true;
                    skinnedMeshRenderer.updateWhenOffscreen = true;
                    Bounds meshBounds = skinnedMeshRenderer.bounds;
                    // Meshes with near-zero extents are skipped so that empty meshes cannot
                    // stretch the box toward the origin.
                    if (meshBounds.extents.sqrMagnitude <= 0.00000001f)
                        continue;
                    // The first mesh that is not empty seeds the box, and later meshes widen it.
                    if (!anyRenderers)
                    {
                        cloneMin = meshBounds.min;
                        cloneMax = meshBounds.max;
                        anyRenderers = true;
                        continue;
                    }

                    cloneMin = Vector3.Min(cloneMin, meshBounds.min);
                    cloneMax = Vector3.Max(cloneMax, meshBounds.max);
                }

                if (anyRenderers)
                {
                    // Half the world-space height of all meshes. For example, bounds from y 0 to
                    // 3.4 give 1.7; with a root scale y of 1 the expected value is 1.465, and
                    // since the gap of 0.235 exceeds 0.02 the scale is multiplied by 1.465/1.7,
                    // about 0.862.
                    float cloneHeight = (cloneMax.y - cloneMin.y) * 0.5f;
                    if (cloneHeight > 0.0001f)
                    {
                        // A root scale y near zero falls back to 1 so the expected height cannot
                        // collapse to zero.
                        float expectedHeight = 1.465f * (Mathf.Abs(rootScaleCompensation.y) > 0.0001f ? Mathf.Abs(rootScaleCompensation.y) : 1f);
                        if (Mathf.Abs(cloneHeight - expectedHeight) > 0.02f)
                        {
                            // After the uniform rescale, the root scale is applied component by
                            // component. A unit root scale leaves the result unchanged.
                            cloneRoot.transform.localScale *= 1.465f / cloneHeight;
                            cloneRoot.transform.localScale =
                                Vector3.Scale(cloneRoot.transform.localScale, rootScaleCompensation);
                        }
                    }
                }

                // --- Materials: retarget the suit's materials through MRAPI's MaterialHelper.
                bool dontConvertShaders = dontConvert;
                // Materials are retargeted before the renderers are enabled. Every material
                // created here is recorded in the figure's CreatedMaterials.
                UpgradePreviewReplacementMaterials(player, cloneRoot, dontConvertShaders, figure.CreatedMaterials);
                bool renderableMeshesFound = false;
                foreach (Renderer renderer in cloneRoot.GetComponentsInChildren<Renderer>(true))
                {
                    // Only skinned and plain mesh renderers are turned on and counted. Other
                    // renderer kinds are left untouched and do not satisfy the check below.
                    if (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                    {
                        renderer.gameObject.SetActive(true);
                        renderer.enabled = true;
                        renderer.renderingLayerMask = 513u;
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        renderableMeshesFound = true;
                    }
                }

                // A clone with nothing drawable is discarded rather than shown as an empty figure.
                if (!renderableMeshesFound)
                {
                    UnityEngine.Object.Destroy(cloneRoot);
                    return false;
                }

                // --- Bone map: the replacement's humanoid bones, read through its Animator,
                // keyed by the vanilla skeleton's bone names.
                bool upperChestFound = replacementAnimator.GetBoneTransform(HumanBodyBones.UpperChest) != null;
                // Keys are the vanilla skeleton's bone names, compared ordinally. Each value pairs
                // the replacement's bone with its offset data.
                Dictionary<string, (Transform bone, CapturedBoneOffsetInfo info)> avatarBonesByLcName =
                    new Dictionary<string, (Transform, CapturedBoneOffsetInfo)>(StringComparer.Ordinal);
                // A null transform records nothing, so humanoid bones the avatar lacks leave no
                // key. A repeated name overwrites the earlier entry, so the spine calls below win
                // over the table.
                void RecordBone(string lcName, Transform boneTransform)
                {
                    if (boneTransform == null)
                        return;
                    avatarBonesByLcName[lcName] = (boneTransform, ReadCapturedBoneOffsetInfo(boneTransform));
                }
                // PreviewModelToAvatarBones supplies the fixed name-to-humanoid-bone pairs.
                for (int i = 0; i < PreviewModelToAvatarBones.Length; i++)
                {
                    (string lcName, HumanBodyBones avatarBone) mapping = PreviewModelToAvatarBones[i];
                    RecordBone(mapping.lcName, replacementAnimator.GetBoneTransform(mapping.avatarBone));
                }

                if (upperChestFound)
                {
                    // With an upper chest the chest maps one spine bone lower.
                    RecordBone("spine.002", replacementAnimator.GetBoneTransform(HumanBodyBones.Chest));
                    RecordBone("spine.003", replacementAnimator.GetBoneTransform(HumanBodyBones.UpperChest));
                }
                else
                {
                    // With no upper chest, the Chest bone maps to spine.003 and spine.002 keeps
                    // whatever the table recorded.
                    RecordBone("spine.003", replacementAnimator.GetBoneTransform(HumanBodyBones.Chest));
                }

                // The "spine" entry is the hips anchor stored in AvatarHips, so the build cannot
                // continue without it.
                if (!avatarBonesByLcName.TryGetValue("spine", out (Transform bone, CapturedBoneOffsetInfo info) figureHips) || figureHips.bone == null)
                {
                    UnityEngine.Object.Destroy(cloneRoot);
                    return false;
                }

                // The replacement clone keeps its own rig and is parented under the preview figure.
                Vector3 cloneScale = cloneRoot.transform.localScale;
                // The measured scale is saved first and reapplied as the local scale under the
                // figure, with position and rotation reset.
                cloneRoot.transform.SetParent(figure.Model.transform, false);
                cloneRoot.transform.localPosition = Vector3.zero;
                cloneRoot.transform.localRotation = Quaternion.identity;
                cloneRoot.transform.localScale = cloneScale;
                // This is only called after the bone map has been read through the Animator.
                StripCloneToRenderComponents(cloneRoot);

                // The wearer's vanilla model is copied to serve as the pose skeleton, so the
                // player must have this child.
                Transform wearerModelTransform = player.transform.Find("ScavengerModel");
                if (wearerModelTransform == null)
                {
                    UnityEngine.Object.Destroy(cloneRoot);
                    return false;
                }
                GameObject livePoseClone = UnityEngine.Object.Instantiate(wearerModelTransform.gameObject, figure.Model.transform, false);
                livePoseClone.name = "EmployeePreviewPoseSkeleton";
                // The copy is pruned to the LOD1 and metarig children named in the call. A missing
                // metarig or spine aborts and destroys both clones.
                DestroyChildrenExcept(livePoseClone.transform, "LOD1", "metarig");
                Transform livePoseModel = livePoseClone.transform.Find("LOD1");
                Transform livePoseArmature = livePoseClone.transform.Find("metarig");
                Transform livePoseSpine = livePoseArmature != null ? livePoseArmature.Find("spine") : null;
                if (livePoseSpine == null)
                {
                    UnityEngine.Object.Destroy(livePoseClone);
                    UnityEngine.Object.Destroy(cloneRoot);
                    return false;
                }
                if (livePoseModel != null)
                    DestroyChildrenExcept(livePoseModel);
                // Only the spine chain is kept under the armature, since every binding resolves
                // beneath it.
                DestroyChildrenExcept(livePoseArmature, "spine");
                ClearCloneCosmetics(livePoseClone);
                // Once stripped, the pose skeleton is bare transforms. It draws nothing and only
                // drives the bindings.
                StripToTransformsOnly(livePoseClone);
                // Bindings are rebuilt from scratch on every build.
                figure.AvatarBoneBindings.Clear();
                foreach (KeyValuePair<string, (Transform bone, CapturedBoneOffsetInfo info)> avatarBone in avatarBonesByLcName)
                {
                    // The "spine" key binds to the spine root itself. Every other name is searched
                    // for anywhere below it.
                    Transform poseBone = string.Equals(avatarBone.Key, "spine", StringComparison.Ordinal)
                        ? livePoseSpine
                        : FindDeepChild(livePoseSpine, avatarBone.Key);
                    // Names with no matching pose bone are skipped rather than failing the build.
                    if (poseBone == null || avatarBone.Value.bone == null)
                        continue;
                    figure.AvatarBoneBindings.Add(new PreviewAvatarBoneBinding
                    {
                        PreviewVanillaBone = poseBone,
                        AvatarBone = avatarBone.Value.bone,
                        RotationOffset = avatarBone.Value.info.Offset
                    });
                }
                // Without a single binding the suit could not follow any pose, so both clones are
                // destroyed.
                if (figure.AvatarBoneBindings.Count == 0)
                {
                    UnityEngine.Object.Destroy(livePoseClone);
                    UnityEngine.Object.Destroy(cloneRoot);
                    return false;
                }
                // Cleared once before both attach calls, which add their bindings to the same list
                // using the same bone map.
                figure.CustomCosmeticBindings.Clear();
                AttachMoreCompanyCosmeticsToCustomSuitPreview(figure, avatarBonesByLcName);
                AttachDondaVestToCustomSuitPreview(figure, player, targetSuitId, avatarBonesByLcName);
                // The layer is set after the suit, the pose skeleton and the cosmetics are all
                // under figure.Model, so every one of them is covered.
                SetLayerRecursively(figure.Model, EmployeePreviewLayer);

                figure.BodyMesh = null; // the replacement clone IS the visible body
                // SourceMesh stays the vanilla player model even though BodyMesh is null.
                figure.SourceMesh = player.thisPlayerModel;
                figure.SourcePlayer = player;
                figure.SpineRoot = livePoseSpine;
                figure.ReplacementCloneRoot = cloneRoot.transform;
                // Falls back to the skeleton clone's root when it has no LOD1 child.
                figure.ModelTransformRef = livePoseModel != null ? livePoseModel : livePoseClone.transform;
                figure.AvatarHips = figureHips.bone;
                figure.RootPositionOffset = rootPosCompensation;
                figure.UsesReplacement = true;

                // Copy the wearer's pose onto the pose skeleton unless the selected emote
                // was mirrored onto it.
                figure.BonePairs.Clear();
                {
                    // The path is looked up from the wearer's live model, not from the copy.
                    Transform wearerArmatureRoot = wearerModelTransform.Find("metarig/spine");
                    if (wearerArmatureRoot != null)
                    {
                        BuildPreviewBonePairs(wearerArmatureRoot, livePoseSpine, figure.BonePairs);
                        // Mirroring is tried only when requested. The plain pose copy runs when
                        // mirroring is not requested or does not succeed.
                        if (!mirrorSelectedEmote || !TryMirrorSelectedEmotePose())
                            CopyPreviewPose(figure.BonePairs);
                    }
                }
                // Bounds are measured only after the replacement has been posed, so they reflect
                // the final pose.
                PoseCustomSuitPreviewFromSkeleton(figure);
                MeasureFigureBounds(figure);

                return true;
            }
            catch (Exception ex)
            {
                // Cleanup follows the same rule as the try: only a scene instance of the loaded
                // object is destroyed.
                if (sourcePrefab != null)
                {
                    Scene sourcePrefabScene = sourcePrefab.scene;
                    if (sourcePrefabScene.IsValid() && sourcePrefab != cloneRoot)
                        UnityEngine.Object.Destroy(sourcePrefab);
                }
                if (probeObject != null)
                    UnityEngine.Object.Destroy(probeObject);
                if (cloneRoot != null)
                    UnityEngine.Object.Destroy(cloneRoot);
                // A single warning per session, whatever replacement type fails later.
                if (!_employeePreviewReplacementWarned)
                {
                    _employeePreviewReplacementWarned = true;
                    Plugin.CustomLogger?.LogWarning("[ZENRIRIXMenu] Custom suit preview build failed (" +
                                                    replacementType?.Name + "): " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Reads MRAPI's RotationOffset data for one bone. Safe default — identity rotation,
        /// render cosmetics.
        /// </summary>
        private static CapturedBoneOffsetInfo ReadCapturedBoneOffsetInfo(Transform bone)
        {
            // These defaults are returned whenever the bone, the offset type or the component is
            // missing: identity rotations, zero position, and cosmetics rendered.
            CapturedBoneOffsetInfo info = new CapturedBoneOffsetInfo
            {
                Offset = Quaternion.identity,
                RenderMcc = true,
                MccPosition = Vector3.zero,
                MccRotation = Quaternion.identity
            };
            if (bone == null || _mrapiRotationOffsetType == null)
                return info;
            try
            {
                // Only the bone's own GameObject is searched, not its children.
                Component offset = bone.GetComponent(_mrapiRotationOffsetType);
                if (offset == null)
                    return info;
                object value = _mrapiRotOffsetQuatField?.GetValue(offset);
                // Each field is applied on its own, so a missing or mistyped field keeps its
                // default.
                if (value is Quaternion)
                {
                    Quaternion quaternion = (Quaternion)value;
                    info.Offset = quaternion;
                }

                value = _mrapiRenderMccField?.GetValue(offset);
                if (value is bool)
                {
                    bool renderMcc = (bool)value;
                    info.RenderMcc = renderMcc;
                }

                value = _mrapiMccPosField?.GetValue(offset);
                if (value is Vector3)
                {
                    Vector3 mccPosition = (Vector3)value;
                    info.MccPosition = mccPosition;
                }

                value = _mrapiMccRotField?.GetValue(offset);
                if (value is Quaternion)
                {
                    Quaternion mccRotation = (Quaternion)value;
                    info.MccRotation = mccRotation;
                }
            }
            catch
            {
            }
            // If a later read throws, the values already read are kept.
            return info;
        }

        /// <summary>
        /// Retargets every material of a replacement-suit preview clone through MRAPI's
        /// MaterialHelper (via reflection), based on a copy of the vanilla suit material.
        /// Each original material is retargeted once and the result shared by all of its
        /// renderers; every new material is tracked in createdMaterials.
        /// </summary>
        private static void UpgradePreviewReplacementMaterials(
            PlayerControllerB player,
            GameObject clone,
            bool dontConvertShaders,
            List<Material> createdMaterials)
        {
            // Returns without changes when the suit opts out of shader conversion or the helper
            // could not be created.
            if (dontConvertShaders || clone == null ||
                _mrapiMaterialHelperInstance == null || _mrapiGetReplacementMatMethod == null)
                return;

            // Vanilla suit look: first non-null suit material of the ship's unlockable list,
            // then the player model's material.
            Material vanillaSuit = ResolveDefaultVanillaSuitMaterial(player);
            if (vanillaSuit == null)
                return;

            // Fresh copy of the vanilla suit material used as the retarget base.
            Material suit = new Material(vanillaSuit);
            // The base copy is recorded first so it is tracked even if no material gets replaced.
            createdMaterials.Add(suit);

            // Keyed by material reference. Three renderers sharing one material invoke the helper
            // once and share the result.
            Dictionary<Material, Material> upgraded = new Dictionary<Material, Material>();
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so edits only take effect when the
                // array is assigned back below.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                    continue;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original = materials[i];
                    // Null slots and slots without a shader are left as they are.
                    if (original == null || original.shader == null)
                        continue;
                    if (!upgraded.TryGetValue(original, out Material replacement))
                    {
                        try
                        {
                            replacement = _mrapiGetReplacementMatMethod.Invoke(
                                _mrapiMaterialHelperInstance, new object[] { suit, original }) as Material;
                        }
                        catch
                        {
                            replacement = original; // retarget refused one material — keep it
                        }
                        // A null result keeps the original. Only a distinct new material is
                        // recorded for tracking.
                        if (replacement == null)
                            replacement = original;
                        else if (replacement != original)
                            createdMaterials.Add(replacement);
                        // The outcome is cached even when it is unchanged, so a refused material
                        // is not retried for later renderers.
                        upgraded[original] = replacement;
                    }
                    if (replacement != original)
                    {
                        materials[i] = replacement;
                        changed = true;
                    }
                }
                // Renderers are only reassigned when at least one slot actually changed.
                if (changed)
                    renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// MRAPI's vanilla-suit-look resolution: the first non-null suitMaterial of the ship's
        /// unlockable list, falling back to the player model's material.
        /// </summary>
        private static Material ResolveDefaultVanillaSuitMaterial(PlayerControllerB player)
        {
            // The null-conditional chain gives null when no StartOfRound instance or unlockable
            // list exists, which skips straight to the fallback.
            List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables != null)
            {
                // Entries that are null, or have no suit material, are passed over until the first
                // usable one.
                for (int i = 0; i < unlockables.Count; i++)
                    if (unlockables[i]?.suitMaterial != null)
                        return unlockables[i].suitMaterial;
            }
            // Null when there is no player or no player model, in which case
            // UpgradePreviewReplacementMaterials does nothing.
            return player != null && player.thisPlayerModel != null
                ? player.thisPlayerModel.sharedMaterial
                : null;
        }

        /// <summary>
        /// Destroys every non-Transform component on root and its hierarchy, leaving a bare
        /// transform skeleton.
        /// </summary>
        private static void StripToTransformsOnly(GameObject root)
        {
            if (root == null)
                return;
            // Inactive objects are included, so disabled parts of the hierarchy are stripped as
            // well.
            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                // Transforms cannot be removed as components, so they are kept and form the
                // skeleton.
                if (components[i] is Transform)
                    continue;
                // Destroy is deferred to the end of the frame, so the components still exist until
                // then.
                UnityEngine.Object.Destroy(components[i]);
            }
        }

        /// <summary>
        /// Attaches the local player's selected MoreCompany cosmetics to the replacement-suit
        /// preview: render-only clones of the cosmetic instances at 0.38x scale, bound to the
        /// replacement's bones with MRAPI's per-bone cosmetic position and rotation offsets.
        /// </summary>
        private static void AttachMoreCompanyCosmeticsToCustomSuitPreview(
            PreviewFigure figure,
            Dictionary<string, (Transform bone, CapturedBoneOffsetInfo info)> avatarBonesByLcName)
        {
            // Both the instances field and the selection field must resolve, or nothing is
            // attached.
            ResolveMCReflection();
            if (_mcInstancesField == null || _mcSelectedField == null)
                return;
            // Both are static fields, read without an instance.
            IList selected = _mcSelectedField.GetValue(null) as IList;
            if (selected == null || selected.Count == 0)
                return; // nothing equipped
            IDictionary instances = _mcInstancesField.GetValue(null) as IDictionary;
            if (instances == null || instances.Count == 0)
                return;
            try
            {
                // Each selection attaches independently. A skipped one does not stop the rest, but
                // an exception ends the loop.
                foreach (System.Object selection in selected)
                {
                    string rawKey = CosmeticSelectionKey(selection);
                    if (string.IsNullOrEmpty(rawKey))
                        continue;
                    System.Object cosmeticInstance = FindMoreCompanyCosmeticInstance(instances, rawKey);
                    Component source = cosmeticInstance as Component;
                    if (source == null || source.gameObject == null)
                        continue;
                    // The cosmetic type is upper-cased invariantly before mapping. A missing type
                    // becomes an empty string, and a lookup that gives no bone skips that
                    // cosmetic.
                    string cosmeticType = _mcCosmeticTypeField?.GetValue(cosmeticInstance)?.ToString()?.ToUpperInvariant() ?? string.Empty;
                    string lcBone = MapCosmeticTypeToLcBone(cosmeticType);
                    if (string.IsNullOrEmpty(lcBone) ||
                        !avatarBonesByLcName.TryGetValue(lcBone, out (Transform bone, CapturedBoneOffsetInfo info) avatarBone) ||
                        avatarBone.bone == null)
                        continue; // bone absent on this replacement, or cosmetic type unmappable
                    CapturedBoneOffsetInfo mccInfo = avatarBone.info;
                    if (!mccInfo.RenderMcc)
                        continue; // the suit wouldn't render this cosmetic in-game either
                    // An explicit cosmetic rotation is used as given. If it is identity and the
                    // bone has a non-identity offset, the inverse of that offset is used instead,
                    // so an offset of 90 degrees about Y gives -90 degrees about Y.
                    Quaternion poseFix = mccInfo.MccRotation;
                    if (poseFix == Quaternion.identity && mccInfo.Offset != Quaternion.identity)
                        poseFix = Quaternion.Inverse(mccInfo.Offset);
                    // Cloned under the figure's model rather than under the bone. The binding
                    // places it at the bone each frame.
                    GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, figure.Model.transform, false);
                    clone.name = "PreviewMCC_" + rawKey;
                    clone.SetActive(true);
                    // Scaled to 0.38 of the source's local scale, so a source scale of 1 becomes
                    // 0.38.
                    clone.transform.localScale = source.transform.localScale * 0.38f;
                    StripCloneToRenderComponents(clone);
                    EnablePreviewRenderersOnObject(clone);
                    // Records the clone together with the avatar bone and that bone's cosmetic
                    // position and rotation offsets.
                    figure.CustomCosmeticBindings.Add(new PreviewCustomCosmeticBinding
                    {
                        CosmeticTransform = clone.transform,
                        AvatarBone = avatarBone.bone,
                        PositionOffset = mccInfo.MccPosition,
                        EffectiveRotationOffset = poseFix
                    });
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged. Cosmetics bound before the exception stay in
                // the list.
                if (!_previewCosmeticsWarned)
                {
                    _previewCosmeticsWarned = true;
                    Plugin.CustomLogger?.LogWarning("[ZENRIRIXMenu] custom suit preview cosmetics failed: " + ex.Message);
                }
            }
        }
    }
}
