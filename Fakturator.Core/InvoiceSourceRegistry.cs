/*
 * Keeps one factory per reader type and builds sources through it. Register must run for a type
 * before Create is called with that type, or Create throws NotSupportedException.
 */
using Microsoft.Extensions.Logging;

namespace Fakturator.Core;

/// <summary>
/// Maps each reader type to the static Create factory of its source.
/// </summary>
public class InvoiceSourceRegistry
{
    private readonly Dictionary<ReaderType, Func<ISourceConfiguration, Action, ILogger, IInvoiceSource>> factories = [];

    public void Register(ReaderType type, Func<ISourceConfiguration, Action, ILogger, IInvoiceSource> factory)
    {
        // Uses the indexer rather than Add, so registering a type a second time replaces its
        // earlier factory instead of throwing.
        factories[type] = factory;
    }

    public IInvoiceSource Create(ReaderType type, ISourceConfiguration configuration, Action onSuccess, ILogger logger)
    {
        if (!factories.TryGetValue(type, out var factory))
            throw new NotSupportedException($"Unknown type '{type}'");
        return factory(configuration, onSuccess, logger);
    }
}
