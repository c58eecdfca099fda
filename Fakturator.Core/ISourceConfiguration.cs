/*
 * Lists the kinds of invoice reader and the source configuration contract. The generic form
 * narrows Settings to one SourceSettings subtype, and the base form exposes it as SourceSettings.
 */
using System;

namespace Fakturator.Core
{
    public enum ReaderType
    {
        GoogleDrive,
        Mail,
        SynologyDrive,
        CommonDrive,
    }

    public interface ISourceConfiguration
    {
        string Name { get; set; }
        SourceSettings Settings { get; }
        ReaderType Type { get; set; }
        string LastCleanRun { get; set; }
        DateTime LastPerformance { get; set; }
    }

    public interface ISourceConfiguration<out T> : ISourceConfiguration where T : SourceSettings
    {
        T Settings { get; }
    }
}
