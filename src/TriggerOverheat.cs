/*
 * Turns the rifle's special-shot charge into a heat glow with sparks, steam and a flash. Each
 * LateUpdate polls the owner's entity state machines and reads charge progress from charging
 * states by reflection. That progress becomes a heat value that eases up while charging and decays
 * afterward. Heat and a short flash set the emission colour of the given material and a point
 * light, while spark and steam rates follow heat and a vent timer. Setup must run first, and the
 * particle materials are loaded once into static fields shared by every instance.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates.Railgunner.Backpack;
using EntityStates.Railgunner.Weapon;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TriggerRailgunner
{
    /// <summary>
    /// Rifle heat treatment: a heat glow that follows the special shot charge and cools off afterwards,
    /// an ignition flash when the charged shot fires, venting steam as the coils cool, and thrown sparks.
    /// All purely cosmetic, built once on the weapon bone; the particle materials are derived from a game
    /// material and the matching particles are skipped when it cannot be loaded.
    /// Camera-distance throttled and switchable.
    /// </summary>
    public sealed class TriggerOverheat : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once, so the per-frame SetColor and SetFloat calls skip the
        /// string lookup.
        /// </summary>
        private static readonly int EmColor = Shader.PropertyToID("_EmColor");
        private static readonly int EmPower = Shader.PropertyToID("_EmPower");

        /// <summary>
        /// Looked up once; if the charging type has no member of this name it stays null, and
        /// ChargeProgress falls back to a two-second duration.
        /// </summary>
        private static readonly FieldInfo DurationField =
            typeof(EntityStates.Railgunner.Backpack.BaseCharging).GetField("duration", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Age tries this property first and the field below second, and reports -1 when neither
        /// yields a float.
        /// </summary>
        private static readonly PropertyInfo FixedAgeProperty =
            typeof(EntityStates.EntityState).GetProperty("fixedAge", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static readonly FieldInfo FixedAgeField =
            typeof(EntityStates.EntityState).GetField("fixedAge", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Shared by all instances; materialsTried limits loading to one attempt, so after a failed
        /// load these stay null and every later instance skips the matching emitter.
        /// </summary>
        private static Material sparkMaterial;
        private static Material steamMaterial;
        private static bool materialsTried;

        private Material material;
        private Transform rifle;
        private Renderer gun;
        private Transform owner;
        /// <summary>
        /// Starts empty, not null, so the loop in LateUpdate runs zero times until Scan finds
        /// machines.
        /// </summary>
        private EntityStateMachine[] machines = new EntityStateMachine[0];
        /// <summary>
        /// Unscaled time before which Scan returns without searching.
        /// </summary>
        private float nextScan;

        private ParticleSystem sparks;
        private ParticleSystem steam;
        private Light glow;

        /// <summary>
        /// Heat normally ranges 0 to 1 and drives glow colour, light and spark rate; flash decays
        /// from 1 over 0.22 s after a shot; vent decays from 1 over 2.6 s and drives steam.
        /// </summary>
        private float heat;
        private float flash;
        private float vent;
        /// <summary>
        /// Seconds accumulated while the effect is on, fed to the charged pulse and the flicker
        /// noise.
        /// </summary>
        private float pulse;
        /// <summary>
        /// Holds the fire state already counted, so a shot state that stays current for several
        /// frames triggers Fire only once.
        /// </summary>
        private EntityStates.EntityState lastFire;
        private EntityStates.EntityState lastCharging;
        /// <summary>
        /// Time.time when lastCharging was first seen, used as the charge age when fixedAge cannot
        /// be read.
        /// </summary>
        private float chargingStart;
        /// <summary>
        /// Previous frame's charged flag; leaving the charged state with no new charge or shot
        /// starts venting.
        /// </summary>
        private bool wasCharged;
        private bool logged;

        /// <summary>
        /// Stores the references and forces the emission to black at power 1, so the rifle starts
        /// cold; an exception while building emitters is logged and the glow keeps working with
        /// whatever objects were created before it.
        /// </summary>
        internal void Setup(Material weaponMaterial, Transform weaponBone, Renderer gunRenderer, Transform model)
        {
            material = weaponMaterial;
            rifle = weaponBone;
            gun = gunRenderer;
            owner = model;
            material.SetColor(EmColor, Color.black);
            material.SetFloat(EmPower, 1f);
            try { BuildParticles(); }
            catch (Exception e) { Plugin.Log.LogWarning("Trigger overheat particles unavailable; heat glow retained: " + e); }
        }

        /// <summary>
        /// Throttled by unscaled time: it searches every 0.5 s while nothing is found and every 5 s
        /// afterwards, so machines that appear or change later are still picked up; it logs
        /// whenever the list goes from empty to non-empty.
        /// </summary>
        private void Scan()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + (machines.Length == 0 ? 0.5f : 5f);
            int before = machines.Length;
            machines = FindMachines(owner);
            if (before == 0 && machines.Length != 0)
                Plugin.Log.LogInfo("Trigger overheat ready on " + owner.name + ": " + machines.Length + " state machines.");
        }

        /// <summary>
        /// Searches the model and its ancestors, inactive ones included; if none carry a state
        /// machine it falls back to the components on the CharacterModel's body, and a missing
        /// model yields an empty array rather than null.
        /// </summary>
        internal static EntityStateMachine[] FindMachines(Transform model)
        {
            if (!model) return new EntityStateMachine[0];
            EntityStateMachine[] machines = model.GetComponentsInParent<EntityStateMachine>(true);
            if (machines.Length != 0) return machines;
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            return characterModel && characterModel.body ? characterModel.body.GetComponents<EntityStateMachine>() : machines;
        }

        /// <summary>
        /// Any exception from reflection or the float cast is swallowed, and -1 signals that the
        /// age is unknown.
        /// </summary>
        private static float Age(EntityStates.EntityState s)
        {
            try
            {
                if (FixedAgeProperty != null) return (float)FixedAgeProperty.GetValue(s);
                if (FixedAgeField != null) return (float)FixedAgeField.GetValue(s);
            }
            catch { }
            return -1f;
        }

        /// <summary>
        /// Divides the state's age by its duration and clamps the result to 0..1; with a 2 s
        /// duration and an age of 1 s the result is 0.5. A non-positive or unreadable duration
        /// becomes 2 s, and an unreadable age counts from the first frame this component saw that
        /// state instance.
        /// </summary>
        private float ChargeProgress(EntityStates.EntityState s)
        {
            if (s != lastCharging)
            {
                lastCharging = s;
                chargingStart = Time.time;
            }
            float duration = 0f;
            try { if (DurationField != null) duration = (float)DurationField.GetValue(s); }
            catch { }
            if (duration <= 0f) duration = 2f;
            float age = Age(s);
            if (age < 0f) age = Time.time - chargingStart;
            return Mathf.Clamp01(age / duration);
        }

        private void LateUpdate()
        {
            // No material means Setup has not run or the material was destroyed, so nothing can be
            // driven.
            if (!material) return;
            // While switched off, state and outputs are zeroed every frame, so turning the effect
            // back on starts cold.
            if (!Plugin.Overheat.Value)
            {
                heat = flash = vent = 0f;
                Apply(0f, 0f);
                Rates(0f, 0f);
                return;
            }
            Scan();
            float dt = Time.deltaTime;

            // charge states, and whether a really-fired shot began this frame
            float charge = -1f;
            // charge stays -1 when no machine is charging or charged; with several matching
            // machines the last one in the array wins.
            bool charged = false;
            bool justFired = false;
            foreach (EntityStateMachine machine in machines)
            {
                if (!machine) continue;
                EntityStates.EntityState state = machine.state;
                if (state is EntityStates.Railgunner.Backpack.BaseCharging)
                    charge = ChargeProgress(state);
                else if (state is EntityStates.Railgunner.Backpack.BaseCharged)
                {
                    charge = 1f;
                    charged = true;
                }
                else if ((state is FireSnipeSuper || state is FireSnipeCryo) && state != lastFire)
                {
                    lastFire = state;
                    justFired = true;
                }
            }
            // Reports once per component, and only after the first charge is seen.
            if (charge >= 0f && !logged)
            {
                logged = true;
                Plugin.Log.LogInfo("Trigger overheat: special charge detected on " + (owner ? owner.name : "?") + " (" + machines.Length
                    + " state machines); rifle material " + (gun && gun.sharedMaterial == material ? "linked" : "replaced, following the renderer")
                    + "; sparks " + (sparks ? "on" : "off") + ", steam " + (steam ? "on" : "off") + ".");
            }

            // A new shot takes precedence; otherwise venting starts when the previous frame was
            // charged and this frame is neither charged nor charging, such as a cancelled charge.
            if (justFired) Fire();
            else if (wasCharged && !charged && charge < 0f) vent = 1f;
            wasCharged = charged;

            if (charge >= 0f)
            {
                // Smoothstep of the charge, scaled to 0.92, plus 0.08 once fully charged so heat
                // can reach 1; charge 0.5 gives 0.5 × 0.92 = 0.46. Heat moves at most 2.5 per
                // second toward it, so 0 to 1 takes 0.4 s, and venting is cancelled while a charge
                // is held.
                float target = charge * charge * (3f - 2f * charge) * 0.92f + (charged ? 0.08f : 0f);
                heat = Mathf.MoveTowards(heat, target, dt * 2.5f);
                vent = 0f;
            }
            else
            {
                // Cooling speeds up with heat: at 1 it drops 0.7 per second and near 0 it drops
                // 0.25 per second, so the glow falls quickly at first and lingers dimly.
                heat = Mathf.Max(0f, heat - dt * (0.25f + heat * 0.45f));
                vent = Mathf.Max(0f, vent - dt / 2.6f);
            }
            // A full flash fades to zero in 0.22 s.
            flash = Mathf.Max(0f, flash - dt / 0.22f);
            pulse += dt;

            float displayed = heat;
            // While charged, the glow pulses between 0.86 and 1.0 of heat; above 0.55 a Perlin
            // flicker of about ±3% is added on top.
            if (charged) displayed *= 0.93f + 0.07f * Mathf.Sin(pulse * 5.5f);
            if (displayed > 0.55f)
                displayed *= 1f + (Mathf.PerlinNoise(pulse * 9f, 0.37f) - 0.5f) * 0.06f;
            Apply(displayed, flash);

            bool near = CameraTooClose();
            // Charged gives a steady 14 sparks/s; otherwise 26·heat³, plus 10·heat² once no charge
            // is held, so heat 1 right after a shot gives 36/s. Steam is 14·vent scaled by
            // heat·2+0.2, full strength from heat 0.4; vent 1 at heat 0.3 gives 11.2/s. A camera
            // too close stops both.
            float sparkRate = near ? 0f : (charged ? 14f : 26f * heat * heat * heat) + (charge < 0f ? 10f * heat * heat : 0f);
            float steamRate = near ? 0f : 14f * vent * Mathf.Clamp01(heat * 2f + 0.2f);
            Rates(sparkRate, steamRate);
        }

        /// <summary>
        /// Sets flash and vent to full and heat to at least 1, so the following frames cool from
        /// the top. The bursts of 28 sparks and 10 steam puffs are skipped when a camera is too
        /// close.
        /// </summary>
        private void Fire()
        {
            flash = 1f;
            heat = Mathf.Max(heat, 1f);
            vent = 1f;
            if (CameraTooClose()) return;
            if (sparks) sparks.Emit(28);
            if (steam) steam.Emit(10);
        }

        /// <summary>
        /// Emission colour is the heat ramp × 1.7 × brightness, blended toward a blue-white hot
        /// colour by flash²; heat 0.4 at brightness 1 gives ramp (0.95, 0.17, 0.01) and emission
        /// (1.615, 0.289, 0.017). Alpha is forced to 1.
        /// </summary>
        private void Apply(float h, float f)
        {
            float brightness = Plugin.OverheatBrightness.Value;
            Color color = Ramp(Mathf.Clamp01(h)) * (1.7f * brightness);
            if (f > 0f)
            {
                Color hot = new Color(2.0f, 4.5f, 8.0f) * brightness;
                color = Color.Lerp(color, hot, f * f);
            }
            color.a = 1f;
            material.SetColor(EmColor, color);
            // also push the colour to the renderer's current material when it has been replaced
            if (gun && gun.sharedMaterial && gun.sharedMaterial != material && gun.sharedMaterial.HasProperty(EmColor))
            {
                gun.sharedMaterial.SetColor(EmColor, color);
                gun.sharedMaterial.SetFloat(EmPower, 1f);
            }
            // The light shows only while the rifle renderer is enabled and active and its power
            // exceeds 0.02. Power is heat²·1.3 plus flash·2.5, scaled by brightness capped at 1.5,
            // and its colour moves from orange toward pale blue as flash rises.
            if (glow)
            {
                bool show = gun && gun.enabled && gun.gameObject.activeInHierarchy;
                float power = (h * h * 1.3f + f * 2.5f) * Mathf.Min(brightness, 1.5f);
                glow.enabled = show && power > 0.02f;
                glow.intensity = power;
                glow.color = Color.Lerp(new Color(1.0f, 0.45f, 0.12f), new Color(0.55f, 0.8f, 1.0f), f);
            }
        }

        /// <summary>
        /// Piecewise ramp: black at 0, deep red at 0.25, orange at 0.55, yellow at 0.8 and (2, 1.5,
        /// 0.8) at 1. Channels above 1 make the emission brighter than plain white, and values of 0
        /// or less give black.
        /// </summary>
        private static Color Ramp(float h)
        {
            if (h <= 0f) return Color.black;
            if (h < 0.25f) return Color.Lerp(Color.black, new Color(0.6f, 0.04f, 0f), h / 0.25f);
            if (h < 0.55f) return Color.Lerp(new Color(0.6f, 0.04f, 0f), new Color(1.3f, 0.3f, 0.02f), (h - 0.25f) / 0.3f);
            if (h < 0.8f) return Color.Lerp(new Color(1.3f, 0.3f, 0.02f), new Color(1.8f, 0.8f, 0.18f), (h - 0.55f) / 0.25f);
            return Color.Lerp(new Color(1.8f, 0.8f, 0.18f), new Color(2.0f, 1.5f, 0.8f), (h - 0.8f) / 0.2f);
        }

        /// <summary>
        /// A missing bone counts as too close, which suppresses emission. The squared-distance
        /// threshold of 0.25 means any camera within 0.5 units of the bone.
        /// </summary>
        private bool CameraTooClose()
        {
            if (!rifle) return true;
            foreach (CameraRigController controller in CameraRigController.readOnlyInstancesList)
                if (controller && controller.sceneCam && (controller.sceneCam.transform.position - rifle.position).sqrMagnitude < 0.25f)
                    return true;
            return false;
        }

        /// <summary>
        /// The particle switch forces both rates to zero, and missing emitters are skipped.
        /// </summary>
        private void Rates(float sparkRate, float steamRate)
        {
            bool allowed = Plugin.OverheatParticles.Value;
            if (sparks)
            {
                var e = sparks.emission;
                e.rateOverTimeMultiplier = allowed ? sparkRate : 0f;
            }
            if (steam)
            {
                var e = steam.emission;
                e.rateOverTimeMultiplier = allowed ? steamRate : 0f;
            }
        }

        /// <summary>
        /// Runs once per process. It loads the game spark material synchronously and works on
        /// copies, so the game's own material is left unchanged. Sparks get a generated fire remap
        /// and a bright tint, while steam gets a soft dot texture and a pale remap. Each material
        /// sits in its own try, so one failure does not stop the other.
        /// </summary>
        private static void LoadMaterials()
        {
            if (materialsTried) return;
            materialsTried = true;
            try
            {
                Material src = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/Railgunner/matRailgunnerBackpackSparks.mat").WaitForCompletion();
                if (src)
                {
                    sparkMaterial = new Material(src) { name = "matTriggerOverheatSparks" };
                    if (sparkMaterial.HasProperty("_RemapTex"))
                        sparkMaterial.SetTexture("_RemapTex", Gradient("TriggerHeatRemap", false));
                    if (sparkMaterial.HasProperty("_TintColor"))
                        sparkMaterial.SetColor("_TintColor", new Color(3f, 3f, 3f, 1f));
                    UnityEngine.Object.DontDestroyOnLoad(sparkMaterial);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trigger overheat: game spark material unavailable, using a simple one: " + e.Message); }

            try
            {
                Material src = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/Railgunner/matRailgunnerBackpackSparks.mat").WaitForCompletion();
                if (src)
                {
                    steamMaterial = new Material(src) { name = "matTriggerOverheatSteam" };
                    steamMaterial.mainTexture = Dot("TriggerSteamPuff", 0.9f);
                    if (steamMaterial.HasProperty("_RemapTex"))
                        steamMaterial.SetTexture("_RemapTex", Steam("TriggerSteamRemap"));
                    if (steamMaterial.HasProperty("_TintColor"))
                        steamMaterial.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
                    if (steamMaterial.HasProperty("_AlphaBoost"))
                        steamMaterial.SetFloat("_AlphaBoost", 1f);
                    UnityEngine.Object.DontDestroyOnLoad(steamMaterial);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trigger overheat: steam material unavailable: " + e.Message); }
        }

        /// <summary>
        /// 256×4 remap ramp of nearly white greys whose alpha rises as t·1.2, clamped and scaled by
        /// 0.55, so it reaches its 0.55 maximum at t ≈ 0.83. The four rows are identical, and
        /// Apply(false, true) uploads without mipmaps and drops the CPU copy.
        /// </summary>
        private static Texture2D Steam(string name)
        {
            Texture2D gradient = new Texture2D(256, 4, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[256 * 4];
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                Color c = new Color(0.85f + 0.1f * t, 0.86f + 0.1f * t, 0.9f + 0.08f * t, Mathf.Clamp01(t * 1.2f) * 0.55f);
                for (int y = 0; y < 4; y++) pixels[y * 256 + x] = c;
            }
            gradient.SetPixels(pixels);
            gradient.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(gradient);
            return gradient;
        }

        /// <summary>
        /// 256×4 fire ramp: transparent dark red at 0, orange at alpha 0.8 at 0.35, opaque amber at
        /// 0.7 and pale yellow at 1. The linear flag goes to the texture constructor and is passed
        /// false.
        /// </summary>
        private static Texture2D Gradient(string name, bool linear)
        {
            Texture2D gradient = new Texture2D(256, 4, TextureFormat.RGBA32, false, linear) { name = name, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[256 * 4];
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                Color c = t < 0.35f ? Color.Lerp(new Color(0.5f, 0.05f, 0f, 0f), new Color(1f, 0.3f, 0.03f, 0.8f), t / 0.35f) :
                    t < 0.7f ? Color.Lerp(new Color(1f, 0.3f, 0.03f, 0.8f), new Color(1f, 0.68f, 0.25f, 1f), (t - 0.35f) / 0.35f) :
                    Color.Lerp(new Color(1f, 0.68f, 0.25f, 1f), new Color(1f, 0.95f, 0.82f, 1f), (t - 0.7f) / 0.3f);
                for (int y = 0; y < 4; y++) pixels[y * 256 + x] = c;
            }
            gradient.SetPixels(pixels);
            gradient.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(gradient);
            return gradient;
        }

        /// <summary>
        /// 64×64 white dot whose alpha is (1 − d)^sharpness, where d is the distance from the
        /// centre in −1..1 coordinates. Pixels beyond radius 1, such as the corners, are fully
        /// transparent, and the centre pixel is near 1. Mipmaps are generated before the texture is
        /// made non-readable.
        /// </summary>
        private static Texture2D Dot(string name, float sharpness)
        {
            Texture2D dot = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = ((x + 0.5f) / 64f) * 2f - 1f, dy = ((y + 0.5f) / 64f) * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Pow(Mathf.Clamp01(1f - d), sharpness);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, a);
                }
            dot.SetPixels(pixels);
            dot.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(dot);
            return dot;
        }

        /// <summary>
        /// k is the bone's absolute X scale, so speeds, sizes and light range follow a scaled rig;
        /// a near-zero scale falls back to 1. Every object created here takes the bone's layer, so
        /// layer-based camera culling treats it like the rifle.
        /// </summary>
        private void BuildParticles()
        {
            LoadMaterials();
            if (!rifle) return;
            float k = Mathf.Abs(rifle.lossyScale.x);
            if (k < 0.0001f) k = 1f;
            int layer = rifle.gameObject.layer;

            if (sparkMaterial)
            {
                // Short-lived sparks with up to 160 particles, launched from a thin box along the
                // barrel in random directions. They fall under partial gravity and render as
                // streaks stretched by velocity.
                sparks = Emitter("TriggerOverheatSparks", layer, sparkMaterial, 160, new Vector3(0f, 0.075f, 0.74f));
                var main = sparks.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.42f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f * k, 3.2f * k);
                main.startSize = new ParticleSystem.MinMaxCurve(0.008f * k, 0.016f * k);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.62f, 0.2f), new Color(1f, 0.9f, 0.6f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0.45f);
                var shape = sparks.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(0.03f, 0.12f, 0.6f);
                shape.randomDirectionAmount = 1f;
                var col = sparks.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(Fade(new Color(1f, 0.95f, 0.8f), new Color(1f, 0.3f, 0.05f), 1f));
                var r = sparks.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.045f;
                r.lengthScale = 1.6f;
            }

            if (steamMaterial)
            {
                // Slow puffs living 0.7–1.3 s that rise through world-space upward velocity and
                // slight negative gravity. They spin and grow from 0.6 to 2.6 times their start
                // size, and alpha fades in over the first 15% of life and out by the end.
                steam = Emitter("TriggerOverheatSteam", layer, steamMaterial, 80, new Vector3(0f, 0.08f, 0.68f));
                var main = steam.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f * k, 0.3f * k);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f * k, 0.14f * k);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
                main.startColor = new Color(0.92f, 0.92f, 0.95f, 0.32f);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);
                var shape = steam.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(0.04f, 0.1f, 0.7f);
                shape.randomDirectionAmount = 1f;
                var size = steam.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.6f));
                var rot = steam.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
                var vel = steam.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.y = new ParticleSystem.MinMaxCurve(0.25f * k, 0.45f * k);
                var col = steam.colorOverLifetime;
                col.enabled = true;
                Gradient fade = new Gradient();
                fade.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.8f, 0.85f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.5f, 0.55f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(fade);
            }

            // Point light near the muzzle end of the bone without shadows; its range is 1.2·k
            // clamped to 0.8–3. It starts disabled at zero intensity until Apply drives it.
            GameObject lightObject = new GameObject("TriggerOverheatLight");
            lightObject.layer = layer;
            lightObject.transform.SetParent(rifle, false);
            lightObject.transform.localPosition = new Vector3(0f, 0.08f, 0.75f);
            glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = Mathf.Clamp(1.2f * k, 0.8f, 3f);
            glow.shadows = LightShadows.None;
            glow.intensity = 0f;
            glow.enabled = false;
        }

        /// <summary>
        /// Parents the new object to the bone without keeping world position, so the offset is
        /// bone-local. The system is stopped and cleared first because Unity rejects changing
        /// duration while it plays. It simulates in world space, so particles stay behind as the
        /// rifle moves. It plays with a zero rate and stays silent until Rates raises it or Fire
        /// emits a burst.
        /// </summary>
        private ParticleSystem Emitter(string name, int layer, Material mat, int max, Vector3 local)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(rifle, false);
            go.transform.localPosition = local;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = max;
            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTimeMultiplier = 0f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play(true);
            return ps;
        }

        /// <summary>
        /// Blends colour from one end to the other and holds alpha until 60% of life, then fades it
        /// to zero.
        /// </summary>
        private static Gradient Fade(Color from, Color to, float alpha)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 0.6f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Clears the material's emission and switches off the light, so the rifle does not keep
        /// glowing while the component is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (material) material.SetColor(EmColor, Color.black);
            if (glow) glow.enabled = false;
        }
    }
}
