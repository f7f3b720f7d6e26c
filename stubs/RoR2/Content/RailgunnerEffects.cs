// Stand-in for Risk of Rain 2's Railgunner shot effects, projectiles, ghosts and spark material, built in code (plain; not the game's assets).
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.Railgunner.Weapon;
using RoR2.Projectile;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static class RailgunnerEffects
    {
        const string Root = "RoR2/DLC1/Railgunner/";
        static readonly Color Red = new Color(1f, 0.12f, 0.06f), Orange = new Color(1f, 0.55f, 0.1f), White = new Color(1f, 0.97f, 0.9f);
        static Material flash, beam, trail, mine;

        [Flags] enum Part { Effect = 1, Line = 2, Trail = 4, Light = 8, Trails = 16, Mine = 32 }

        static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>
        {
            ["TracerRailgun"] = Part.Effect | Part.Line,
            ["TracerRailgunLight"] = Part.Effect | Part.Line,
            ["TracerRailgunSuper"] = Part.Effect | Part.Line | Part.Trails | Part.Light,
            ["ImpactRailgun"] = Part.Effect | Part.Light,
            ["ImpactRailgunLight"] = Part.Effect,
            ["MuzzleflashRailgun"] = Part.Effect | Part.Light,
            ["HitsparkRailgunnerPistol"] = Part.Effect,
            ["RailgunnerMineExplosion"] = Part.Effect | Part.Mine | Part.Light,
            ["RailgunnerMineExplosionAlt Variant"] = Part.Effect | Part.Mine | Part.Light,
            ["RailgunnerMineGhost"] = Part.Mine | Part.Light,
            ["RailgunnerAltMineGhost"] = Part.Mine | Part.Light,
            ["RailgunnerPistolProjectileGhost"] = Part.Trail,
            ["WindupRailgunnerSuper"] = Part.Light,
        };

        // The prefab fields of the Railgunner weapon states; the cryo states share the supercharged shot's effects.
        internal static void Configure(EntityState state)
        {
            // Only prefab fields are given here, so numeric fields such as damage keep the values
            // the state types start with, unlike the game, whose entity state configurations also
            // set them.
            switch (state)
            {
                case BaseFireSnipe s:
                    s.muzzleFlashPrefab = Prefab("MuzzleflashRailgun");
                    s.tracerEffectPrefab = Prefab(s is FireSnipeSuper || s is FireSnipeCryo ? "TracerRailgunSuper" : "TracerRailgun");
                    s.hitEffectPrefab = Prefab("ImpactRailgun");
                    break;
                case FirePistol p:
                    p.muzzleFlashPrefab = Prefab("MuzzleflashRailgun");
                    p.projectilePrefab = Prefab("RailgunnerPistolProjectile");
                    break;
                case BaseWindupSnipe w: w.windupEffectPrefab = Prefab("WindupRailgunnerSuper"); break;
                case BaseFireMine m: m.projectilePrefab = Prefab(m is FireMineBlinding ? "RailgunnerMineAlt" : "RailgunnerMine"); break;
            }
        }

        static GameObject Prefab(string name) => StandInContent.Load(Root + name + ".prefab") as GameObject;

        // A flash of particles (with trails on the supercharged tracer), and the beam, trail, glow and light the effect has.
        internal static Func<Object> Effect(string name) => () =>
        {
            Part parts = Parts[name];
            Materials();
            bool red = (parts & Part.Mine) != 0;
            var root = new GameObject(name);
            if ((parts & Part.Effect) != 0) root.AddComponent<EffectComponent>();
            ParticleSystem particles = Child(root, "Flash").AddComponent<ParticleSystem>();
            var main = particles.main;
            main.startColor = red ? new ParticleSystem.MinMaxGradient(Red) : new ParticleSystem.MinMaxGradient(White, Orange);
            var over = particles.colorOverLifetime;
            over.enabled = true;
            over.color = Fade(red ? White : Orange, Red);
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = red ? mine : flash;
            if ((parts & Part.Trails) != 0)
            {
                var trails = particles.trails;
                trails.enabled = true;
                trails.colorOverLifetime = Orange;
                trails.colorOverTrail = Fade(White, Red);
                renderer.trailMaterial = trail;
            }
            if (red) Glow(root);
            if ((parts & Part.Line) != 0)
            {
                LineRenderer line = Child(root, "Beam").AddComponent<LineRenderer>();
                line.sharedMaterial = beam;
                line.colorGradient = Fade(White, Orange, Red);
            }
            if ((parts & Part.Trail) != 0)
            {
                TrailRenderer streak = Child(root, "Trail").AddComponent<TrailRenderer>();
                streak.sharedMaterial = trail;
                streak.colorGradient = Fade(Orange, Red);
            }
            if ((parts & Part.Light) != 0) Light(root, red ? Red : Orange);
            return root;
        };

        // The pistol bolt hits one target; a mine shows its red area glow and explodes.
        internal static Func<Object> Projectile(string name) => () =>
        {
            bool pistol = name == "RailgunnerPistolProjectile", alt = name == "RailgunnerMineAlt";
            var root = new GameObject(name);
            root.AddComponent<ProjectileController>().ghostPrefab =
                Prefab(pistol ? "RailgunnerPistolProjectileGhost" : alt ? "RailgunnerAltMineGhost" : "RailgunnerMineGhost");
            if (pistol) root.AddComponent<ProjectileSingleTargetImpact>().impactEffect = Prefab("HitsparkRailgunnerPistol");
            else
            {
                root.AddComponent<ProjectileExplosion>().explosionEffect = Prefab(alt ? "RailgunnerMineExplosionAlt Variant" : "RailgunnerMineExplosion");
                Glow(root);
                Light(root, Red);
            }
            return root;
        };

        internal static Object Sparks() => Remap("matRailgunnerBackpackSparks", Orange, Dot("texRailgunSpark", Orange));

        // The materials the effects share, made once.
        static void Materials()
        {
            if (!flash)
            {
                Texture2D dot = Dot("texSoftDot", new Color(0.8f, 0.8f, 0.8f));
                flash = Remap("matRailgunFlash", Orange, Dot("texRailgunGlow", Red));
                beam = Remap("matRailgunBeam", Red, dot);
                trail = Remap("matRailgunTrail", White, dot);
                mine = Remap("matRailgunnerMineGlow", Red, dot);
            }
        }

        static Material Remap(string name, Color tint, Texture2D main)
        {
            var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = name };
            material.SetColor("_TintColor", tint);
            material.SetTexture("_MainTex", main);
            material.SetTexture("_RemapTex", Ramp());
            return material;
        }

        // The colour ramp the remap shader reads: dark, red, orange, then white-hot.
        static Texture2D Ramp()
        {
            var pixels = new Color[64 * 4];
            for (int x = 0; x < 64; x++)
            {
                float t = x / 63f;
                Color c = t < 0.4f ? Color.Lerp(Color.black, Red, t / 0.4f) : t < 0.75f ? Color.Lerp(Red, Orange, (t - 0.4f) / 0.35f) : Color.Lerp(Orange, White, (t - 0.75f) / 0.25f);
                c.a = t;
                for (int y = 0; y < 4; y++) pixels[y * 64 + x] = c;
            }
            return Texture("texRampRailgun", 64, 4, pixels);
        }

        // A soft round spot of one colour.
        static Texture2D Dot(string name, Color color)
        {
            var pixels = new Color[16 * 16];
            for (int i = 0; i < pixels.Length; i++)
            {
                float dx = (i % 16 - 7.5f) / 8f, dy = (i / 16 - 7.5f) / 8f;
                pixels[i] = new Color(color.r, color.g, color.b, Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)));
            }
            return Texture(name, 16, 16, pixels);
        }

        static Texture2D Texture(string name, int width, int height, Color[] pixels)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            return texture;
        }

        static Gradient Fade(params Color[] colors)
        {
            var keys = new GradientColorKey[colors.Length];
            for (int i = 0; i < colors.Length; i++) keys[i] = new GradientColorKey(colors[i], i / (colors.Length - 1f));
            var gradient = new Gradient();
            gradient.SetKeys(keys, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        static void Glow(GameObject root)
        {
            Materials();
            Child(root, "Glow").AddComponent<MeshRenderer>().sharedMaterial = mine;
        }

        static void Light(GameObject root, Color color)
        {
            Light light = Child(root, "Light").AddComponent<Light>();
            light.color = color;
            light.intensity = 2f;
            light.range = 4f;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}
