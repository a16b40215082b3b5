using System.Text.Json.Nodes;
using Prism.Ioc;

namespace TorveRia.Support.Core;

/// <summary>То, что инструмент получает при вызове: контейнер программы, выгрузка в сеанс, реестр и области сеанса.</summary>
public sealed class RemoteToolContext
{
    private readonly Func<Stream, string, string, string, CancellationToken, Task<JsonObject>>? _upload;

    public RemoteToolContext(IContainerProvider services,
        Func<Stream, string, string, string, CancellationToken, Task<JsonObject>>? upload = null,
        RemoteToolRegistry? tools = null, IReadOnlyCollection<string>? scopes = null)
    {
        Services = services;
        _upload = upload;
        Tools = tools;
        Scopes = scopes;
    }

    public IContainerProvider Services { get; }

    /// <summary>Реестр сеанса; null — вызов вне сеанса.</summary>
    public RemoteToolRegistry? Tools { get; }

    /// <summary>Разрешённые области сеанса; null — все.</summary>
    public IReadOnlyCollection<string>? Scopes { get; }

    /// <summary>Выгружает файл в сеанс на хабе; вне сеанса выгружать некуда.</summary>
    public Task<JsonObject> UploadAsync(Stream content, string name, string kind, string mime, CancellationToken ct)
        => _upload is null
            ? throw new InvalidOperationException("выгрузка возможна только в сеансе поддержки")
            : _upload(content, name, kind, mime, ct);

    /// <summary>Служба программы; не зарегистрирована — null.</summary>
    public T? Resolve<T>() where T : class
    {
        try { return Services?.Resolve<T>(); }
        catch (Exception) { return null; }
    }
}
