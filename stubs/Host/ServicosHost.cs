// Stand-in for the machine program's own container: the bus, the controller aggregate's
// repository and service, the alarm services, and the stand-ins for the devices and for the other
// services on the bus. The host resolves each stand-in once, so that it answers on the bus.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Infraestrutura.Dependency;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;

namespace Solribex.Maquina.Host;

public sealed class ServicosHost() : ImmutableContainerBuilder(ObterRegistros())
{
    private static IEnumerable<ContainerRegistration> ObterRegistros()
    {
        yield return CreateSingleton<Bus>();
        yield return CreateSingleton(typeof(RepositorioControlador<,,,,,,>));
        yield return CreateSingleton(typeof(ServicoControlador<,,,,,,>));
        yield return CreateSingleton(typeof(ServicoApontamentoAlarme<,,,,,,>));
        yield return CreateSingleton(typeof(ServicoApontamentoAlarmeResumido<,,,,,,>));
        yield return CreateSingleton<MotoresHidraulicos>();
        yield return CreateSingleton<MotoresEletricos>();
        yield return CreateSingleton<CadastroDispositivosControlando>();
        yield return CreateSingleton<PlanejamentoTrabalhos>();
        yield return CreateSingleton<SessoesDeTrabalho>();
    }
}
