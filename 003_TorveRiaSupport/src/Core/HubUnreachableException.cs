namespace TorveRia.Support.Core;

/// <summary>
/// Хаб поддержки не отвечает: нет соединения, истекло время или сервер вернул 5xx. Наследует
/// HttpRequestException, так что его ловят и там, где ждут обычную ошибку HTTP.
/// </summary>
public sealed class HubUnreachableException : HttpRequestException
{
    public HubUnreachableException(string message) : base(message) { }

    public HubUnreachableException(string message, Exception? inner) : base(message, inner) { }
}
