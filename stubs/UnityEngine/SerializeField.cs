// Stand-in for the game engine (UnityEngine.SerializeField): marks a private field the engine saves.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
