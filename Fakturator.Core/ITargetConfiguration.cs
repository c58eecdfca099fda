/*
 * Lists the kinds of invoice target and the target configuration contract. The generic form
 * narrows Settings to one TargetSettings subtype, and the base form exposes it untyped.
 */
using System;
using Fakturator.Core.SettingsModels;

namespace Fakturator.Core
{
    public enum TargetType
    {
        Null,
        Saldeo,
    }

    public interface ITargetConfiguration
    {
        string Name { get; set; }
        TargetSettings Settings { get; }
        TargetType Type { get; set; }
    }

    public interface ITargetConfiguration<out T> : ITargetConfiguration where T : TargetSettings
    {
        T Settings { get; }
    }
}
