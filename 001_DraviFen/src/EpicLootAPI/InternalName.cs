using System;

namespace EpicLootAPI
{
    /// <summary>
    /// Names the game prefab that an enum member stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InternalName : Attribute
    {
        public readonly string Name;

        public InternalName(string name)
        {
            Name = name;
        }
    }
}
