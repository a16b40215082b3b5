/*
 * Runs a delegate on the WPF application's dispatcher thread, or inline when there is no current
 * application or the caller is already on that thread; the overloads cover an action, an async
 * function and a value-returning function.
 */
using System.Windows;

namespace TorveRia.Web.Services;

public static class UiThread
{
    public static Task RunAsync(Action action)
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    public static async Task RunAsync(Func<Task> func)
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            await func();
            return;
        }

        // The first await yields the Task that func returned, and the second waits for that work
        // to finish, not merely to start.
        await await dispatcher.InvokeAsync(func);
    }

    public static async Task<T> RunAsync<T>(Func<T> func)
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            return func();

        return await dispatcher.InvokeAsync(func);
    }
}
