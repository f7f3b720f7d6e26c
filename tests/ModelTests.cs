/*
 * Checks the Trigger body the plugin builds on Railgunner's model. Applying the skin adds a
 * TriggerVisuals child holding TRG_ bones, a skinned body and a rifle; it hides native renderers
 * and lights, and the default skin undoes all of it. Palm places a point between source bone
 * positions by combining a Trigger bone's local matrix with its bind pose. Rifle gives the rifle
 * driver's matrix, which carries rifle-space contacts into the same space. Tests move native
 * bones, change entity states or options, run frames, and measure gaps and angles for rig
 * following, grip and release, the reload gesture, hair and cape lag, and item display hiding.
 */
using System;
using System.IO;
using System.Linq;
using EntityStates;
using EntityStates.Railgunner.Reload;
using EntityStates.Railgunner.Weapon;
using RoR2;
using UnityEngine;
using Xunit;

namespace TriggerRailgunner.Tests;

public class ModelTests
{
    /// <summary>
    /// Rifle-space contact points. Under is where the left hand waits beneath the cell, and Seat is
    /// .028 higher, where a slap or seat ends.
    /// </summary>
    static readonly Vector3 Under = new Vector3(0f, -.15f, .064f), Seat = new Vector3(0f, -.122f, .064f), Support = RifleGrip.SupportContact, Rear = RifleGrip.RearContact;
    /// <summary>
    /// Indices 0–1 are hair chains and 2–5 are cape chains, matching the hair/cape choice made when
    /// lags are checked.
    /// </summary>
    static readonly string[] Chains = { "hair.1", "hair.2", "cape.l.1", "cape.l.2", "cape.r.1", "cape.r.2" };

    static Transform Visuals(GameObject body) => Game.Model(body).Find("TriggerVisuals");
    /// <summary>
    /// Searches only the direct children of TriggerVisuals, whose names follow "TRG_" + index + "_"
    /// + bone name.
    /// </summary>
    static Transform Trg(GameObject body, string name) => Visuals(body).Cast<Transform>().First(t => t.name.EndsWith("_" + name));
    static Transform Native(GameObject body, string name) => Game.Model(body).GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    static Matrix4x4 Local(Transform t) => Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
    static Matrix4x4 Rifle(GameObject body) => Local(Visuals(body).Find("TRG_RifleDriver"));
    /// <summary>
    /// Bind poses are indexed like Plugin.BodyAsset.Bones; the model test checks that the two
    /// counts match.
    /// </summary>
    static Matrix4x4 Bind(GameObject body, int bone) => Visuals(body).Find("TriggerBody").GetComponent<SkinnedMeshRenderer>().sharedMesh.bindposes[bone];
    static float Gap(Vector3 a, Vector3 b) => Vector3.Distance(a, b);
    /// <summary>
    /// The distance from the left palm to a rifle-space contact, once the rifle matrix has carried
    /// the contact into the visuals' space.
    /// </summary>
    static float LeftOn(GameObject body, Vector3 contact) => Gap(Palm(body, "l"), Rifle(body).MultiplyPoint3x4(contact));

    // The palm of a Trigger hand in model space: 45 % of the way from the wrist to the middle knuckle.
    static Vector3 Palm(GameObject body, string side)
    {
        SourceBone[] bones = Plugin.BodyAsset.Bones;
        int hand = Array.FindIndex(bones, b => b.Name == "hand." + side), middle = Array.FindIndex(bones, b => b.Name == "middle1." + side);
        // The bind pose takes the source-space point into the hand bone's space, and the bone's
        // local matrix brings it back out, so the palm follows the posed hand.
        return (Local(Trg(body, "hand." + side)) * Bind(body, hand)).MultiplyPoint3x4(Vector3.Lerp(bones[hand].Position, bones[middle].Position, .45f));
    }

    // Runs frames; returns the largest rifle kick (degrees from rest) and the closest the left palm came to the contact.
    static (float kick, float gap) Watch(GameObject body, Quaternion rest, Vector3 contact, int frames)
    {
        // gap starts at 1 m, so the first real distance replaces it.
        float kick = 0f, gap = 1f;
        for (int i = 0; i < frames; i++)
        {
            Game.Frames(1);
            // The kick is the angle between the rifle's forward at rest and its current forward.
            kick = Mathf.Max(kick, Vector3.Angle(rest * Vector3.forward, Rifle(body).rotation * Vector3.forward));
            gap = Mathf.Min(gap, LeftOn(body, contact));
        }
        return (kick, gap);
    }

    [Fact]
    public void TriggerSkinBuildsTheModelAndTheDefaultSkinRestoresTheNativeOne()
    {
        using var game = new Game();
        // Spawned without a skin, so the native renderers, lights and main renderer can be
        // recorded before the Trigger skin is applied.
        GameObject body = game.Spawn(null);
        Transform model = Game.Model(body);
        CharacterModel character = model.GetComponent<CharacterModel>();
        Renderer[] native = character.baseRendererInfos.Select(i => i.renderer).ToArray();
        SkinnedMeshRenderer nativeMain = character.mainSkinnedMeshRenderer;
        Behaviour glow = model.GetComponentInChildren<Light>(), flare = model.GetComponentInChildren<LensFlare>();
        // A light carrying EffectComponent must stay enabled while the model's own glow and flare
        // are turned off.
        Light effect = new GameObject("Effect", typeof(EffectComponent), typeof(Light)).GetComponent<Light>();
        effect.transform.SetParent(model, false);
        Game.Apply(body, "skinTriggerRailgunner");
        Game.Frames(1);

        AssetData asset = Plugin.BodyAsset;
        // One child per asset bone, in asset order, followed by TRG_RifleDriver last.
        Assert.Equal(asset.Bones.Select((b, i) => "TRG_" + i + "_" + b.Name).Append("TRG_RifleDriver"),
            Visuals(body).Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("TRG_")));
        var skin = Visuals(body).Find("TriggerBody").GetComponent<SkinnedMeshRenderer>();
        var rifle = Visuals(body).Find("TriggerRifle").GetComponent<SkinnedMeshRenderer>();
        Mesh mesh = skin.sharedMesh;
        Assert.Equal(asset.Positions, mesh.vertices);
        Assert.Equal(asset.Triangles, mesh.triangles);
        Assert.Equal(asset.Weights, mesh.boneWeights);
        Assert.Equal(asset.Bones.Length, mesh.bindposes.Length);
        Assert.Equal(asset.MorphNames, Enumerable.Range(0, mesh.blendShapeCount).Select(mesh.GetBlendShapeName));
        Assert.Equal(Plugin.WeaponAsset.Positions, rifle.sharedMesh.vertices);
        Assert.Same(nativeMain.sharedMaterial.shader, skin.sharedMaterial.shader);
        Assert.Equal(new[] { asset.Diffuse, Plugin.WeaponAsset.Diffuse }, new[] { skin, rifle }.Select(r => r.sharedMaterial.GetTexture("_MainTex")));
        // The two new renderers are appended after the native ones, which stay in the list with
        // rendering forced off.
        Assert.Equal(native.Append(skin).Append(rifle), character.baseRendererInfos.Select(i => i.renderer));
        Assert.Same(skin, character.mainSkinnedMeshRenderer);
        Assert.All(native, r => Assert.True(r.forceRenderingOff));
        Assert.Equal((false, false, true), (glow.enabled, flare.enabled, effect.enabled));
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, model.GetComponent<Animator>().cullingMode);

        Game.Apply(body, "skinRailGunnerDefault");
        Game.Frames(1);
        // Unity's == and ! operators treat destroyed objects as null, so both the visuals and the
        // TriggerVisual component must be gone.
        Assert.True(Visuals(body) == null && !model.GetComponent<TriggerVisual>());
        Assert.Equal(native, character.baseRendererInfos.Select(i => i.renderer));
        Assert.Same(nativeMain, character.mainSkinnedMeshRenderer);
        Assert.All(native, r => Assert.False(r.forceRenderingOff));
        Assert.Equal((true, true), (glow.enabled, flare.enabled));
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, model.GetComponent<Animator>().cullingMode);
    }

    [Theory]
    [InlineData("hand.l", "Railgunner bone missing: hand.l")]
    [InlineData("MuzzleRailgun", "Railgunner muzzle transform missing")]
    public void AModelTheRigCannotMapIsLeftAsItWas(string bone, string error)
    {
        using var game = new Game();
        GameObject body = game.Spawn(null);
        Transform model = Game.Model(body);
        // Renaming a native transform stops the rig from finding it by name.
        Native(body, bone).name = bone + " (renamed)";
        Game.Apply(body, "skinTriggerRailgunner");
        Game.Frames(1);
        Assert.Contains("Trigger adaptation failed; original model retained", game.Log);
        Assert.Contains(error, game.Log);
        // After a failed build, no visuals or TriggerVisual exist and the native light stays on.
        Assert.True(Visuals(body) == null && !model.GetComponent<TriggerVisual>() && model.GetComponentInChildren<Light>().enabled);
        Assert.All(model.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, model.GetComponent<Animator>().cullingMode);
    }

    [Fact]
    public void TheRigAndRifleFollowTheNativeSkeletonWithBothPalmsOnTheRifle()
    {
        using var game = new Game();
        // A scale of 1.2 and a 30° roll are set before spawning; the checks below trace both.
        Plugin.WeaponScale.Value = 1.2f;
        Plugin.WeaponRotation.Value = new Vector3(0f, 0f, 30f);
        GameObject body = game.Spawn();
        Game.Frames(2);
        Vector3 pelvis = Trg(body, "pelvis").localPosition, head = Trg(body, "head").localPosition, shift = new Vector3(.2f, 0f, 0f);
        Quaternion lean = Quaternion.Euler(0f, 0f, 20f);
        // As the Animator would: the hips shift and lean, the right forearm rises, the barrel crosses the body.
        Native(body, "pelvis").localPosition += shift;
        Native(body, "pelvis").localRotation = lean;
        Native(body, "lower_arm.r").localRotation = Quaternion.Euler(-120f, 0f, 0f);
        Native(body, "MuzzleRailgun").rotation = Quaternion.Euler(0f, -60f, 0f);
        Game.Frames(1);

        Assert.True(Gap(pelvis + shift, Trg(body, "pelvis").localPosition) < 1e-4f);
        // The head must sit where the 20° lean about the shifted pelvis carries it.
        Assert.True(Gap(pelvis + shift + lean * (head - pelvis), Trg(body, "head").localPosition) < 1e-4f);
        Matrix4x4 rifle = Rifle(body);
        // The expected rifle up is the leaned up vector, made perpendicular to the barrel.
        Vector3 barrel = Native(body, "MuzzleRailgun").forward, up = Vector3.ProjectOnPlane(lean * Vector3.up, barrel);
        Assert.True(Vector3.Angle(barrel, rifle.rotation * Vector3.forward) < .1f);
        Assert.Equal(30f, Vector3.Angle(up, rifle.rotation * Vector3.up), 1);
        // The ratio of the native hand-to-muzzle distance to the rifle-space distance from Rear to
        // a fixed point along the barrel.
        float grip = Gap(Plugin.Reference.Position("hand.r"), Plugin.Reference.Position("MuzzleRailgun")) / Gap(Rear, new Vector3(0f, .1145f, 1.0802f));
        // The length of column 0 is the rifle's x scale, which must be 1.2 times that ratio. For
        // example, a ratio of .9 gives 1.08.
        Assert.Equal(1.2f * grip, ((Vector3)rifle.GetColumn(0)).magnitude, 4);
        Assert.True(Gap(Palm(body, "r"), rifle.MultiplyPoint3x4(Rear)) < .02f && LeftOn(body, Support) < .02f);
        // The line from the wrist to the palm must lie within 1° of the barrel.
        Assert.True(Vector3.Angle(Palm(body, "r") - Trg(body, "hand.r").localPosition, barrel) < 1f); // right fingers along the barrel
        Plugin.WeaponOffset.Value = new Vector3(0f, .03f, .02f);
        Game.Frames(1);
        // The offset moves the rear contact by exactly WeaponOffset in the visuals' space, with no
        // rotation applied.
        Assert.True(Gap(rifle.MultiplyPoint3x4(Rear) + Plugin.WeaponOffset.Value, Rifle(body).MultiplyPoint3x4(Rear)) < 1e-4f);
    }

    // The left hand lets go (over about 0.09 s when detached, at once when the hold is released) and takes the rifle again after;
    // when it fades back, its first tenth of the way moves the rifle, and a bent animated elbow, only a little.
    [Theory]
    [InlineData("Weapon", typeof(FireMineBlinding), 6, true)]
    [InlineData("Weapon", typeof(FireMineBlinding), 6, true, -100f)]
    [InlineData("Weapon", typeof(ActiveReload), 6, true)]
    [InlineData("Weapon", typeof(Reloading), 6, false)]
    [InlineData("Body", typeof(GenericCharacterDeath), 1, true)]
    [InlineData("Body", typeof(EmoteState), 1, true)]
    public void TheLeftHandLetsGoInTheseStates(string machine, Type state, int frames, bool gesture, float bend = 0f)
    {
        using var game = new Game();
        Plugin.ReloadGestureEnabled.Value = gesture;
        GameObject body = game.Spawn();
        Game.Frames(2);
        Native(body, "lower_arm.l").localRotation = Quaternion.Euler(bend, 0f, 0f);
        Game.Machine(body, machine).SetNextState((EntityState)Activator.CreateInstance(state));
        Game.Frames(1);
        Vector3 first = Palm(body, "l");
        // In one-frame cases the palm is already at its released place after the first frame; in
        // six-frame cases it is still moving then.
        Game.Frames(frames - 1);
        Vector3 released = Palm(body, "l");
        Game.Frames(20);
        // Twenty frames later the palm has stopped and is more than 10 cm from the support
        // contact.
        Assert.True(Gap(released, Palm(body, "l")) < 1e-4f && LeftOn(body, Support) > .1f);
        Assert.Equal(frames == 1, Gap(first, released) < 1e-4f);
        Vector3 elbow = Trg(body, "lower_arm.l").localPosition, rifle = Rifle(body).GetColumn(3);
        Game.Machine(body, machine).SetNextState(new Idle());
        Game.Frames(1);
        // One frame after Idle, the first tenth of the fade moves the rifle less than 3 cm.
        if (frames > 1) Assert.True(Gap(rifle, Rifle(body).GetColumn(3)) < .03f);
        if (bend != 0f) Assert.True(Gap(elbow, Trg(body, "lower_arm.l").localPosition) < .003f);
        Game.Frames(9);
        // Ten frames after Idle, the left palm holds the support contact again.
        Assert.True(LeftOn(body, Support) < .02f);
    }

    // A Reloading state sends the left hand under the cell; a BoostConfirm slaps it home with a kick; a missed attempt pats
    // without one; the reload ending without a confirm seats the cell with a smaller kick; then the hand takes the grip again.
    [Fact]
    public void ReloadGestureReachesSlapsMissesAndSeatsTheCell()
    {
        using var game = new Game();
        GameObject body = game.Spawn();
        Game.Frames(2);
        Quaternion rest = Rifle(body).rotation;
        EntityStateMachine weapon = Game.Machine(body, "Weapon");
        var reload = new Reloading();
        weapon.SetNextState(reload);
        // After 20 frames of Reloading the palm is under the cell and more than 15 cm from the
        // support grip.
        Game.Frames(20);
        Assert.True(LeftOn(body, Under) < .02f && LeftOn(body, Support) > .15f);
        Game.Frames(10);
        Assert.True(reload.AttemptBoost());
        var (kick, seat) = Watch(body, rest, Seat, 8);
        // A confirmed boost kicks the rifle between 4.3° and 4.5° within 8 frames and brings the
        // palm to Seat.
        Assert.True(kick > 4.3f && kick <= 4.5f && seat < .02f);
        Game.Frames(30);
        // Watch's result is deconstructed inside the assertion: one more frame should show the
        // rifle back at rest and the palm on the grip.
        Assert.True(Watch(body, rest, Support, 1) is var (back, grip) && back < .01f && grip < .02f);

        weapon.SetNextState(reload = new Reloading());
        Game.Frames(12);
        Assert.False(reload.AttemptBoost());
        // The pat aims 1.2 cm below Seat (y -.134), between Seat (-.122) and Under (-.15).
        var (miss, pat) = Watch(body, rest, Seat - new Vector3(0f, .012f, 0f), 25);
        Assert.True(miss < .01f && pat < .02f && LeftOn(body, Under) < .02f);
        weapon.SetNextState(new Idle());
        (kick, seat) = Watch(body, rest, Seat, 12);
        Assert.True(kick > 2.1f && kick <= 2.2f && seat < .02f);
        Game.Frames(30);
        Assert.True(LeftOn(body, Support) < .02f);
    }

    // Runs forward at 4.8 m/s while turning 240°/s for half a second, the chains staying clear of the chest capsule of the
    // shipped trigger_physics.trgphys (chest bone space, radius 0.1, particles 0.02); returns the largest lag of each chain bone.
    static float[] Run(GameObject body)
    {
        Vector3[] rest = Chains.Select(n => Trg(body, n).localPosition).ToArray();
        float[] lag = new float[Chains.Length];
        for (int f = 0; f < 30; f++)
        {
            // .08 m per frame at 60 frames per second is 4.8 m/s, and -4° per frame is 240°/s; 30
            // frames make half a second.
            body.transform.position += body.transform.rotation * new Vector3(0f, 0f, .08f);
            body.transform.rotation *= Quaternion.Euler(0f, -4f, 0f);
            Game.Frames(1);
            // Bind pose 2 belongs to the chest bone, so the capsule points given in chest space
            // follow the posed chest.
            Matrix4x4 chest = Local(Trg(body, "chest")) * Bind(body, 2);
            // The capsule's axis runs from y 1.08 to 1.36 in chest space.
            Vector3 a = chest.MultiplyPoint3x4(new Vector3(0f, 1.08f, -.01f)), b = chest.MultiplyPoint3x4(new Vector3(0f, 1.36f, -.01f));
            for (int i = 0; i < Chains.Length; i++)
            {
                Vector3 p = Trg(body, Chains[i]).localPosition;
                lag[i] = Mathf.Max(lag[i], Gap(rest[i], p));
                // Clamped projection finds the closest point on the axis segment. A chain point
                // farther than .1 from it lies outside the capsule.
                Assert.True(Gap(p, a + (b - a) * Mathf.Clamp01(Vector3.Dot(p - a, b - a) / (b - a).sqrMagnitude)) > .1f, Chains[i] + " went into the chest");
            }
        }
        return lag;
    }

    [Fact]
    public void HairAndCapeLagCollideWithTheChestAndSettleBack()
    {
        using var game = new Game();
        GameObject body = game.Spawn();
        // Sixty frames let the chains settle before their rest positions are recorded.
        Game.Frames(60);
        Vector3[] rest = Chains.Select(n => Trg(body, n).localPosition).ToArray();
        Assert.All(Run(body), lag => Assert.True(lag > .05f));
        Game.Frames(180);
        // After 180 frames every chain is back within 5 mm of its rest position.
        Assert.All(Chains.Select((n, i) => Gap(rest[i], Trg(body, n).localPosition)), gap => Assert.True(gap < .005f));
    }

    [Theory]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void SwitchedOffOrMismatchedPhysicsLeavesTheGroupRigid(bool hair, bool cape, bool mismatch)
    {
        // Byte 78 is the group of particle 0, a hair particle: in the cape group it no longer matches the model.
        using var game = new Game(mismatch ? Game.AssetsCopy(a =>
            { string file = Path.Combine(a, "trigger_physics.trgphys"); byte[] data = File.ReadAllBytes(file); data[78] = 2; File.WriteAllBytes(file, data); }) : null);
        Plugin.HairMotion.Value = hair;
        Plugin.CapeMotion.Value = cape;
        GameObject body = game.Spawn();
        Game.Frames(60);
        float[] lag = Run(body);
        // A chain lags only when its group's switch is on and the data matches. Otherwise it must
        // stay within 0.1 mm of rest.
        for (int i = 0; i < lag.Length; i++) Assert.True((i < 2 ? hair : cape) && !mismatch ? lag[i] > .05f : lag[i] < 1e-4f, Chains[i]);
        Assert.Equal(mismatch, game.Log.Contains("Trigger hair/cape physics unavailable, hair follows the animation: Physics data does not match the model"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ItemDisplaysAddedLaterAreHiddenWhileHideItemsIsOnAndRestoredWithTheSkin(bool hide)
    {
        using var game = new Game();
        Plugin.HideItemDisplays.Value = hide;
        GameObject body = game.Spawn();
        // The display is added after the skin is applied, so hiding has to reach objects created
        // later.
        Game.Frames(5);
        var display = new GameObject("DisplayBandolier", typeof(ItemDisplay), typeof(MeshRenderer));
        display.transform.SetParent(Native(body, "chest"), false);
        Light light = new GameObject("Glow", typeof(Light)).GetComponent<Light>();
        light.transform.SetParent(display.transform, false);
        Renderer renderer = display.GetComponent<Renderer>();
        Game.Frames(15);
        Assert.Equal((hide, !hide), (renderer.forceRenderingOff, light.enabled));
        // Turning the display back on by hand is undone within one frame while hiding is on.
        renderer.forceRenderingOff = false;
        light.enabled = true;
        Game.Frames(1);
        Assert.Equal((hide, !hide), (renderer.forceRenderingOff, light.enabled));
        Game.Apply(body, "skinRailGunnerDefault");
        // No frame runs between applying the skin and this check, so the display is restored
        // during the skin change itself.
        Assert.Equal((false, true), (renderer.forceRenderingOff, light.enabled));
    }
}
