/*
 * Test helpers with three parts. Fake<T> is a DispatchProxy that answers interface calls by member
 * name from On, or otherwise with an empty default, and it records event subscriptions so tests
 * can raise them. LogSink collects each formatted log line so tests can search for text, and Wait
 * polls a condition until a deadline, failing the test when the deadline passes.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Tests;

/// <summary>
/// Test-only implementation of an interface no real class implements yet: members answer from
/// <see cref="On"/> (by name) or with an empty default; event handlers are kept for <see cref="Raise"/>.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Keys are CLR member names, so property getters use "get_Name". Each handler receives the
    /// call's argument array.
    /// </summary>
    public Dictionary<string, Func<object?[], object?>> On { get; } = new();
    private readonly ConcurrentDictionary<string, Delegate?> _events = new();

    public static (T Object, Fake<T> Fake) Create()
    {
        // The proxy object is itself the Fake<T> instance, so casting it back gives the
        // configuration view of the same object the code under test receives.
        var proxy = DispatchProxy.Create<T, Fake<T>>();
        return (proxy, (Fake<T>)(object)proxy);
    }

    /// <summary>
    /// Does nothing when no handler is subscribed. The arguments must match the event delegate's
    /// parameters, such as a sender and event args.
    /// </summary>
    public void Raise(string evt, params object?[] args) => _events.GetValueOrDefault(evt)?.DynamicInvoke(args);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        // Event subscriptions are stored under the event name without the "add_" prefix, and a
        // second subscriber is combined with the first.
        if (name.StartsWith("add_")) { _events.AddOrUpdate(name[4..], (Delegate)args![0]!, (_, d) => Delegate.Combine(d, (Delegate)args![0]!)); return null; }
        if (On.TryGetValue(name, out var answer)) return answer(args!);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        // A Task<T> result becomes a completed task holding default(T), which is null for
        // reference types.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GenericTypeArguments[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                .Invoke(null, new[] { inner.IsValueType ? Activator.CreateInstance(inner) : null });
        }

        // Other value types return their default value, while reference types and void return
        // null.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>Keeps every formatted log line.</summary>
public sealed class LogSink<T> : ILogger<T>
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        => Lines.Enqueue(format(state, ex));
    /// <summary>
    /// Matches by substring, so a test can look for a fragment such as "retrying in" without the
    /// full line.
    /// </summary>
    public bool Has(string text) => Lines.Any(l => l.Contains(text));
}

public static class Wait
{
    /// <summary>
    /// Checks every 10 ms against a monotonic tick count, and the first failed Assert.True after
    /// the deadline ends the test.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            Assert.True(Environment.TickCount64 < deadline, "condition not met in time");
            await Task.Delay(10);
        }
    }
}
