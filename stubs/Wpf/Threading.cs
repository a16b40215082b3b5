// Stand-in for WPF's System.Windows.Threading (WPF runs on Windows only and has no package for this machine).
// A Dispatcher belongs to the thread that made it; with no WPF message loop here, work sent to it from another
// thread goes to that thread's SynchronizationContext when it had one, else to the thread pool.
namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Background = 4,
        DataBind = 8,
    }

    public abstract class DispatcherObject
    {
        protected DispatcherObject() => Dispatcher = Dispatcher.ForCurrentThread();

        public Dispatcher Dispatcher { get; }

        public bool CheckAccess() => Dispatcher.CheckAccess();
    }

    public sealed class Dispatcher
    {
        [ThreadStatic] private static Dispatcher? _ofThread;

        private readonly Thread _thread = Thread.CurrentThread;
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        private Dispatcher() { }

        internal static Dispatcher ForCurrentThread() => _ofThread ??= new Dispatcher();

        public bool CheckAccess() => Thread.CurrentThread == _thread;

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method, object arg, params object[] args)
            => InvokeAsync(() => { method.DynamicInvoke([arg, .. args]); });

        public DispatcherOperation InvokeAsync(Action callback)
            => new(Post(() => { callback(); return true; }));

        public DispatcherOperation<TResult> InvokeAsync<TResult>(Func<TResult> callback)
            => new(Post(callback));

        /// <summary>Lets other queued work run before the caller goes on.</summary>
        public static System.Runtime.CompilerServices.YieldAwaitable Yield(DispatcherPriority priority) => Task.Yield();

        private Task<TResult> Post<TResult>(Func<TResult> callback)
        {
            var done = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Run()
            {
                try { done.SetResult(callback()); }
                catch (Exception ex) { done.SetException(ex); }
            }
            if (_context != null) _context.Post(_ => Run(), null);
            else ThreadPool.QueueUserWorkItem(_ => Run());
            return done.Task;
        }
    }

    public class DispatcherOperation
    {
        internal DispatcherOperation(Task task) => Task = task;

        public Task Task { get; }
    }

    public sealed class DispatcherOperation<TResult> : DispatcherOperation
    {
        internal DispatcherOperation(Task<TResult> task) : base(task) { }

        public new Task<TResult> Task => (Task<TResult>)base.Task;

        public System.Runtime.CompilerServices.TaskAwaiter<TResult> GetAwaiter() => Task.GetAwaiter();
    }
}
