using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace TriggerRailgunner
{
	// Off-hand reload gesture. The hand reaches up under the cell, waits, and
	// either slaps it home on a boost confirm or pats it on a missed attempt,
	// then returns to the held pose.
	internal sealed class ReloadGesture
	{
		enum Phase { Idle, Reach, Ready, Slap, Miss, Finish, Return }
		/// <summary>
		/// Read by reflection. If the field is absent, Attempted always returns false and the Miss
		/// phase never starts.
		/// </summary>
		static readonly FieldInfo AttemptedField = typeof(EntityStates.Railgunner.Reload.Reloading)
			.GetField("hasAttempted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

		static readonly Vector3 Under = new Vector3(0f, -0.150f, 0.064f), Seat = new Vector3(0f, -0.122f, 0.064f);
		static readonly Quaternion CellPalm = Quaternion.LookRotation(new Vector3(0.82f, 0f, 0.57f), Vector3.up);
		internal static readonly Quaternion HoldPalm = Quaternion.LookRotation(new Vector3(0.94f, 0f, 0.342f), Vector3.up);

		Phase phase;
		float t, kick;
		float returnFrom = 1f;
		float kickSize, kickTime = -1f;
		Vector3 returnContact;
		EntityStates.EntityState lastReload, lastConfirm;
		bool attemptedSeen;
		internal float Blend { get; private set; }
		internal Vector3 Contact { get; private set; }
		internal Quaternion Palm { get; private set; }
		// The recoil kick is deliberately separated from Contact/Palm.
		internal float KickDegrees { get { return kick; } }
		internal bool Active { get { return phase != Phase.Idle; } }

		static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
		static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x); }

		internal void Update(EntityStateMachine[] machines, float dt)
		{
			EntityStates.EntityState reload = null, confirm = null;
			if (machines != null) foreach (EntityStateMachine m in machines) if (m)
			{
				if (m.state is EntityStates.Railgunner.Reload.Reloading) reload = m.state;
				else if (m.state is EntityStates.Railgunner.Reload.BoostConfirm) confirm = m.state;
			}
			// A new Reloading instance is detected by reference. It restarts the reach only from
			// Idle or Return; mid-gesture it just re-arms the miss check.
			if (reload != null && reload != lastReload)
			{
				lastReload = reload; attemptedSeen = false;
				if (phase == Phase.Idle || phase == Phase.Return) Go(Phase.Reach);
			}
			if (confirm != null && confirm != lastConfirm) { lastConfirm = confirm; Go(Phase.Slap); Kick(4.5f); }
			// A miss plays at most once per reload instance and never interrupts a slap.
			if (reload != null && !attemptedSeen && Attempted(reload) && phase != Phase.Slap)
			{
				attemptedSeen = true;
				Go(Phase.Miss);
			}
			if (reload == null && confirm == null && (phase == Phase.Reach || phase == Phase.Ready || phase == Phase.Miss))
			{
				// Reload has ended and no confirm arrived: the cell seated or was
				// cancelled.
				Go(Phase.Finish); Kick(2.2f);
			}
			t += dt;
			Vector3 c = Under;
			float b = 1f;
			switch (phase)
			{
				case Phase.Idle: b = 0f; c = Under; break;
				case Phase.Reach:
					b = Ease(t / 0.16f);
					if (t >= 0.16f) Go(Phase.Ready);
					break;
				case Phase.Ready: c = Under + new Vector3(0f, 0.004f * Mathf.Sin(t * 9f), 0f); break;
				case Phase.Slap:
					// 55 ms reach past the seat, then a 50 ms settle onto it; the
					// slap returns after 0.15 seconds.
					c = Vector3.LerpUnclamped(Under, Seat + new Vector3(0f, 0.006f, 0f), EaseOut(t / 0.055f));
					if (t > 0.055f) c = Vector3.Lerp(Seat + new Vector3(0f, 0.006f, 0f), Seat, Ease((t - 0.055f) / 0.05f));
					if (t >= 0.15f) StartReturn(c);
					break;
				// The pat ends 0.042 below the seat (0.012 plus 0.030 at k = 1), which is where
				// the last leg starts. Miss has no exit of its own: after 0.35 s it holds at Under
				// until the reload ends or a confirm arrives.
				case Phase.Miss:
					// Dry slap: out, a short shake while patting seat-to-chest, then back down
					if (t < 0.07f) c = Vector3.Lerp(Under, Seat - new Vector3(0f, 0.012f, 0f), EaseOut(t / 0.07f));
					else if (t < 0.20f)
					{
						float k = Ease((t - 0.07f) / 0.13f);
						c = Seat - new Vector3(0f, 0.012f, 0f)
							+ new Vector3(0.006f * Mathf.Sin(k * 18f) * (1f - k), -0.030f * k, 0.035f * Mathf.Sin(k * Mathf.PI));
					}
					else c = Vector3.Lerp(Seat - new Vector3(0f, 0.042f, 0f), Under, Ease((t - 0.20f) / 0.15f));
					break;
				case Phase.Finish:
					c = Vector3.Lerp(Under, Seat, Ease(t / 0.12f));
					// The contact reaches the seat at 0.12 s and holds there until 0.20 s.
					if (t >= 0.20f) StartReturn(c);
					break;
				case Phase.Return:
					// Contact stays frozen where the previous phase left it while the blend eases
					// to zero over 0.2 s.
					b = returnFrom * (1f - Ease(t / 0.2f));
					c = returnContact;
					if (t >= 0.2f) { phase = Phase.Idle; b = 0f; }
					break;
				}
			Blend = b;
			Contact = c;
			Palm = CellPalm;
			// Recoil kick after a confirm or a finished reload: a quick push with
			// a visible rebound.
			if (kickTime >= 0f)
			{
				kickTime += dt;
				// The kick peaks at kickSize after 40 ms and decays to zero over the next 220 ms,
				// 0.26 s in all.
				kick = kickSize * (kickTime < 0.04f ? EaseOut(kickTime / 0.04f) : 1f - Ease((kickTime - 0.04f) / 0.22f));
				if (kickTime > 0.26f) { kickTime = -1f; kick = 0f; }
			}
		}
		void Go(Phase p) { phase = p; t = 0f; }
		void StartReturn(Vector3 from) { returnContact = from; returnFrom = 1f; Go(Phase.Return); }
		void Kick(float degrees) { kickSize = degrees; kickTime = 0f; }

		static bool Attempted(EntityStates.EntityState s)
		{
			try { return AttemptedField != null && (bool)AttemptedField.GetValue(s); }
			catch { return false; }
		}
		/// <summary>
		/// lastReload and lastConfirm are kept, so a state instance seen before the reset does not
		/// start the gesture again.
		/// </summary>
		internal void Reset()
		{
			phase = Phase.Idle; Blend = 0f; kick = 0f; kickTime = -1f;
		}
	}

}
