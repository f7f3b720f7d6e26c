/*
 * Tests the recoloured shot effects, projectile ghosts and rifle overheat glow of the Trigger
 * skin. Each test starts with the static caches in TriggerFx and TriggerOverheat emptied through
 * reflection in both the constructor and Dispose. A test may replace an asset builder through
 * Change before the Game is created. It then spawns a body, enters Weapon or Backpack states and
 * inspects the spawned object names, effect colours and the rifle's emission colour. Colours
 * gathers every tint a prefab can show, so that Blue and Red can judge a whole effect. Part and
 * Glow reach into the body's model for the overheat parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using EntityStates.Railgunner.Backpack;
using EntityStates.Railgunner.Weapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace TriggerRailgunner.Tests
{
    public class ShotTests : IDisposable
    {
        /// <summary>
        /// Root is prefixed to every asset key used by Asset and Change.
        /// </summary>
        const string Trigger = "skinTriggerRailgunner", Default = "skinRailGunnerDefault", Root = "RoR2/DLC1/Railgunner/";
        /// <summary>
        /// Starts as a no-op. Change replaces it with the restore of the builder it wrapped, and
        /// Dispose runs it.
        /// </summary>
        Action undo = () => { };

        // The plugin loads once a game process: its shot and overheat caches start empty for each test.
        public ShotTests() => Fresh();
        public void Dispose() { undo(); Fresh(); }

        static void Fresh()
        {
            // Static non-public fields of both classes are reset. Dictionaries and non-array lists
            // are cleared in place, and arrays are left alone. Other writable fields are set to
            // false or null, while readonly and const fields are skipped.
            foreach (FieldInfo f in typeof(TriggerFx).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Concat(typeof(TriggerOverheat).GetFields(BindingFlags.Static | BindingFlags.NonPublic)))
                if (f.GetValue(null) is IDictionary d) d.Clear();
                else if (f.GetValue(null) is IList l && !f.FieldType.IsArray) l.Clear();
                else if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType == typeof(bool) ? false : null);
        }

        // The game's asset as changed for this test (null: missing).
        void Change(string key, Func<Object, Object> change)
        {
            // The builders map is keyed by full asset address and is reached by reflection because
            // it is non-public.
            var builders = (Dictionary<string, Func<Object>>)typeof(StandInContent).GetField("builders", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Func<Object> build = builders[Root + key];
            // The original builder is wrapped, so change receives a freshly built asset each time.
            // Returning null makes the asset missing.
            builders[Root + key] = () => change(build());
            // undo holds only the most recent change.
            undo = () => builders[Root + key] = build;
        }

        /// <summary>
        /// WaitForCompletion blocks until the load finishes, so the prefab can be used at once.
        /// </summary>
        static GameObject Asset(string name) => Addressables.LoadAssetAsync<GameObject>(Root + name + ".prefab").WaitForCompletion();
        static void Enter(GameObject body, string machine, EntityState state) => Game.Machine(body, machine).SetNextState(state);
        static GameObject[] Roots() => SceneManager.GetActiveScene().GetRootGameObjects();
        /// <summary>
        /// Joins scene root names with every transform name in the model, inactive ones included,
        /// so an effect can be found whether it spawned in the scene or under the model.
        /// </summary>
        static string[] Spawned(GameObject body) => Roots().Select(g => g.name).Concat(Game.Model(body).GetComponentsInChildren<Transform>(true).Select(t => t.name)).ToArray();
        /// <summary>
        /// Returns null when no part has the name.
        /// </summary>
        static T Part<T>(GameObject body, string name) where T : Component => Game.Model(body).GetComponentsInChildren<T>(true).SingleOrDefault(c => c.name == name);
        static Color Glow(GameObject body) => Part<SkinnedMeshRenderer>(body, "TriggerRifle").sharedMaterial.GetColor("_EmColor");
        /// <summary>
        /// Blue needs blue ≥ green and green above red by more than 0.05. For example, (0.2, 0.6,
        /// 0.9) passes while white (1, 1, 1) fails. Red needs red above 0.9 and green below 0.2.
        /// </summary>
        static bool Blue(Color c) => c.b >= c.g && c.g > c.r + 0.05f;
        static bool Red(Color c) => c.r > 0.9f && c.g < 0.2f;
        /// <summary>
        /// Reads the full UV rect of the first renderer's texture for the given material property.
        /// </summary>
        static Color32[] Pixels(GameObject o, string property) => TriggerUiAssets.Read(o.GetComponentInChildren<Renderer>(true).sharedMaterial.GetTexture(property), new Rect(0, 0, 1, 1), 256, out _, out _);

        // Every colour of an effect: material tints, particle colours and gradients, lines, trails and lights.
        static List<Color> Colours(GameObject o)
        {
            var all = new List<Color>();
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
                all.AddRange(r.sharedMaterials.Append((r as ParticleSystemRenderer)?.trailMaterial).Where(m => m).Select(m => m.GetColor("_TintColor")));
            foreach (ParticleSystem p in o.GetComponentsInChildren<ParticleSystem>(true))
            {
                all.Add(p.main.startColor.color);
                all.AddRange(p.colorOverLifetime.color.gradient.colorKeys.Select(k => k.color));
                // Trail colours count only when trails are enabled.
                if (p.trails.enabled) all.AddRange(p.trails.colorOverTrail.gradient.colorKeys.Select(k => k.color).Append(p.trails.colorOverLifetime.color));
            }
            all.AddRange(o.GetComponentsInChildren<LineRenderer>(true).Select(l => l.colorGradient).Concat(o.GetComponentsInChildren<TrailRenderer>(true).Select(t => t.colorGradient))
                .SelectMany(g => g.colorKeys.Select(k => k.color)));
            all.AddRange(o.GetComponentsInChildren<Light>(true).Select(l => l.color));
            return all;
        }

        [Fact]
        public void TriggerSnipeUsesSkyBlueCopiesOfTheNativeEffects()
        {
            using var game = new Game();
            // The preparation log reports how many effects and recoloured prefabs were registered.
            Assert.Contains("Trigger shots prepared: 9 effects, 13 recolored prefabs", game.Log);
            Assert.Equal(new[] { "RailgunnerPistolProjectileGhostTrigger", "RailgunnerMineGhostTrigger", "RailgunnerAltMineGhostTrigger" },
                Game.Skins(Game.Prefab).skins.Single(s => s.name == Trigger).projectileGhostReplacements.Select(r => r.projectileGhostReplacementPrefab.name));
            GameObject body = game.Spawn();
            Enter(body, "Weapon", new FireSnipeHeavy());
            // Entering the state spawns its effects straight away. Only scene roots with an
            // EffectComponent are kept, in spawn order.
            GameObject[] shot = Roots().Where(g => g.GetComponent<EffectComponent>()).ToArray();
            Assert.Equal(new[] { "MuzzleflashRailgunTrigger(Clone)", "TracerRailgunTrigger(Clone)", "ImpactRailgunTrigger(Clone)" }, shot.Select(g => g.name));
            Assert.All(Colours(shot[1]), c => Assert.True(Blue(c)));
        }

        [Theory]
        [InlineData("FireSnipeHeavy", Trigger, true, "TracerRailgunTrigger(Clone)")]
        [InlineData("FireSnipeCryo", Trigger, true, "TracerRailgunSuper(Clone)")]
        [InlineData("FirePistol", Trigger, true, "MuzzleflashRailgunTrigger(Clone)")]
        [InlineData("WindupSnipeSuper", Trigger, true, "WindupRailgunnerSuperTrigger(Clone)")]
        [InlineData("WindupSnipeCryo", Trigger, true, "WindupRailgunnerSuper(Clone)")]
        [InlineData("FireSnipeHeavy", Default, true, "TracerRailgun(Clone)")]
        [InlineData("FireSnipeHeavy", Trigger, false, "TracerRailgun(Clone)")]
        public void OnlyTriggerBodiesOutsideCryoGetTheCopies(string state, string skin, bool shotEffects, string spawned)
        {
            using var game = new Game();
            GameObject body = game.Spawn(skin);
            Plugin.ShotEffects.Value = shotEffects;
            // The state type is looked up by name in the game's assembly, so the theory can pass
            // state names as strings.
            Enter(body, "Weapon", (EntityState)Activator.CreateInstance(typeof(FirePistol).Assembly.GetType("EntityStates.Railgunner.Weapon." + state)));
            // Cryo states, the default skin and ShotEffects off all keep the native clone. The
            // other Trigger cases get the suffixed copy.
            Assert.Contains(spawned, Spawned(body));
        }

        [Fact]
        public void CopiesAreRecolouredThroughoutAndMinesOnlyInTheirRedParts()
        {
            using var game = new Game();
            // The swapped tracer is inactive, so the copy does not show up in the scene.
            GameObject tracer = TriggerFx.Swap(Asset("TracerRailgunSuper")), ghost = TriggerFx.Swap(Asset("RailgunnerPistolProjectileGhost"));
            Assert.False(tracer.activeInHierarchy);
            Assert.All(Colours(tracer).Concat(Colours(ghost)), c => Assert.True(Blue(c)));
            foreach (string texture in new[] { "_MainTex", "_RemapTex" })
                Assert.All(Pixels(tracer, texture).Where(p => Math.Max(p.r, Math.Max(p.g, p.b)) > 128), p => Assert.True(Blue(p)));
            Assert.Same(Asset("TracerRailgunSuper").GetComponentInChildren<LineRenderer>(true).sharedMaterial.GetTexture("_MainTex"),
                tracer.GetComponentInChildren<LineRenderer>(true).sharedMaterial.GetTexture("_MainTex")); // grey: kept

            GameObject native = Asset("RailgunnerMineExplosion"), mine = TriggerFx.Swap(native);
            // Colours walks the native prefab and the copy in the same order, so pairs line up.
            // Red entries must turn blue and every other entry must stay equal.
            var pairs = Colours(native).Zip(Colours(mine)).ToList();
            Assert.All(pairs, p => Assert.True(Red(p.First) ? Blue(p.Second) : p.First == p.Second));
            // At least one non-red pair must exist, so the equality rule above is actually
            // exercised.
            Assert.Contains(pairs, p => !Red(p.First));
            Color32[] before = Pixels(native, "_RemapTex"), after = Pixels(mine, "_RemapTex");
            Assert.True(Red(before[25]) && Blue(after[25]));
            // Compares indices 47 through 63, which is 17 pixels.
            Assert.Equal(before.Take(64).Skip(47), after.Take(64).Skip(47)); // orange and white-hot stay
        }

        [Theory]
        [InlineData(Trigger, "Trigger(Clone)")]
        [InlineData(Default, "(Clone)")]
        public void TriggerProjectilesGetCopiedGhostsImpactsAndExplosions(string skin, string suffix)
        {
            using var game = new Game();
            GameObject body = game.Spawn(skin);
            Enter(body, "Weapon", new FirePistol());
            Enter(body, "Weapon", new FireMineConcussive());
            // One frame lets both projectiles spawn. Their order among the scene roots matches the
            // firing order.
            Game.Frames(1);
            ProjectileController[] fired = Roots().Select(g => g.GetComponent<ProjectileController>()).Where(c => c).ToArray();
            Assert.Equal(new[] { "RailgunnerPistolProjectileGhost" + suffix, "RailgunnerMineGhost" + suffix }, fired.Select(c => c.ghost.name));
            Assert.Equal(skin == Trigger, Blue(fired[1].GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_TintColor")));
            // Impact and detonation are triggered directly, so no collision is needed to spawn the
            // hit effects.
            fired[0].GetComponent<ProjectileSingleTargetImpact>().OnProjectileImpact(new ProjectileImpactInfo());
            fired[1].GetComponent<ProjectileExplosion>().Detonate();
            Assert.Contains("HitsparkRailgunnerPistol" + suffix, Spawned(body));
            Assert.Contains("RailgunnerMineExplosion" + suffix, Spawned(body));
        }

        [Theory]
        [InlineData("ImpactRailgun", false, "Trigger shot effect not registered: ImpactRailgun", "ImpactRailgun(Clone)")]
        [InlineData("ImpactRailgunLight", true, "Trigger shot asset missing: ImpactRailgunLight", "ImpactRailgunTrigger(Clone)")]
        public void AnEffectThatFailsStaysNativeAndTheRestWork(string name, bool missing, string warning, string hit)
        {
            // The change must come before the Game, because effects are prepared when the game
            // loads. Removing EffectComponent leaves the effect unregistered, and returning null
            // makes it missing. Either way one effect fails and 8 of 9 are prepared.
            Change(name + ".prefab", o => { Object.DestroyImmediate(((GameObject)o).GetComponent<EffectComponent>()); return missing ? null : o; });
            using var game = new Game();
            Assert.Contains("[Warning:Trigger Railgunner] " + warning, game.Log);
            Assert.Contains("Trigger shots prepared: 8 effects", game.Log);
            GameObject body = game.Spawn();
            Enter(body, "Weapon", new FireSnipeHeavy());
            // The failed effect spawns natively while the tracer still uses its copy.
            Assert.Contains(hit, Spawned(body));
            Assert.Contains("TracerRailgunTrigger(Clone)", Spawned(body));
        }

        [Fact]
        public void RifleGlowsWithTheChargeFlashesOnTheShotAndCools()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            Light light = Part<Light>(body, "TriggerOverheatLight");
            ParticleSystem sparks = Part<ParticleSystem>(body, "TriggerOverheatSparks"), steam = Part<ParticleSystem>(body, "TriggerOverheatSteam");
            Game.Frames(2);
            Assert.Equal(Color.black, Glow(body));
            Enter(body, "Backpack", new ChargeSuper());
            // The frame steps are cumulative, so the glow is sampled 30, 75 and 135 frames into
            // the charge.
            Color[] ramp = new[] { 30, 45, 60 }.Select(n => { Game.Frames(n); return Glow(body); }).ToArray();
            Assert.True(ramp[0].r > 0.3f && ramp[0].g < 0.1f * ramp[0].r);                  // red
            Assert.True(ramp[1].r > 1.5f && ramp[1].g > 0.2f * ramp[1].r && ramp[1].g < 0.45f * ramp[1].r); // orange
            Assert.True(ramp[2].g > 0.6f * ramp[2].r && ramp[2].b > 0.25f * ramp[2].r);     // white-hot
            Assert.True(light.enabled && light.intensity > 1f && light.color.r > light.color.b);
            Enter(body, "Backpack", new ChargedSuper());
            Game.Frames(30);
            // After 30 settling frames, green is sampled over 60 single frames. A max/min ratio
            // above 1.25 shows the glow pulses while charged.
            float[] pulse = Enumerable.Range(0, 60).Select(_ => { Game.Frames(1); return Glow(body).g; }).ToArray();
            Assert.True(pulse.Max() / pulse.Min() > 1.25f);
            Assert.Equal(14f, sparks.emission.rateOverTimeMultiplier);

            // Firing the super shot from Offline gives a blue-white flash and bursts of 28 sparks
            // and 10 steam particles.
            Enter(body, "Backpack", new Offline());
            Enter(body, "Weapon", new FireSnipeSuper());
            Game.Frames(1);
            Color flash = Glow(body);
            Assert.True(flash.b > flash.g && flash.g > flash.r && light.color.b > light.color.r); // blue-white
            Assert.Equal((28, 10), (sparks.particleCount, steam.particleCount));
            Game.Frames(30);
            Assert.True(steam.emission.rateOverTimeMultiplier > 0f && Glow(body).r > Glow(body).b); // venting, cooling
            // 240 more frames are enough for the glow, light and both emitters to shut off.
            Game.Frames(240);
            Assert.Equal(Color.black, Glow(body));
            Assert.False(light.enabled);
            Assert.Equal((0f, 0f), (sparks.emission.rateOverTimeMultiplier, steam.emission.rateOverTimeMultiplier));
        }

        [Theory]
        [InlineData(false, true, 1f, 0f)]
        [InlineData(true, false, 2f, 0f)]
        [InlineData(true, true, 1f, 0.4f)]
        [InlineData(true, true, 0.5f, 0.6f)]
        public void SettingsAndANearCameraShapeTheGlowAndParticles(bool overheat, bool particles, float brightness, float camera)
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            ParticleSystem sparks = Part<ParticleSystem>(body, "TriggerOverheatSparks");
            (Plugin.Overheat.Value, Plugin.OverheatParticles.Value, Plugin.OverheatBrightness.Value) = (overheat, particles, brightness);
            Game.Frames(1);
            // The scene camera is placed camera units along +z from the rifle driver. Under 0.5
            // counts as near, so 0.4 is near and 0.6 is not.
            if (camera > 0f) new GameObject("CameraRig").AddComponent<CameraRigController>().sceneCam = new GameObject("SceneCamera") { transform =
                { position = Part<Transform>(body, "TRG_RifleDriver").position + new Vector3(0f, 0f, camera) } }.AddComponent<Camera>();
            bool near = camera > 0f && camera < 0.5f;
            Enter(body, "Backpack", new ChargedSuper());
            Game.Frames(60);
            // With overheat on, red falls between 3 and 3.5 times brightness; for brightness 0.5
            // that is 1.5 to 1.75. With overheat off it is exactly 0.
            Assert.InRange(Glow(body).r, overheat ? 3f * brightness : 0f, overheat ? 3.5f * brightness : 0f);
            Assert.Equal(overheat && particles && !near ? 14f : 0f, sparks.emission.rateOverTimeMultiplier);
            Enter(body, "Backpack", new Offline());
            Enter(body, "Weapon", new FireSnipeCryo());
            Game.Frames(1);
            // The spark count is checked only when particles are enabled.
            if (particles) Assert.Equal(overheat && !near ? 28 : 0, sparks.particleCount);
        }

        [Fact]
        public void WithoutTheSparkMaterialTheGlowWorksWithoutParticles()
        {
            // The spark material's builder returns null, so that material is missing for this
            // test.
            Change("matRailgunnerBackpackSparks.mat", _ => null);
            using var game = new Game();
            GameObject body = game.Spawn();
            Assert.Contains("Trigger overheat: game spark material unavailable", game.Log);
            // No particle systems are created, yet the glow and light still respond to charging.
            Assert.Empty(Game.Model(body).GetComponentsInChildren<ParticleSystem>(true));
            Enter(body, "Backpack", new ChargeSuper());
            Game.Frames(60);
            Assert.True(Glow(body).r > 0.5f && Part<Light>(body, "TriggerOverheatLight").enabled);
        }
    }
}
