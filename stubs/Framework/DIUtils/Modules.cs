// Stands in for the maker's DI utilities: lazy references to modules that the start program registers.
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Play.Games.DIUtils
{
    /// <summary>A lazy reference to a module that may not be constructed or started yet.</summary>
    public interface IResolvable<out T>
    {
    }

    public static class Modules
    {
        private static readonly ConcurrentDictionary<Type, TaskCompletionSource<object>> _modules = new();

        /// <summary>A lazy reference to the module registered as <typeparamref name="T"/>.</summary>
        public static IResolvable<T> Resolvable<T>() where T : class => new ResolvableModule<T>();

        /// <summary>Registers <paramref name="module"/> as the module behind <see cref="Resolvable{T}"/>.</summary>
        public static void Register<T>(T module) where T : class
        {
            ArgumentNullException.ThrowIfNull(module);
            TaskCompletionSource<object> entry = Entry(typeof(T));
            if (!entry.TrySetResult(module))
            {
                var replaced = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                replaced.SetResult(module);
                _modules[typeof(T)] = replaced;
            }
        }

        /// <summary>True, with the module, when it is registered and active now; never blocks.</summary>
        public static bool TryResolve<T>(IResolvable<T> resolvable, [MaybeNullWhen(false)] out T module)
        {
            ArgumentNullException.ThrowIfNull(resolvable);
            if (Entry(typeof(T)).Task is { IsCompletedSuccessfully: true } task
                && task.Result is T found
                && (found is not Scope scope || (scope.WaitForActivationAsync().IsCompletedSuccessfully && scope.IsValid)))
            {
                module = found;
                return true;
            }
            module = default;
            return false;
        }

        /// <summary>True when the module is registered and its stage is not later than <typeparamref name="TStage"/>.</summary>
        internal static bool CanResolve<T, TStage>(IResolvable<T> resolvable)
        {
            ArgumentNullException.ThrowIfNull(resolvable);
            return Entry(typeof(T)).Task is { IsCompletedSuccessfully: true } task
                && StageOrder(StageOf(task.Result)) <= StageOrder(typeof(TStage));
        }

        /// <summary>Waits until the module is registered and active.</summary>
        internal static async Task<T> ResolveAsync<T, TStage>(IResolvable<T> resolvable, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(resolvable);
            object module = await Entry(typeof(T)).Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (module is Scope scope)
            {
                await scope.WaitForActivationAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            return (T)module;
        }

        private static TaskCompletionSource<object> Entry(Type type)
            => _modules.GetOrAdd(type, _ => new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously));

        private static Type? StageOf(object module)
        {
            for (Type? type = module.GetType(); type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Module<>))
                {
                    return type.GetGenericArguments()[0];
                }
            }
            return null;
        }

        private static int StageOrder(Type? stage) => stage == typeof(Visible) ? 1 : 0;

        private sealed class ResolvableModule<T> : IResolvable<T>
        {
        }
    }
}
