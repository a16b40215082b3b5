using Prism.Events;
using Prism.Ioc;

namespace Stubs.Tests;

public class PrismTests
{
    public interface IClock { }
    public sealed class Clock : IClock { }
    public interface IReport { IClock Clock { get; } }
    public sealed class Report : IReport
    {
        public Report(IClock clock) => Clock = clock;
        public IClock Clock { get; }
    }

    // Parts register one after another, some after the first resolve; constructors get the registered services.
    [Fact]
    public void ContainerInjectsConstructorsAndTakesRegistrationsAfterResolving()
    {
        var container = new ContainerExtension();
        container.RegisterSingleton<IReport, Report>();
        Assert.False(container.IsRegistered<IClock>());
        Assert.Throws<InvalidOperationException>(() => container.Resolve<IReport>());

        container.RegisterSingleton<IClock, Clock>();
        IReport report = container.Resolve<IReport>();

        Assert.NotNull(report.Clock);
        Assert.Same(report.Clock, container.Resolve<IClock>());
        Assert.Same(report, container.Resolve<IReport>());
        Assert.Same(container, container.Resolve<IContainerProvider>());
    }

    public sealed class Loaded : PubSubEvent<string> { }

    [Fact]
    public void EventReachesBackgroundSubscriberUntilTokenIsDisposed()
    {
        var events = new EventAggregator();
        var received = new List<string>();
        var delivered = new SemaphoreSlim(0);
        SubscriptionToken token = events.GetEvent<Loaded>().Subscribe(p => { lock (received) received.Add(p); delivered.Release(); }, ThreadOption.BackgroundThread);

        events.GetEvent<Loaded>().Publish("a");
        Assert.True(delivered.Wait(TimeSpan.FromSeconds(5)));
        token.Dispose();
        events.GetEvent<Loaded>().Publish("b");

        Assert.False(delivered.Wait(200));
        Assert.Equal(new[] { "a" }, received);
    }
}
