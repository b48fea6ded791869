// Stand-in for the game (RoR2.EntityStateCatalog): makes states by type, each given its type's
// settings (the game's per-state configuration, kept in stateConfigurations).
using System;
using System.Collections.Generic;
using EntityStates;

namespace RoR2
{
    public static class EntityStateCatalog
    {
        internal static readonly Dictionary<Type, Action<EntityState>> stateConfigurations = new Dictionary<Type, Action<EntityState>>();

        public static EntityState InstantiateState(Type stateType)
        {
            EntityState state = stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
            if (state != null) InitializeStateFields(state);
            return state;
        }

        /// <summary>Fills a new state's fields from its type's settings; a type without settings keeps its own values.</summary>
        public static void InitializeStateFields(EntityState entityState)
        {
            if (stateConfigurations.TryGetValue(entityState.GetType(), out Action<EntityState> configure)) configure(entityState);
        }
    }
}
