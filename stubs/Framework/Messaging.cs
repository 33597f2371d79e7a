// Stand-in for the framework's in-process message bus (Solribex.Framework.Aplicacao.Messaging):
// commands and queries go to the one handler registered for their type, events to every handler.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Solribex.Framework.Aplicacao.Messaging;

/// <summary>A command or query whose handler answers with a TResult.</summary>
public interface IMessage<TResult>;

public delegate Task TransientEventMessageHandler<in T>(T message, CancellationToken cancellationToken);

public sealed class Bus
{
    private readonly ConcurrentDictionary<Type, Func<object, CancellationToken, Task<object>>> comandos = new();
    private ImmutableDictionary<Type, ImmutableList<Delegate>> eventos = ImmutableDictionary<Type, ImmutableList<Delegate>>.Empty;

    public async Task<TResult> Send<TResult>(IMessage<TResult> message, CancellationToken cancellationToken = default)
    {
        if (!comandos.TryGetValue(message.GetType(), out var handler))
            throw new InvalidOperationException($"Nenhum handler registrado para {message.GetType().Name}.");
        return (TResult)await handler(message, cancellationToken).ConfigureAwait(false);
    }

    public IDisposable RegisterCommandHandler<TMessage, TResult>(Func<TMessage, CancellationToken, Task<TResult>> handler)
        where TMessage : IMessage<TResult>
    {
        Func<object, CancellationToken, Task<object>> entrada = async (m, ct) => (await handler((TMessage)m, ct).ConfigureAwait(false))!;
        if (!comandos.TryAdd(typeof(TMessage), entrada))
            throw new InvalidOperationException($"Já existe um handler para {typeof(TMessage).Name}.");
        return new Registro(() => comandos.TryRemove(new KeyValuePair<Type, Func<object, CancellationToken, Task<object>>>(typeof(TMessage), entrada)));
    }

    public IDisposable RegisterEventHandler<T>(TransientEventMessageHandler<T> handler)
    {
        ImmutableInterlocked.AddOrUpdate(ref eventos, typeof(T), _ => [handler], (_, lista) => lista.Add(handler));
        return new Registro(() => ImmutableInterlocked.AddOrUpdate(ref eventos, typeof(T), _ => [], (_, lista) => lista.Remove(handler)));
    }

    /// <summary>Runs every handler registered for the event's type, one after another.</summary>
    public async Task Publish<T>(T evento, CancellationToken cancellationToken = default)
    {
        foreach (var handler in eventos.GetValueOrDefault(typeof(T), []))
            await ((TransientEventMessageHandler<T>)handler)(evento, cancellationToken).ConfigureAwait(false);
    }

    private sealed class Registro(Action remover) : IDisposable
    {
        private Action? remover = remover;
        public void Dispose() => Interlocked.Exchange(ref remover, null)?.Invoke();
    }
}

/// <summary>Either a value or the warning that explains why there is none.</summary>
public sealed class Result<TValue, TAviso>
{
    private readonly TValue valor;
    private readonly TAviso aviso;
    private readonly bool temValor;

    private Result(TValue valor, TAviso aviso, bool temValor) => (this.valor, this.aviso, this.temValor) = (valor, aviso, temValor);

    public static Result<TValue, TAviso> Sucesso(TValue valor) => new(valor, default!, true);
    public static Result<TValue, TAviso> Falha(TAviso aviso) => new(default!, aviso, false);

    public bool TryGetValue(out TValue value, out TAviso aviso)
    {
        value = valor;
        aviso = this.aviso;
        return temValor;
    }
}

/// <summary>Disposes everything added to it, once.</summary>
public sealed class DisposableContainer : IDisposable
{
    private readonly ConcurrentStack<IDisposable> itens = new();

    public void Add(IDisposable item) => itens.Push(item);

    public void Dispose()
    {
        while (itens.TryPop(out var item))
            item.Dispose();
    }
}

public static class TaskExtensions
{
    /// <summary>Continues off the captured context.</summary>
    public static ConfiguredTaskAwaitable NoSync(this Task task) => task.ConfigureAwait(false);
    public static ConfiguredTaskAwaitable<T> NoSync<T>(this Task<T> task) => task.ConfigureAwait(false);
    /// <summary>Continues on the captured context.</summary>
    public static ConfiguredTaskAwaitable WithSync(this Task task) => task.ConfigureAwait(true);
    public static ConfiguredTaskAwaitable<T> WithSync<T>(this Task<T> task) => task.ConfigureAwait(true);
}
