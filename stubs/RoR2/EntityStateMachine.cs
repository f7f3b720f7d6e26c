// Stand-in for Risk of Rain 2's EntityStateMachine and EntityStateCatalog (plain, written from the plugin's calls; not the game's code).
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;

        public EntityState state { get; private set; }

        public void SetNextState(EntityState newState) => SetState(newState);

        // The old state exits, then the new one (null: none) enters with this machine as its outer.
        public void SetState(EntityState newState)
        {
            EntityState old = state;
            state = null;
            old?.OnExit();
            state = newState;
            if (newState == null) return;
            newState.outer = this;
            newState.OnEnter();
        }

        void FixedUpdate()
        {
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }

        void OnDestroy() => SetState(null);
    }

    public static class EntityStateCatalog
    {
        // Gives a new state the field values its type (and its base types) are configured with in the stand-in content.
        public static void InitializeStateFields(EntityState entityState)
        {
            var chain = new List<Type>();
            for (Type t = entityState.GetType(); t != typeof(EntityState); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                if (StandInContent.StateConfigurations.TryGetValue(t, out Action<EntityState> configure)) configure(entityState);
        }
    }
}
