// Stand-in for the platform's initialization support: a plug-in adds the conditions it needs, signals once they are
// met, and requests wait for that signal.
using Torritix.TechHub.Platform.Common;

namespace Torritix.TechHub.Platform.Common
{
    public enum InitializationState { NotInitialized, PluginsInitialized, Initialized }

    public class InitializationStateEventArgs(InitializationState currentState) : EventArgs
    {
        public InitializationState CurrentState { get; } = currentState;
    }

    public class InitializationNotificationSupport
    {
        private readonly List<Func<bool>> _conditions = [];
        private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public void AddCondition(Func<bool> condition) => _conditions.Add(condition);

        public bool InitializationConditionsMet() => _conditions.All(condition => condition());

        /// <summary>Moves to Initialized, once, and tells the listeners.</summary>
        public void SignalInitialization()
        {
            if (_initialized.TrySetResult())
            {
                InitializationStateNotification?.Invoke(this, new InitializationStateEventArgs(InitializationState.Initialized));
            }
        }

        public Task WaitForStartAsync(CancellationToken ct) => _initialized.Task.WaitAsync(ct);

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync()
            => ValueTask.FromResult(_initialized.Task.IsCompleted ? InitializationState.Initialized : InitializationState.NotInitialized);
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}
