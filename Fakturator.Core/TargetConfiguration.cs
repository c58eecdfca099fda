/*
 * Base types for target configurations: an empty TargetSettings for subclasses to extend, a
 * generic configuration that exposes typed Settings through the non-generic interface, and an
 * untyped blueprint.
 */
using System;

namespace Fakturator.Core
{
    public class TargetSettings
    {
    }

    public abstract class TargetConfiguration<T> : ITargetConfiguration<T> where T : TargetSettings
    {
        public required abstract T Settings { get; set; }

        public required string Name { get; set; }

        TargetSettings ITargetConfiguration.Settings => Settings;

        public required TargetType Type { get; set; }
    }

    public class TargetConfigurationBlueprint : TargetConfiguration<TargetSettings>
    {
        public required override TargetSettings Settings { get; set; }
    }
}
