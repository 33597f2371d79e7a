// Stand-in for the machine program's controller aggregate and the host services around it: the
// aggregate of one controlled device, its in-memory repository, the controller service, the alarm
// services, the command outcomes, and the contracts that the host calls the module through.
using System.Collections.Concurrent;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladores
{
    /// <summary>The last position fix, with the distance run since the one before.</summary>
    public sealed record StatusPosicao(SolribexEpochDateTime Horario, Position2D Posicao, KilometrePerHour Velocidade, Metre Distancia,
        float Heading = 0, byte NumSatelites = 12);

    public sealed class SecaoControlador<TSensores>
    {
        public bool Status { get; set; } = true;
        public TSensores Sensores { get; } = Activator.CreateInstance<TSensores>();
    }

    public sealed record SecaoSessaoDeTrabalho(Metre Largura);

    public sealed class SessaoDeTrabalhoControlador<TIndicadores>(IEnumerable<Metre> largurasSecoes)
    {
        public TIndicadores ValorIndicador { get; } = Activator.CreateInstance<TIndicadores>();
        public List<SecaoSessaoDeTrabalho> Secoes { get; } = [.. largurasSecoes.Select(l => new SecaoSessaoDeTrabalho(l))];

        public SessaoDeTrabalho CriarSessaoDeTrabalho() => new(ValorIndicador!);
    }

    public sealed class ComandoControlador<TComando>(TComando comando)
    {
        public TComando Comando { get; private set; } = comando;

        public void MudarComando(TComando comando) => Comando = comando;
    }

    public sealed class DispositivoAplicando<TMetasSensor>(TMetasSensor metasSensor)
    {
        public TMetasSensor MetasSensor { get; } = metasSensor;
    }

    /// <summary>The state of one controlled device as the host keeps it.</summary>
    public sealed class Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>(
        DispositivoControlando<TParametro> dispositivoControlando, TMetasSensor metasSensor, TComando comando, IEnumerable<Metre> largurasSecoes)
    {
        public DispositivoControlando<TParametro> DispositivoControlando { get; } = dispositivoControlando;
        public DispositivoAplicando<TMetasSensor> DispositivoAplicando { get; } = new(metasSensor);
        public ComandoControlador<TComando> Comando { get; } = new(comando);
        public SessaoDeTrabalhoControlador<TIndicadores> SessaoDeTrabalho { get; } = new(largurasSecoes);
        public List<SecaoControlador<TSensores>> Secoes { get; } = [.. dispositivoControlando.Secoes.Select(_ => new SecaoControlador<TSensores>())];
        public TSensores Sensores { get; } = Activator.CreateInstance<TSensores>();
        public bool Status { get; set; } = true;
        public StatusPosicao StatusPosicao { get; set; } = new(SolribexEpochDateTime.Now, default, KilometrePerHour.Zero, new Metre(0));
        public TrabalhoPorAplicacao TrabalhoPorAplicacao { get; set; } = TrabalhoPorAplicacao.Nenhum;
        public UtmZone? Zona { get; set; }

        public TIndicadores Indicador => SessaoDeTrabalho.ValorIndicador;
        /// <summary>The width of every section.</summary>
        public Metre Largura => new(SessaoDeTrabalho.Secoes.Sum(s => s.Largura.Value));
        /// <summary>The width of the sections that are on.</summary>
        public Metre LarguraSecoes => new(SessaoDeTrabalho.Secoes.Where((_, i) => i < Secoes.Count && Secoes[i].Status).Sum(s => s.Largura.Value));
    }

    /// <summary>Keeps one aggregate per device identity, in memory.</summary>
    public sealed class RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        private readonly ConcurrentDictionary<IdentidadeDispositivoControlando, Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>> controladores = new();

        public Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> Restaurar(
            IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken) =>
            Task.FromResult(controladores.GetValueOrDefault(identidade));

        public Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> ObterParaSalvar(
            IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken) => Restaurar(identidade, cancellationToken);

        public Task Salvar(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador,
            CancellationToken cancellationToken)
        {
            controladores[controlador.DispositivoControlando.Identidade] = controlador;
            return Task.CompletedTask;
        }
    }

    /// <summary>The host's controller service. Its timing parameters drive the host's own loop, which is not here.</summary>
    public sealed class ServicoControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>(
        RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> repositorio)
    {
        public RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> Repositorio { get; } = repositorio;

        public Task AlterarParametros(IdentidadeDispositivoControlando identidade, Minute intervaloSessao, Second intervaloSalvar, bool gravarPosicoes,
            Metre distanciaMinima, Millisecond intervaloPosicao, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos
{
    public sealed record ControladorDesligado(IdentidadeDispositivoControlando Identidade) : DomainEvent;

    public sealed record ControladorNaoEncontrado(IdentidadeDispositivoControlando Identidade) : DomainEvent;
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme
{
    public sealed record ApontamentoAlarme(IdentidadeAlarme Identidade, float Valor, byte Secao, IdentidadeDispositivoControlando Dispositivo,
        SolribexEpochDateTime Horario, bool AlarmeSensor);
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido
{
    public sealed record ApontamentoAlarmeResumido(IdentidadeAlarme Identidade, float Valor, IdentidadeDispositivoControlando Dispositivo,
        SolribexEpochDateTime Horario, bool AlarmeSensor);
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme
{
    /// <summary>Records each section alarm raised, for the host to read.</summary>
    public sealed class ServicoApontamentoAlarme<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        private readonly ConcurrentQueue<ApontamentoAlarme> apontamentos = new();

        public IReadOnlyCollection<ApontamentoAlarme> Apontamentos => apontamentos;

        public Task Criar(IdentidadeAlarme identidade, float valor, byte secao,
            Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador, bool alarmeSensor,
            CancellationToken cancellationToken)
        {
            apontamentos.Enqueue(new(identidade, valor, secao, controlador.DispositivoControlando.Identidade, controlador.StatusPosicao.Horario, alarmeSensor));
            return Task.CompletedTask;
        }
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido
{
    /// <summary>Records each summarized alarm raised, for the host to read.</summary>
    public sealed class ServicoApontamentoAlarmeResumido<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        private readonly ConcurrentQueue<ApontamentoAlarmeResumido> apontamentos = new();

        public IReadOnlyCollection<ApontamentoAlarmeResumido> Apontamentos => apontamentos;

        public Task Criar(IdentidadeAlarme identidade, float valor,
            Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador, bool alarmeSensor,
            CancellationToken cancellationToken)
        {
            apontamentos.Enqueue(new(identidade, valor, controlador.DispositivoControlando.Identidade, controlador.StatusPosicao.Horario, alarmeSensor));
            return Task.CompletedTask;
        }
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos
{
    /// <summary>The lifecycle calls that the host makes on the service of a device's controller type.</summary>
    public interface ServicoControladorEspecifico<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        Task Inicializado(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task Finalizado(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouStatus(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, LocalControlador secao, CancellationToken cancellationToken);
        Task TrocouStatus(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouComando(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouPosicao(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouTrabalhoPorAplicacao(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouTrabalho(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
    }

    /// <summary>Gives the host the service of each controller type of an application type.</summary>
    public interface ServicoControladorEspecificoFabrica<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        ServicoControladorEspecifico<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>? Criar(IdentidadeTipoControlador identidade);
    }
}
