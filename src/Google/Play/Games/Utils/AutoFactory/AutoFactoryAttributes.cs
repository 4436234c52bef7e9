/*
 * Declares two marker attributes: one for constructors, holding a factory base type and return
 * type, and one for parameters.
 */
namespace Google.Play.Games.Utils.AutoFactory;

using System;

[AttributeUsage(AttributeTargets.Constructor)]
internal class AutoFactoryAttribute : Attribute
{
    public Type FactoryBaseType { get; set; }

    public Type ReturnType { get; set; }
}

[AttributeUsage(AttributeTargets.Parameter)]
internal class InjectedAttribute : Attribute
{
}
