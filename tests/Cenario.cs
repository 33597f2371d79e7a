using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico;
using Solribex.Maquina.Exemplo;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Testes;

/// <summary>One device of a type, joined to its service as the example host joins them.</summary>
internal sealed class Cenario
{
    private readonly DateTime inicio = DateTime.UtcNow.AddHours(1);
    private double relogio;

    private Cenario(IdentidadeTipoControladorFertil tipo)
    {
        Tipo = tipo;
        Controlador = Host.RegistrarDispositivo(tipo);
        Servico = Host.Fabrica.Criar(Identidade.IdentidadeTipoControlador)!;
    }

    public IdentidadeTipoControladorFertil Tipo { get; }
    public HostFertil Host { get; } = new();
    public Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> Controlador { get; }
    public ServicoControladorEspecifico<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> Servico { get; }
    public IdentidadeDispositivoControlando Identidade => Controlador.DispositivoControlando.Identidade;
    public IdentidadeDispositivo Dispositivo => Identidade.IdentidadeDispositivo;

    /// <summary>The alarms raised so far, section and summarized.</summary>
    public List<IdentidadeAlarme> Alarmes =>
        [.. Host.Alarmes.Apontamentos.Select(a => a.Identidade), .. Host.AlarmesResumidos.Apontamentos.Select(a => a.Identidade)];

    /// <summary>
    /// Registers the device with the dose for every product and, when given, a variable-rate job
    /// (planning code 6) with those polygons; initialises its service and passes it the command.
    /// </summary>
    public static async Task<Cenario> Iniciar(IdentidadeTipoControladorFertil tipo, float dose = 200, params ShapePoligono[] mapa)
    {
        var cenario = new Cenario(tipo);
        cenario.Controlador.Comando.MudarComando(new ComandoFertil(dose, dose, false, ComandoFertil.TaxaVariadaColuna.Coluna1, ComandoFertil.TaxaVariadaColuna.Coluna1) { DoseProduto3 = dose });
        if (mapa.Length > 0)
        {
            var planejamento = new InformacaoPlanejamento(6, "mapa");
            cenario.Host.Planejamento.Registrar(planejamento, mapa);
            cenario.Controlador.TrabalhoPorAplicacao = new TrabalhoPorAplicacao(planejamento);
        }
        await cenario.Servico.Inicializado(cenario.Controlador, default);
        await cenario.Servico.TrocouComando(cenario.Controlador, default);
        return cenario;
    }

    /// <summary>The last run command a motor of the device received: component, rpm and turns.</summary>
    public (IdentidadeComponente Componente, float Rpm, uint Voltas) UltimoComando() =>
        Host.MotoresHidraulicos.Recebidos.Concat(Host.MotoresEletricos.Recebidos).Select(m => m switch
        {
            AlterarComandoControladorMotor c => (c.IdentidadeComponente, c.Comando.RotacoesPorMinuto, c.Comando.QuantidadeDeVoltas),
            AlterarComandoControladorMotorEletrico c => (c.IdentidadeComponente, c.Comando.RotacoesPorMinuto, c.Comando.QuantidadeDeVoltas),
            _ => default,
        }).Last(c => c.IdentidadeComponente is not null);

    /// <summary>
    /// A fix one second of position time after the last, at the speed. Position time starts an
    /// hour after the services, so that no alarm window holds the first alarms back.
    /// </summary>
    public Task Mover(float velocidade = 7.2f)
    {
        Controlador.StatusPosicao = HostFertil.Mover(Controlador, velocidade, Horario(1));
        return Servico.TrocouPosicao(Controlador, default);
    }

    /// <summary>Moves position time on without a fix, past the alarm windows.</summary>
    public void Esperar(double segundos = 30) => Controlador.StatusPosicao = Controlador.StatusPosicao with { Horario = Horario(segundos) };

    public float Rpm(int secao, int produto = 1) => HostFertil.Eletrico(Tipo)
        ? Host.MotoresEletricos.Obter(Dispositivo, HostFertil.Motor(secao, produto)).Status.RotacoesPorMinuto
        : Host.MotoresHidraulicos.Obter(Dispositivo, HostFertil.Motor(secao, produto)).Status.RotacoesPorMinuto;

    /// <summary>The motor reports the turns since its last report and its rpm, by default the commanded one.</summary>
    public Task Relatar(int secao, uint voltas = 0, float? rpm = null, int produto = 1) => HostFertil.Eletrico(Tipo)
        ? Host.MotoresEletricos.Relatar(Dispositivo, HostFertil.Motor(secao, produto), voltas, rpm)
        : Host.MotoresHidraulicos.Relatar(Dispositivo, HostFertil.Motor(secao, produto), voltas, rpm);

    /// <summary>Changes the device's parameters in the registration, which publishes the change.</summary>
    public async Task AlterarCadastro(Action<ParametroTipoAplicacaoFertil> alterar)
    {
        (await RepositorioDispositivoControlandoFertil.Obter(Host.Bus, Dispositivo, Identidade, default)).TryGetValue(out var registrado, out _);
        alterar(registrado.Parametros);
        await RepositorioDispositivoControlandoFertil.Alterar(Host.Bus, Dispositivo, registrado, default);
    }

    public Task Profundidade(float valor) =>
        Host.Bus.Publish(new StatusSensorProfundidadeAlterado(Dispositivo, HostFertil.SensorProfundidade, new StatusSensorProfundidade(valor)));

    public Task SensorAdubo(int secao, bool habilitado) =>
        Host.Bus.Publish(new StatusSensorAduboAlterado(Dispositivo, HostFertil.SensorAdubo(secao), new StatusSensorAdubo(habilitado)));

    /// <summary>The messages the device's motor controllers received, of one kind.</summary>
    public List<T> Recebidos<T>() => [.. Host.MotoresHidraulicos.Recebidos.Concat(Host.MotoresEletricos.Recebidos).OfType<T>()];

    private SolribexEpochDateTime Horario(double segundos) => new(inicio.AddSeconds(relogio += segundos));
}
