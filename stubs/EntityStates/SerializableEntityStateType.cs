// Stand-in for the game (EntityStates.SerializableEntityStateType): a state type stored in a skill's data.
using System;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        private Type _stateType;

        public SerializableEntityStateType(Type stateType)
        {
            _stateType = stateType;
        }

        public Type stateType
        {
            get => _stateType;
            set => _stateType = value;
        }

        public string typeName => _stateType != null ? _stateType.FullName : string.Empty;
    }
}
