namespace TorveRia.Support.Core;

/// <summary>Тексты удалённой поддержки для журнала и LastError.</summary>
public static class RemoteSupportText
{
    public const string HubClosed = "хаб закрыл соединение";

    public const string ToolTimedOut = "инструмент не уложился в 5 минут и остановлен";
}
