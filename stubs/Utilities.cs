// Stand-in for the platform SDK's utilities: logging (to stderr), timing, locks, the analysis cache and the small
// extension helpers that the plug-in calls.
using System.Collections.Concurrent;
using System.Diagnostics;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Write(string level, string? message, Exception? exception = null, DatatypeId? datatypeId = null);

        IDtpLog Trace(string message) => Write("TRACE", message);
        IDtpLog Trace(DatatypeId datatypeId, string message) => Write("TRACE", message, null, datatypeId);
        IDtpLog Debug(string message) => Write("DEBUG", message);
        IDtpLog Debug(Exception exception) => Write("DEBUG", null, exception);
        IDtpLog Debug(Exception exception, string message) => Write("DEBUG", message, exception);
        IDtpLog Debug(DatatypeId datatypeId, Exception exception, string message) => Write("DEBUG", message, exception, datatypeId);
        IDtpLog Info(string message) => Write("INFO", message);
        IDtpLog Warning(string message) => Write("WARN", message);
        IDtpLog Warning(Exception exception, string message) => Write("WARN", message, exception);
        IDtpLog Error(string message) => Write("ERROR", message);
        IDtpLog Error(Exception exception, string message) => Write("ERROR", message, exception);
        IDtpLog Error(DatatypeId datatypeId, string message) => Write("ERROR", message, null, datatypeId);
    }

    /// <summary>Writes each log line to stderr.</summary>
    public class StderrLog(string logId) : IDtpLog
    {
        public IDtpLog Write(string level, string? message, Exception? exception = null, DatatypeId? datatypeId = null)
        {
            var datatype = datatypeId is null ? "" : $" {datatypeId}:";
            var error = exception is null ? "" : $" ({exception.GetType().Name}: {exception.Message})";
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{logId}]{datatype} {message}{error}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    /// <summary>Runs an action once when disposed; a failure of the action is logged.</summary>
    public sealed class Disposable(Action onDispose, IDtpLog? log) : IDisposable
    {
        private Action? _onDispose = onDispose;

        public void Dispose()
        {
            try
            {
                Interlocked.Exchange(ref _onDispose, null)?.Invoke();
            }
            catch (Exception x)
            {
                log?.Warning(x, "Dispose action failed");
            }
        }
    }

    /// <summary>Times the last measured call.</summary>
    public class Performance
    {
        public TimeSpan ExecutionTimeSpan { get; private set; }

        public T MeasureExecution<T>(Func<T> func)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                return func();
            }
            finally
            {
                ExecutionTimeSpan = watch.Elapsed;
            }
        }

        public async Task<T> MeasureExecutionAsync<T>(Func<Task<T>> func)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                return await func().ConfigureAwait(false);
            }
            finally
            {
                ExecutionTimeSpan = watch.Elapsed;
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Concurrency
{
    /// <summary>One lock per key; disposing what an acquire returns releases it.</summary>
    public class KeyedSemaphore<TKey> where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, SemaphoreSlim> _semaphores = new();

        private SemaphoreSlim For(TKey key) => _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        /// <summary>Takes the key's lock only if it is free, without waiting.</summary>
        public bool TryAcquire(TKey key, out IDisposable? locked)
        {
            var semaphore = For(key);
            locked = semaphore.Wait(0) ? new Disposable(() => semaphore.Release(), null) : null;
            return locked is not null;
        }

        public async Task<IDisposable> AcquireAsync(TKey key, CancellationToken ct)
        {
            var semaphore = For(key);
            await semaphore.WaitAsync(ct).ConfigureAwait(false);
            return new Disposable(() => semaphore.Release(), null);
        }
    }

    public class AsyncSpinLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public async Task<IDisposable> SpinAsync(TimeSpan timeout, CancellationToken ct)
        {
            if (!await _semaphore.WaitAsync(timeout, ct).ConfigureAwait(false))
            {
                throw new TimeoutException("The lock was not acquired in time");
            }
            return new Disposable(() => _semaphore.Release(), null);
        }
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    /// <summary>Keeps the latest list of items stored under a key, with the time it was stored.</summary>
    public class DatatypeCache<TItem, TKey> where TItem : IDatatypeItem where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (DateTimeOffset Stored, List<TItem> Items)> _entries = new();

        public void Update(TKey key, List<TItem> items) => _entries[key] = (DateTimeOffset.Now, items);

        /// <summary>The items under the key (all of them, or those of one item); empty when absent or older than maxAge.</summary>
        public List<TItem> Get(TKey key, ItemId itemId, TimeSpan maxAge)
        {
            if (!_entries.TryGetValue(key, out var entry) || DateTimeOffset.Now - entry.Stored > maxAge)
            {
                return [];
            }
            return entry.Items.Where(i => itemId.IsAll || i.ItemId == itemId).ToList();
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class ExceptionExtension
    {
        public static T CreateExceptionAndLog<T>(string message, IDtpLog log) where T : Exception
        {
            var exception = (T)Activator.CreateInstance(typeof(T), message)!;
            log.Error(exception, message);
            return exception;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class EnumValidator
    {
        /// <summary>True for a defined value other than the enum's zero value.</summary>
        public static bool IsValid<T>(T value) where T : struct, Enum
            => Enum.IsDefined(value) && !value.Equals(default(T));
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class DateExtensions
    {
        public static DateTimeOffset ToLocalMidnight(this DateOnly date, TimeSpan utcOffset)
            => new(date.ToDateTime(TimeOnly.MinValue), utcOffset);

        public static DateOnly ToDateOnly(this DateTimeOffset time) => DateOnly.FromDateTime(time.DateTime);
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<TResult> SelectWhere<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector, Func<TResult, bool> predicate)
            => source.Select(selector).Where(predicate);
    }

    public static class EventExtensions
    {
        /// <summary>Calls each handler in turn; one that throws does not keep the others from being called.</summary>
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T args)
        {
            foreach (var single in handler?.GetInvocationList().Cast<EventHandler<T>>() ?? [])
            {
                try
                {
                    single(sender, args);
                }
                catch (Exception x)
                {
                    Console.Error.WriteLine($"An event handler failed: {x}");
                }
            }
        }

        public static Task SafeInvokeAsync<T>(this EventHandler<T>? handler, object? sender, T args)
        {
            handler.SafeInvoke(sender, args);
            return Task.CompletedTask;
        }
    }
}
