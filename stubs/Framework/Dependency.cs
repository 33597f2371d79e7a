// Stand-in for the framework's dependency container (Solribex.Infraestrutura.Dependency). Each
// builder is a list of registrations that Microsoft.Extensions.DependencyInjection carries out.
using Microsoft.Extensions.DependencyInjection;

namespace Solribex.Infraestrutura.Dependency;

public sealed class ContainerRegistration(Type servico, Type implementacao, bool encaminhada = false)
{
    public Type Servico { get; } = servico;
    public Type Implementacao { get; } = implementacao;

    internal void Registrar(IServiceCollection servicos)
    {
        if (encaminhada)
            servicos.AddSingleton(Servico, provider => provider.GetRequiredService(Implementacao));
        else
            servicos.AddSingleton(Servico, Implementacao);
    }
}

public abstract class ImmutableContainerBuilder(IEnumerable<ContainerRegistration> registros)
{
    private readonly IReadOnlyList<ContainerRegistration> registros = [.. registros];

    protected static ContainerRegistration CreateSingleton<T>() => CreateSingleton(typeof(T));

    /// <summary>Also takes an open generic type, which is then built for each closed form asked.</summary>
    protected static ContainerRegistration CreateSingleton(Type tipo) => new(tipo, tipo);

    /// <summary>Builds one provider from the registrations of every builder given.</summary>
    public static IServiceProvider Construir(params ImmutableContainerBuilder[] builders)
    {
        var servicos = new ServiceCollection();
        foreach (var registro in builders.SelectMany(b => b.registros))
            registro.Registrar(servicos);
        return servicos.BuildServiceProvider();
    }
}

public static class ContainerRegistrationExtensions
{
    /// <summary>
    /// Adds, for each registration, its interfaces and abstract base classes as further services
    /// that resolve to the same singleton.
    /// </summary>
    public static IEnumerable<ContainerRegistration> WithAbstractions(this IEnumerable<ContainerRegistration> registros)
    {
        foreach (var registro in registros)
        {
            yield return registro;
            if (registro.Implementacao.IsGenericTypeDefinition)
                continue;
            var abstracoes = registro.Implementacao.GetInterfaces().AsEnumerable();
            for (var tipo = registro.Implementacao.BaseType; tipo is not null; tipo = tipo.BaseType)
                if (tipo.IsAbstract)
                    abstracoes = abstracoes.Append(tipo);
            foreach (var abstracao in abstracoes)
                yield return new ContainerRegistration(abstracao, registro.Implementacao, encaminhada: true);
        }
    }
}
