// Stand-in for the framework's domain model (Solribex.Framework.Modelo): the events that the
// services answer the host's commands with.
namespace Solribex.Framework.Modelo;

public abstract record DomainEvent;

/// <summary>The outcome of a command: it changed something, or it changed nothing.</summary>
public sealed record AlteracaoRealizada(bool Alterado) : DomainEvent
{
    public static AlteracaoRealizada Corretamente { get; } = new(true);
    public static AlteracaoRealizada SemMudancas { get; } = new(false);
}
