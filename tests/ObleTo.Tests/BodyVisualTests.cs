/*
 * Tests of how the plugin reshapes and moves a player's body. Most tests turn the local player
 * into a race inside TrollOrcElfDrowTests.AsRace, change some state, let the plugin react by
 * running engine frames with EngineLoop, and then assert on the body, gear, cloth, ragdoll, camera
 * or ZDO values. Remote peers come from GameStandIn.AddRemotePlayer, with their race written into
 * their ZDO. Each test removes its peers in a finally block or after its race scope ends. The
 * local player, ObjectDB, the console cheat flag and the camera distance are shared by every test
 * in the "plugin" collection, so each test puts back what it changes. State is always written
 * first and frames are run before anything is read back.
 */
using System;
using System.Linq;
using ObleTo;
using ObleTo.Systems;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace ObleTo.Tests
{
    // Body, visuals and movement (J87–J96): race model, scale, gear fit, capes, eyebrows, tail, ragdoll, camera, casts, riding.
    [Collection("plugin")]
    public sealed class BodyVisualTests
    {
        private readonly PluginFixture _fixture;
        private readonly ITestOutputHelper _out;
        public BodyVisualTests(PluginFixture fixture, ITestOutputHelper output) { _fixture = fixture; _out = output; }

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Reads a non-public field through HarmonyLib's AccessTools, looked up on the runtime type
        /// of the target, and casts it to T. The camera and skin tests use it to inspect the
        /// plugin's private state.
        /// </summary>
        private static T Field<T>(object target, string name) => (T)HarmonyLib.AccessTools.Field(target.GetType(), name).GetValue(target);
        /// <summary>
        /// GetStableHashCode gives the same int on every peer. The owner's write and the remote
        /// reads therefore address the same ZDO entry.
        /// </summary>
        private static readonly int RacePrefabKey = "LNE_CurrentRacePrefab".GetStableHashCode();

        /// <summary>
        /// Searches every descendant, inactive ones included, and returns the first object whose
        /// name has the race-visual prefix. It returns null when no race visual exists, and the
        /// tests use that to check removal.
        /// </summary>
        private static GameObject RaceVisual(Player player) =>
            player.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name.StartsWith("LNE_RaceVisual_"));

        /// <summary>Another peer's player, in front of the local one, with the race its owner wrote into the ZDO.</summary>
        private static Player Remote(string name, long peer, string race)
        {
            // A new peer's player, placed 2 m ahead of the local one along its forward axis.
            Player remote = GameStandIn.AddRemotePlayer(name, peer);
            remote.transform.position = Local.transform.position + Local.transform.forward * 2f;
            // A null race writes nothing. The mount tests rely on this to get an unraced carrier.
            if (race != null) remote.m_nview.GetZDO().Set(RacePrefabKey, race);
            // Three frames let the plugin see the ZDO value and build the peer's visuals before
            // the caller inspects them.
            EngineLoop.Run(3);
            return remote;
        }

        // ---------------------------------------------------------------- J87 race model over the base body

        [Fact]
        public void J87_TheRaceModelIsDrawnOverTheHiddenBaseBodyHereAndOnAnotherPeersPlayer()
        {
            // Declared outside the race scope so the peer can still be removed after AsRace has
            // restored the local player.
            Player remote = null;
            TrollOrcElfDrowTests.AsRace("troll", () =>
            {
                GameObject visual = RaceVisual(Local);
                Assert.NotNull(visual);
                // The race visual shares its parent with the base body model, so both sit at the
                // same place in the hierarchy.
                Assert.Same(Local.m_visEquipment.m_bodyModel.transform.parent, visual.transform.parent);
                var marker = visual.GetComponent<VisEquipmentPatches.LNE_RaceBodyMarker>();
                // The marker sorts the visual's renderers into body and face lists, and these are
                // checked by renderer name.
                Assert.Equal(new[] { "body" }, marker.BodyRenderers.Select(r => r.name));
                Assert.Equal(new[] { "Caratroll" }, marker.FaceRenderers.Select(r => r.name));
                // Skinned to the base body's root bone, so the game's animation drives the race
                // mesh while the base mesh stays disabled.
                Assert.Same(Local.m_visEquipment.m_bodyModel.rootBone, marker.BodyRenderers[0].rootBone);
                Assert.False(Local.m_visEquipment.m_bodyModel.enabled);

                // Another peer's troll, female, with the Zandalar skin its owner published.
                remote = Remote("Zul", 7501L, "LNE_Troll");
                // The model index and the female appearance index written to the ZDO pick the body
                // mesh and skin. The three frames that follow let the peer's visual pick up both.
                remote.m_visEquipment.SetModel(1);
                remote.m_nview.GetZDO().Set("LNE_TrollAppearanceFemale_v1".GetStableHashCode(), 3);
                EngineLoop.Run(3);
                GameObject remoteVisual = RaceVisual(remote);
                Assert.Equal(new[] { "Cuerpotrollfemeninop" }, remoteVisual.GetComponent<VisEquipmentPatches.LNE_RaceBodyMarker>().BodyRenderers.Select(r => r.name));
                Assert.False(remote.m_visEquipment.m_bodyModel.enabled);
                var skin = remoteVisual.GetComponent<LNE_TrollTextureState>();
                // The chosen skin is read from the texture state's private "_body" field.
                Assert.Equal("Trollfemale_body_zandalartroll_02.png", Field<Texture>(skin, "_body").name);
            });
            // After AsRace returns, frames must pass before the race visual is gone and the base
            // body is enabled again.
            EngineLoop.Run(3);
            Assert.Null(RaceVisual(Local));
            Assert.True(Local.m_visEquipment.m_bodyModel.enabled);
            GameStandIn.RemoveRemotePlayer(remote);

            // A Tiefling peer wears its own body on the game's bones, and its tail, which runs along z, swings.
            remote = Remote("Kael", 7503L, "LNE_Tiefling");
            try
            {
                // Each call to RaceVisual searches again, so every check here works on the peer's
                // current visual.
                var tiefling = RaceVisual(remote).GetComponent<VisEquipmentPatches.LNE_RaceBodyMarker>();
                Assert.Equal(new[] { "body" }, tiefling.BodyRenderers.Select(r => r.name));
                // The tail race's body is bound to the game's own bone objects, not to copies:
                // both renderers share the same first bone.
                Assert.Same(remote.m_visEquipment.m_bodyModel.bones[0], tiefling.BodyRenderers[0].bones[0]);
                Assert.False(remote.m_visEquipment.m_bodyModel.enabled);
                SkinnedMeshRenderer tail = RaceVisual(remote).GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "ColaHombre");
                Assert.NotNull(tail.GetComponent<LNE_RaceTailMotion>());
                // Mesh.vertices returns a copy. Comparing it with a read taken 30 frames later
                // shows that the tail motion rewrites the mesh vertices.
                Vector3[] before = tail.sharedMesh.vertices;
                EngineLoop.Run(30);
                Assert.NotEqual(before, tail.sharedMesh.vertices);
            }
            finally { GameStandIn.RemoveRemotePlayer(remote); }
        }

        // ---------------------------------------------------------------- J88 race scale and collision

        [Fact]
        public void J88_TheOwnerWritesTheRaceScaleAndEveryPeerAppliesItWithTheCapsule()
        {
            Player remote = null;
            TrollOrcElfDrowTests.AsRace("troll", () =>
            {
                // The owner's absolute scale is read back from the ZDO, with 0 as the fallback,
                // and checked to 3 decimals.
                Assert.Equal(1.09f, Local.m_nview.GetZDO().GetFloat("LNE_RaceScaleAbs", 0f), 3);
                Assert.Equal(1.09f, Local.transform.localScale.y, 3);
                // The raw capsule shrinks by the scale, so the scaled body keeps the game's collision size.
                Assert.Equal(1.85f / 1.09f, Local.m_collider.height, 3);
                Assert.Equal(1.85f, Local.GetHeight(), 3);

                remote = Remote("Cairne", 7502L, "LNE_Tauren");
                // The peer's scale is written straight into its ZDO. The 20 frames give the
                // applying code time to set both transform and capsule: 1.85 / 1.3 ≈ 1.423.
                remote.m_nview.GetZDO().Set("LNE_RaceScaleAbs", 1.3f);
                EngineLoop.Run(20);
                Assert.Equal(1.3f, remote.transform.localScale.x, 3);
                Assert.Equal(1.85f / 1.3f, remote.m_collider.height, 3);
            });
            EngineLoop.Run(3);
            // Once the race is gone, the local scale is back to 1.
            Assert.Equal(1f, Local.transform.localScale.y, 3);
            GameStandIn.RemoveRemotePlayer(remote);
        }

        // ---------------------------------------------------------------- J89 gear fit, J90 capes

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected + ", got " + actual);

        /// <summary>
        /// The local player as a tauren wearing test gear, one item a type: "attach_skin" models (a skinned mesh, a
        /// cloth one for capes) for armour, "attach" models for the rest. All is taken off and forgotten afterwards.
        /// </summary>
        private static void TaurenWearing(Action<VisEquipment> body, params (ItemDrop.ItemData.ItemType Type, Skills.SkillType Skill)[] gear)
        {
            // The holder is inactive, so the item prefabs created under it stay inactive in the
            // hierarchy and their components don't run as live objects.
            var holder = new GameObject("_GearTestItems");
            holder.SetActive(false);
            var worn = new System.Collections.Generic.List<ItemDrop.ItemData>();
            TrollOrcElfDrowTests.AsRace("tauren", () =>
            {
                try
                {
                    // Each tuple creates, registers and equips one item prefab, so gear types must
                    // not repeat.
                    foreach (var (type, skill) in gear)
                    {
                        var prefab = new GameObject("LNE_Test" + type);
                        prefab.transform.SetParent(holder.transform, false);
                        ItemDrop drop = prefab.AddComponent<ItemDrop>();
                        // The name includes the item type. That makes each test item unique, and
                        // the lookup in the inventory below depends on it.
                        drop.m_itemData.m_shared.m_name = "$item_test" + type;
                        drop.m_itemData.m_shared.m_itemType = type;
                        drop.m_itemData.m_shared.m_skillType = skill;
                        // The drop prefab is kept on the item data so teardown can take the same
                        // prefab back out of ObjectDB.
                        drop.m_itemData.m_dropPrefab = prefab;
                        // Chest and Shoulder items get an "attach_skin" model with a
                        // SkinnedMeshRenderer. Shoulder also gets a MagicaCloth, which is the cape
                        // case. Other types get a plain "attach" child.
                        bool armour = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Shoulder;
                        var model = new GameObject(armour ? "attach_skin" : "attach");
                        model.transform.SetParent(prefab.transform, false);
                        if (armour)
                        {
                            var mesh = new GameObject(type + "Mesh");
                            mesh.transform.SetParent(model.transform, false);
                            mesh.AddComponent<SkinnedMeshRenderer>();
                            if (type == ItemDrop.ItemData.ItemType.Shoulder) mesh.AddComponent<MagicaCloth2.MagicaCloth>();
                        }
                        // The prefab is registered in ObjectDB and the registers are rebuilt
                        // before the item is added to the inventory.
                        ObjectDB.instance.m_items.Add(prefab);
                        ObjectDB.instance.UpdateRegisters();
                        Local.GetInventory().AddItem(prefab, 1);
                        // Last picks the item just added among any with the same name. The list is
                        // kept for teardown.
                        worn.Add(Local.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name));
                        Local.EquipItem(worn[worn.Count - 1]);
                    }
                    // Three frames let the visual equipment build the item instances before the
                    // callback inspects them.
                    EngineLoop.Run(3);
                    body(Local.m_visEquipment);
                }
                finally
                {
                    // Resets the race overrides the callbacks change: weapon scale, chest width,
                    // cape off and fit off. Without this, the next test inherits them.
                    GameStandIn.RunConsole("lnerace reset");
                    foreach (ItemDrop.ItemData item in worn)
                    {
                        Local.UnequipItem(item);
                        Local.GetInventory().RemoveItem(item);
                        // Unequipped, removed from the inventory and taken out of ObjectDB, so the
                        // registers can be rebuilt without the test prefabs.
                        ObjectDB.instance.m_items.Remove(item.m_dropPrefab);
                    }
                    ObjectDB.instance.UpdateRegisters();
                    EngineLoop.Run(2);
                }
            });
            // The holder and all test prefabs under it are destroyed only after AsRace has
            // restored the player.
            UnityEngine.Object.DestroyImmediate(holder);
        }

        /// <summary>
        /// A bone of the base body, found by name. Single throws if the name is missing or appears
        /// twice.
        /// </summary>
        private static Transform Bone(string name) => Local.m_visEquipment.m_bodyModel.bones.Single(b => b.name == name);

        [Fact]
        public void J89_ATaurensArmourWeaponAndHelmetAreFittedToItsBonesWithTheLneraceOverrides()
        {
            TaurenWearing(vis =>
            {
                // The chest's skin moves from the body's bones onto the tauren's fit bones; Spine2's has the tauren's
                // chest size, inflated by "armor" (1.04).
                SkinnedMeshRenderer chest = vis.m_chestItemInstances[0].GetComponentInChildren<SkinnedMeshRenderer>();
                // Every chest bone is replaced by a fit bone. None of the body's own bones remain
                // in the chest's skin.
                Assert.All(chest.bones, b => Assert.StartsWith("LNE_ArmorFit_", b.name));
                Transform spine2 = chest.bones.Single(b => b.name == "LNE_ArmorFit_Spine2");
                // The fit bone is a child of the body's Spine2, so it follows the animation while
                // carrying its own scale.
                Assert.Same(Bone("Spine2"), spine2.parent);
                // Worked example: (1.541, 1.375, 1.7633) × 1.04 ≈ (1.6026, 1.43, 1.8338).
                Near(new Vector3(1.541f, 1.375f, 1.7633f) * 1.04f, spine2.localScale);

                // The battleaxe's hand point sits where the tauren's hand fit puts it, with the tauren's great-axe offset.
                var handFit = Matrix4x4.TRS(new Vector3(-0.0218f, 0.0164f, -0.0194f), new Quaternion(0.0275f, -0.0079f, -0.1365f, 0.9902f), new Vector3(1.9171f, 1.583f, 2.3424f));
                Near(handFit.MultiplyPoint3x4(new Vector3(-0.00209f, -0.001f, 0.00033f)), vis.m_rightHand.localPosition);
                // The held item takes one uniform weapon scale, 1.25 unless "lnerace weapon" sets another.
                Near(Vector3.one * 1.25f, vis.m_rightHand.localScale);
                // The console command changes the weapon scale, and two frames apply it to the
                // hand point.
                GameStandIn.RunConsole("lnerace weapon 2");
                EngineLoop.Run(2);
                Near(Vector3.one * 2f, vis.m_rightHand.localScale);

                // The helmet grows with the tauren's size.
                Assert.NotEqual(1f, Local.transform.localScale.y);
                // The helmet's local y scale equals the player's own local scale.
                Assert.Equal(Local.transform.localScale.y, vis.m_helmetItemInstance.transform.localScale.y, 4);

                // J38's "lnerace chest 0.8": the chest's fit bones thin in width and depth, not in length.
                GameStandIn.RunConsole("lnerace chest 0.8");
                EngineLoop.Run(2);
                // Worked example: x = 1.541 × 0.8 × 1.04 ≈ 1.2821, y stays 1.43, z = 1.7633 × 0.8
                // × 1.04 ≈ 1.4671. The spine2 captured earlier is reused, so this expects the same
                // fit bone to be rescaled, not replaced.
                Near(new Vector3(1.541f * 0.8f, 1.375f, 1.7633f * 0.8f) * 1.04f, spine2.localScale);
            }, (ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None), (ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes),
               (ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None));
        }

        [Fact]
        public void J90_ATaurensCapeHangsOnTheCapeRigAndItsClothCollidesWithTheTaurensMovingBody()
        {
            TaurenWearing(vis =>
            {
                // The cape is the first instance of the shoulder item.
                GameObject cape = vis.m_shoulderItemInstances[0];
                // The cloth was given the tauren's body colliders instead of the character's own (restored afterwards).
                // (The newest set: an earlier rig's lingers for its cloth's last two seconds.)
                Transform colliders = Local.transform.Cast<Transform>().Last(t => t.name == "LNE_CapeBodyColliders");
                // Assert.Equal compares the two collider collections element by element, in order.
                Assert.Equal(colliders.GetComponentsInChildren<MagicaCloth2.ColliderComponent>(), cape.GetComponentInChildren<MagicaCloth2.MagicaCloth>().colliderList);
                Assert.Equal(12, colliders.childCount);
                // The game's own cloth collider list is left empty while the race colliders are in
                // use.
                Assert.Empty(vis.m_clothColliders);
                // The cape's skin hangs on the cape rig's copies of the bones.
                Assert.All(cape.GetComponentInChildren<SkinnedMeshRenderer>().bones, b => Assert.StartsWith("LNE_RaceCapeRig_", b.name));

                // Every frame the colliders follow the body: a raised arm takes its collider along.
                Transform arm = Bone("LeftArm"), forearm = Bone("LeftForeArm");
                // Multiplying on the left turns the arm by 60° about the z axis of its parent,
                // raising it.
                arm.localRotation = Quaternion.Euler(0f, 0f, -60f) * arm.localRotation;
                EngineLoop.Frame();
                // After one frame, the upper-arm collider sits at the midpoint between the arm and
                // forearm bones.
                Near((arm.position + forearm.position) * 0.5f, colliders.Find("LNE_Cape_LeftUpperArm").position);
            }, (ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None));
        }

        [Fact]
        public void J89_J90_CapeOffAndFitOffPutTheGearBackOnTheBodysOwnBones()
        {
            TaurenWearing(vis =>
            {
                // "lnerace cape off": the cape is attached again, plain: the body's bones and the character's own colliders.
                GameStandIn.RunConsole("lnerace cape off");
                EngineLoop.Run(3);
                GameObject cape = vis.m_shoulderItemInstances[0];
                // With the cape rig off, the cape's skin uses exactly the body's bone array again.
                Assert.Equal(vis.m_bodyModel.bones, cape.GetComponentInChildren<SkinnedMeshRenderer>().bones);
                Assert.Empty(cape.GetComponentInChildren<MagicaCloth2.MagicaCloth>().colliderList);

                // "lnerace off": the chest goes back to the body's bones and the hand point to its rest.
                SkinnedMeshRenderer chest = vis.m_chestItemInstances[0].GetComponentInChildren<SkinnedMeshRenderer>();
                // Before "lnerace off", the chest is still on fit bones. This makes the later
                // equality a real change.
                Assert.NotEqual(vis.m_bodyModel.bones, chest.bones);
                GameStandIn.RunConsole("lnerace off");
                EngineLoop.Run(2);
                Assert.Equal(vis.m_bodyModel.bones, chest.bones);
                // With fitting off, the hand point returns to the zero local position.
                Assert.Equal(Vector3.zero, vis.m_rightHand.localPosition);
            }, (ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None), (ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes),
               (ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None));
        }

        // ---------------------------------------------------------------- J91 eyebrows and hair colour

        [Fact]
        public void J91_ADwarfGetsItsEyebrowsOnTheBodyBonesColouredLikeTheHair()
        {
            TrollOrcElfDrowTests.AsRace("enano", () =>
            {
                VisEquipment vis = Local.m_visEquipment;
                // The brows are found by name directly under the visual equipment's transform.
                Transform brows = vis.transform.Find("LNE_Visual_CejasEnano");
                Assert.NotNull(brows);
                // No ZNetView on the brows, so they are not a networked object.
                Assert.Null(brows.GetComponent<ZNetView>());
                SkinnedMeshRenderer brow = brows.GetComponentInChildren<SkinnedMeshRenderer>(true);
                Assert.Same(vis.m_bodyModel.rootBone, brow.rootBone);
                // The brow is weighted to the Head bone alone.
                Assert.Same(vis.m_bodyModel.bones.Single(b => b.name == "Head"), brow.bones.Single());
                Assert.True(brow.enabled);

                // Both the renderer's property block at material index 0 and its shared material
                // must take the hair colour, with alpha 1.
                vis.SetHairColor(new Vector3(0.8f, 0.3f, 0.1f));
                var block = new MaterialPropertyBlock();
                brow.GetPropertyBlock(block, 0);
                Assert.Equal(new Color(0.8f, 0.3f, 0.1f, 1f), block.GetColor("_Color"));
                Assert.Equal(new Color(0.8f, 0.3f, 0.1f, 1f), brow.sharedMaterial.color);
            });
            EngineLoop.Run(3);
            // Once the race is removed, the brow object is gone too.
            Assert.Null(Local.m_visEquipment.transform.Find("LNE_Visual_CejasEnano"));
        }

        // ---------------------------------------------------------------- J92 tail motion

        [Fact]
        public void J92_ATaurensTailSwingsOnItsOwnCopyOfTheTailMesh()
        {
            // The tail mesh bundled with the race prefab, taken from ObjectDB before the race is
            // applied.
            Mesh bundled = ObjectDB.instance.GetItemPrefab("LNE_Tauren").GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "Cola").sharedMesh;
            // Its vertices are read here, as a copy, to prove later that the bundled mesh is never
            // written.
            Vector3[] rest = bundled.vertices;
            TrollOrcElfDrowTests.AsRace("tauren", () =>
            {
                SkinnedMeshRenderer tail = RaceVisual(Local).GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "Cola");
                Assert.NotNull(tail.GetComponent<LNE_RaceTailMotion>());
                // The live tail has its own mesh instance, so moving it leaves the shared asset
                // untouched.
                Assert.NotSame(bundled, tail.sharedMesh);
                Vector3[] before = tail.sharedMesh.vertices;
                EngineLoop.Run(30);
                Assert.NotEqual(before, tail.sharedMesh.vertices);
                Assert.Equal(rest, bundled.vertices);
            });
        }

        // ---------------------------------------------------------------- J93 race corpse ragdoll

        [Fact]
        public void J93_ATrollsCorpseShowsTheTrollBodyFollowingTheRagdollBonesAndAnUndeadsItsOwnBody()
        {
            // Kept outside the race scope so the corpse can be destroyed after AsRace restores the
            // player.
            Ragdoll ragdoll = null;
            TrollOrcElfDrowTests.AsRace("troll", () =>
            {
                try
                {
                    var hit = new HitData();
                    // A huge blunt hit, so a single Damage call kills the player outright.
                    hit.m_damage.m_blunt = 1e6f;
                    Local.Damage(hit);
                    Assert.True(Local.IsDead());
                    EngineLoop.Run(5);
                    // FindObjectsOfTypeAll also finds inactive objects. Single requires exactly
                    // one ragdoll carrying the race ragdoll visual.
                    ragdoll = Resources.FindObjectsOfTypeAll<Ragdoll>().Single(r => r.GetComponent<LNE_RaceRagdollVisual>() != null);
                    Transform corpse = ragdoll.GetComponentsInChildren<Transform>(true).Single(t => t.name == "LNE_RaceRagdoll_LNE_Troll");
                    Assert.False(ragdoll.m_mainModel.enabled);
                    Assert.All(corpse.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.True(r.enabled));

                    // The physics Hips is the Hips transform that is not under the race corpse.
                    Transform physicsHips = ragdoll.GetComponentsInChildren<Transform>(true).First(t => t.name == "Hips" && !t.IsChildOf(corpse));
                    Transform raceHips = corpse.GetComponentsInChildren<Transform>(true).First(t => t.name == "Hips");
                    Vector3 rest = raceHips.position;
                    Quaternion raceRest = raceHips.rotation, physicsRest = physicsHips.rotation;
                    // The physics hips are turned 90° about X from their rest pose and dropped 0.8
                    // m. After one frame, the race hips must show the same relative turn and have
                    // moved more than 0.5 m.
                    physicsHips.rotation = Quaternion.Euler(90f, 0f, 0f) * physicsRest;
                    physicsHips.position += Vector3.down * 0.8f;
                    EngineLoop.Frame();
                    // The race hips turn as the physics hips turned from their rest pose.
                    Assert.True(Quaternion.Angle(Quaternion.Euler(90f, 0f, 0f) * raceRest, raceHips.rotation) < 0.1f);
                    Assert.True(Vector3.Distance(rest, raceHips.position) > 0.5f);
                }
                finally
                {
                    // The game's spawn handler runs after the death, inside the race scope, before
                    // the race is restored.
                    Local.OnSpawned(false);
                    EngineLoop.Run(2);
                }
            });
            // The null check covers a failure before the ragdoll was found.
            if (ragdoll != null) UnityEngine.Object.Destroy(ragdoll.gameObject);
            EngineLoop.Run(2);

            // An Undead's corpse is laid with the Undead's own body.
            ragdoll = null;
            TrollOrcElfDrowTests.AsRace("nomuerto", () =>
            {
                try
                {
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 1e6f;
                    Local.Damage(hit);
                    EngineLoop.Run(5);
                    ragdoll = Resources.FindObjectsOfTypeAll<Ragdoll>().Single(r => r.GetComponent<LNE_RaceRagdollVisual>() != null);
                    Transform corpse = ragdoll.GetComponentsInChildren<Transform>(true).Single(t => t.name == "LNE_RaceRagdoll_LNE_Nomuerto");
                    // The ragdoll visual's body skin is the race's "body" renderer, placed under
                    // the race corpse.
                    Assert.Equal("body", ragdoll.GetComponent<LNE_RaceRagdollVisual>().RaceBodySkin.name);
                    Assert.True(ragdoll.GetComponent<LNE_RaceRagdollVisual>().RaceBodySkin.transform.IsChildOf(corpse));
                    Assert.False(ragdoll.m_mainModel.enabled);
                }
                finally
                {
                    Local.OnSpawned(false);
                    EngineLoop.Run(2);
                }
            });
            if (ragdoll != null) UnityEngine.Object.Destroy(ragdoll.gameObject);
            EngineLoop.Run(2);
        }

        // ---------------------------------------------------------------- J94 adaptive camera

        [Fact]
        public void J94_UnderALowRoofTheJotunCameraLowersAndCloseUpItHidesTheBody()
        {
            var roof = new GameObject("LowRoof");
            roof.layer = LayerMask.NameToLayer("piece");
            // A low round ceiling: its underside 2.2 m above the feet.
            roof.AddComponent<SphereCollider>().radius = 1f;
            // Parked 1000 m up so the roof can't affect the first readings.
            roof.transform.position = Vector3.up * 1000f;
            GameCamera camera = GameCamera.instance;
            // The camera distance is saved so the finally block can restore it.
            float distance = camera.m_distance;
            try
            {
                TrollOrcElfDrowTests.AsRace("jotun", () =>
                {
                    EngineLoop.Run(10);
                    var comfort = camera.GetComponent<LNE_RaceCameraComfort>();
                    // No lowering is active before the roof arrives.
                    Assert.Equal(0f, Field<float>(comfort, "_lowering"));
                    // The eye height is taken while nothing is overhead, to compute the expected
                    // floor of the lowering.
                    float eye = Local.GetEyePoint().y;
                    roof.transform.position = Local.transform.position + Vector3.up * 3.2f;
                    EngineLoop.Run(60);
                    // The eye drops to its unscaled height (eye / 1.5), the lowest it may go.
                    float feet = Local.transform.position.y;
                    // Worked example: feet at 0 and eye at 2.7 give an expected eye of 0 + 2.7 /
                    // 1.5 = 1.8.
                    Assert.Equal(feet + (eye - feet) / 1.5f, camera.GetOffsetedEyePos().y, 2);

                    // A 0.3 m camera distance forces the close-up case, read back through the
                    // private "_bodyClose" flag.
                    camera.m_distance = 0.3f;
                    EngineLoop.Run(3);
                    Assert.True(Field<bool>(comfort, "_bodyClose"));
                    Assert.False(Local.m_visEquipment.m_bodyModel.forceRenderingOff);
                });
            }
            finally
            {
                camera.m_distance = distance;
                UnityEngine.Object.Destroy(roof);
                EngineLoop.Run(2);
            }
        }

        // ---------------------------------------------------------------- J95 one-shot cast animations

        [Fact]
        public void J95_ADraeneiGiftOfTheLightPlaysItsUpperBodyCastClip()
        {
            // The draenei race is applied through the helper, not AsRace, and removed in the
            // finally block.
            Player player = TieflingDraeneiMyrmidonNiflbornTests.GiveRace("draenei");
            try
            {
                GameStandIn.RunConsole("lnefill luz");
                player.SetHealth(player.GetMaxHealth() * 0.5f);
                TrollOrcElfDrowTests.Press(KeyCode.V);
                // The clip counts as playing right after the V press.
                Assert.True(LNE_RaceOneShotAnimation.IsPlaying(player));
                // By 5 seconds of waited time, the one-shot clip must be over.
                TieflingDraeneiMyrmidonNiflbornTests.Wait(5f);
                Assert.False(LNE_RaceOneShotAnimation.IsPlaying(player));
            }
            finally
            {
                // The finally block waits 60 seconds before removing the race, whether or not the
                // asserts passed.
                TieflingDraeneiMyrmidonNiflbornTests.Wait(60f);
                TieflingDraeneiMyrmidonNiflbornTests.RemoveRace();
            }
        }

        // ---------------------------------------------------------------- J96 riding another player

        [Fact]
        public void J96_UOnALookedAtPlayerMountsTheirSeatAndSlowsThemAndUAgainDismounts()
        {
            // An unraced carrier, since no race is written to its ZDO.
            Player carrier = Remote("Brann", 7503L, null);
            try
            {
                // The carrier's run speed before mounting is the baseline for the slowdown ratio.
                float speed = carrier.GetRunSpeedFactor();
                // Setting the hovered creature stands in for the local player looking at the
                // carrier.
                Local.m_hoveringCreature = carrier;
                TrollOrcElfDrowTests.Press(KeyCode.U);
                // The mount is confirmed through the carrier's player ID stored in the rider's
                // ZDO. The failure message gathers the states that can block input.
                Assert.True(carrier.GetPlayerID() == Local.m_nview.GetZDO().GetLong("LNE_MountCarrierID", 0L),
                    $"inv={InventoryGui.IsVisible()} console={Console.IsVisible()} menu={Menu.IsVisible()} map={Minimap.IsOpen()} panel={ObleTo.UI.LNE_RacePanelGameplayInputBlock.BlocksGameplay} attached={Local.IsAttached()} dead={Local.IsDead()} tele={Local.IsTeleporting()} cut={Local.InCutscene()} race={Local.m_nview.GetZDO().GetString(RacePrefabKey, "")} msgs={string.Join(" | ", GameStandIn.Messages.Skip(Math.Max(0, GameStandIn.Messages.Count - 3)))}");
                Assert.Contains(GameStandIn.Messages, m => m.Contains("Mounted Brann"));
                EngineLoop.Run(3);
                // An unraced rider (75) on an unraced carrier (strength 100): 0.75 × 20% slower.
                Assert.Equal(0.85f, carrier.GetRunSpeedFactor() / speed, 3);
                Assert.True(Vector3.Distance(Local.transform.position, carrier.transform.position) < 1f);
                // The seat follows the carrier.
                carrier.transform.position += Vector3.right * 3f;
                EngineLoop.Run(2);
                Assert.True(Vector3.Distance(Local.transform.position, carrier.transform.position) < 1f);
                // Gravity is off on the rider's body while mounted.
                Assert.False(Local.m_body.useGravity);

                // A second U press clears the carrier ID and turns gravity back on.
                TrollOrcElfDrowTests.Press(KeyCode.U);
                Assert.Equal(0L, Local.m_nview.GetZDO().GetLong("LNE_MountCarrierID", 0L));
                Assert.True(Local.m_body.useGravity);
            }
            finally
            {
                Local.m_hoveringCreature = null;
                GameStandIn.RemoveRemotePlayer(carrier);
                EngineLoop.Run(2);
            }
        }
        /// <summary>
        /// First case: a troll rider on an unraced carrier 3 m away is refused by size. Second
        /// case: an unraced rider 8 m away is refused by distance.
        /// </summary>
        [Theory]
        [InlineData("troll", 3f, "That race or form is too small to carry you.")]
        [InlineData(null, 8f, "Too far away to mount.")]
        public void J96_ARiderTooBigForTheCarrierOrTooFarAwayStaysOnTheGround(string riderRace, float distance, string message)
        {
            Player carrier = Remote("Durin", 7504L, null);
            try
            {
                // Cheats are enabled so the race console command is accepted.
                Terminal.m_cheat = true;
                if (riderRace != null) GameStandIn.RunConsole(riderRace + " me");
                EngineLoop.Run(2);
                carrier.transform.position = Local.transform.position + Local.transform.forward * distance;
                Local.m_hoveringCreature = carrier;
                // Only messages added after this count are searched, so earlier tests' messages
                // can't match.
                int shown = GameStandIn.Messages.Count;
                TrollOrcElfDrowTests.Press(KeyCode.U);
                Assert.Contains(GameStandIn.Messages.Skip(shown), m => m.Contains(message));
                Assert.Equal(0L, Local.m_nview.GetZDO().GetLong("LNE_MountCarrierID", 0L));
            }
            finally
            {
                Local.m_hoveringCreature = null;
                // The rider's race and the cheat flag are undone before the carrier is removed.
                if (riderRace != null) GameStandIn.RunConsole("quitarraza me");
                Terminal.m_cheat = false;
                GameStandIn.RemoveRemotePlayer(carrier);
                EngineLoop.Run(2);
            }
        }
    }
}
