// What many tests build the same way: a config value set for one action, a stand-in body, a state entered on it.
using System;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RallaTra.Tests
{
    internal static class TestKit
    {
        /// <summary>A tweak's static config entry, by its field name.</summary>
        public static ConfigEntry<T> Entry<T>(Type type, string field) => (ConfigEntry<T>)AccessTools.Field(type, field).GetValue(null);

        /// <summary>Runs the action with the entry set to value, then puts the old value back.</summary>
        public static void With<T>(ConfigEntry<T> entry, T value, Action action)
        {
            T old = entry.Value;
            entry.Value = value;
            try { action(); }
            finally { entry.Value = old; }
        }

        /// <summary>A body with health, a team and a hurt box, at position.</summary>
        public static CharacterBody Body(string name, Vector3 position = default, TeamIndex team = TeamIndex.Monster)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CharacterBody body = go.AddComponent<CharacterBody>();
            HealthComponent health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            HurtBox hurtBox = go.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.teamIndex = team;
            return body;
        }

        /// <summary>Enters the state on the body's first state machine (added when it has none).</summary>
        public static T Enter<T>(CharacterBody body, T state) where T : EntityState
        {
            EntityStateMachine machine = body.GetComponent<EntityStateMachine>() ?? body.gameObject.AddComponent<EntityStateMachine>();
            machine.SetNextState(state);
            return state;
        }
    }
}
