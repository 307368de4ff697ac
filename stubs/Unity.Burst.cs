// Stands in for Unity's assembly Unity.Burst, because Unity can't be had here. Jobs run as plain C#, so
// the attribute only marks what Burst would compile.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute { }
}
