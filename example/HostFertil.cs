/*
 * Builds one service provider from the host's registrations and the fertilizer model's
 * registrations, and keeps the services the example drives: the bus, the controller repository,
 * the two alarm services, the hydraulic and electric motor sets, the registration, planning,
 * sessions and the factory of controller services. RegistrarDispositivo then sets up one device in
 * order: its motors go into the matching motor set, its description goes into the registration,
 * and a controller with sensor targets, width and start position is saved in the repository.
 * Motor, SensorAdubo and SensorProfundidade number the components. Both the motor setup and the
 * device description use those numbers, so they name the same components. Mover only computes the
 * next position fix; the caller assigns it to the controller.
 */
using Microsoft.Extensions.DependencyInjection;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Infraestrutura.Dependency;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Controladores.Modelo.Fertil.DependencyInversion;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados;
using Solribex.Maquina.Host;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Mass;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using ControladorFertil = Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Controlador<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.SensoresFertil,
    Solribex.Maquina.Controladores.Modelo.Fertil.ComandoFertil>;

namespace Solribex.Maquina.Exemplo;

/// <summary>
/// The host's part: the module's container built together with the host services, and the
/// devices registered in the repository, the registration and the motor controllers.
/// </summary>
public sealed class HostFertil
{
    /// <summary>Where the example's fields are; each position fix moves north from here.</summary>
    public static readonly Position2D Inicio = new(-47.9, -15.8);

    /// <summary>
    /// Resolving every service here from the one provider means that Program and the services the
    /// factory builds work through the same bus and motor sets that this object exposes.
    /// </summary>
    public HostFertil()
    {
        var servicos = ImmutableContainerBuilder.Construir(new ServicosHost(), new ControladorModeloFertil());
        // GetRequiredService throws InvalidOperationException when a type has no registration, so
        // a missing registration fails here at construction rather than at first use.
        Bus = servicos.GetRequiredService<Bus>();
        Repositorio = servicos.GetRequiredService<RepositorioControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>>();
        Alarmes = servicos.GetRequiredService<ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>>();
        AlarmesResumidos = servicos.GetRequiredService<ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>>();
        MotoresHidraulicos = servicos.GetRequiredService<MotoresHidraulicos>();
        MotoresEletricos = servicos.GetRequiredService<MotoresEletricos>();
        Cadastro = servicos.GetRequiredService<CadastroDispositivosControlando>();
        Planejamento = servicos.GetRequiredService<PlanejamentoTrabalhos>();
        Sessoes = servicos.GetRequiredService<SessoesDeTrabalho>();
        Fabrica = servicos.GetRequiredService<ServicoControladorEspecificoFertilFabrica>();
    }

    /// <summary>
    /// Program uses the two motor sets in two ways: it reads the messages they received and it
    /// makes them publish motor status.
    /// </summary>
    public Bus Bus { get; }
    public RepositorioControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> Repositorio { get; }
    public ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> Alarmes { get; }
    public ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> AlarmesResumidos { get; }
    public MotoresHidraulicos MotoresHidraulicos { get; }
    public MotoresEletricos MotoresEletricos { get; }
    public CadastroDispositivosControlando Cadastro { get; }
    public PlanejamentoTrabalhos Planejamento { get; }
    public SessoesDeTrabalho Sessoes { get; }
    public ServicoControladorEspecificoFertilFabrica Fabrica { get; }

    /// <summary>The motor of a product (1 to 3) in a section.</summary>
    public static IdentidadeComponente Motor(int secao, int produto = 1) => new(100 + 10 * secao + 2 * (produto - 1));
    /// <summary>
    /// The numbers come from 100 + 10 × section + 2 × (product − 1) for motors, giving 100, 102 and
    /// 104 in section 0 and 110, 112 and 114 in section 1. Tube sensors are 101 and 111, odd
    /// numbers that fall between the motors of products 1 and 2, so no sensor shares a number with
    /// a motor while sections stay below 10.
    /// </summary>
    public static IdentidadeComponente SensorAdubo(int secao) => new(101 + 10 * secao);
    /// <summary>
    /// The depth sensor belongs to the device rather than to a section, and its 1 lies below every
    /// section number.
    /// </summary>
    public static IdentidadeComponente SensorProfundidade { get; } = new(1);

    /// <summary>
    /// This check decides whether RegistrarDispositivo adds electric or hydraulic motors, and which
    /// motor set Program asks for a status report. SimuladoraOperacao counts as electric here, but
    /// MotorParado in Program leaves it out.
    /// </summary>
    public static bool Eletrico(IdentidadeTipoControladorFertil tipo) => tipo is IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa
        or IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa or IdentidadeTipoControladorFertil.SimuladoraOperacao;

    /// <summary>
    /// Registers a device of the type: two 3 m sections, each with a tube sensor and a motor for
    /// each product of the type, a depth sensor, calibration 0.5 and tank capacity 1000.
    /// </summary>
    public ControladorFertil RegistrarDispositivo(IdentidadeTipoControladorFertil tipo, int numero = 1)
    {
        // The controller type is the Fertil application plus the enum member's byte value. Program
        // later passes this same type to Fabrica.Criar to pick the controller service.
        var identidade = new IdentidadeDispositivoControlando(new IdentidadeDispositivo(numero),
            new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte)tipo));
        // Only the two multi-product hydraulic types get 2 or 3 products. Every other type, the
        // electric ones included, gets 1.
        var produtos = tipo switch
        {
            IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos => 2,
            IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos => 3,
            _ => 1,
        };
        // For MotorHidraulicoCom3Produtos this adds six hydraulic motors: 100, 102, 104, 110, 112
        // and 114. An electric type adds 100 and 110 with power bounds of 10 to 90. The motors are
        // added before anything is registered or saved, because a motor set refuses messages for
        // components it does not hold.
        foreach (var secao in Enumerable.Range(0, 2))
            foreach (var produto in Enumerable.Range(1, produtos))
                if (Eletrico(tipo))
                    MotoresEletricos.Adicionar(identidade.IdentidadeDispositivo, Motor(secao, produto), new ConfiguracaoControladorMotorEletrico { PotenciaMinima = 10, PotenciaMaxima = 90 });
                else
                    MotoresHidraulicos.Adicionar(identidade.IdentidadeDispositivo, Motor(secao, produto), new ConfiguracaoControladorMotor());

        // A second description is built from the same arguments for the controller below, so the
        // registration and the controller describe the same sections and components.
        Cadastro.Registrar(Dispositivo(identidade, produtos));
        // These sensor targets cover depth, current and the three dose errors; no other target is
        // set here.
        var metas = new MetasSensorFertil
        {
            SensorProfundidade = new MetaSensor(10, 30, 2),
            Amper = new MetaSensor(0.5f, 10, 0),
            ErroDaDoseUm = new MetaSensor(0, 0, 10),
            ErroDaDoseDois = new MetaSensor(0, 0, 10),
            ErroDaDoseTres = new MetaSensor(0, 0, 10),
        };
        // The starting command has dose 0, no variable rate and map column 1. The width list has
        // one 3 m entry for each of the two sections that Dispositivo builds.
        var controlador = new ControladorFertil(Dispositivo(identidade, produtos), metas,
            new ComandoFertil(0, false, ComandoFertil.TaxaVariadaColuna.Coluna1), [new Metre(3), new Metre(3)]);
        // Mover reads Posicao.Value from this fix, so a controller must have a position set here
        // before Mover is first called. The start is at Inicio, now, at zero speed and zero
        // distance.
        controlador.StatusPosicao = new StatusPosicao(SolribexEpochDateTime.Now, Inicio, KilometrePerHour.Zero, new Metre(0));
        controlador.Zona = UtmZone.Of(Inicio);
        // Wait blocks until the save completes, so the controller is returned only once it is
        // saved. A failed save surfaces as an AggregateException.
        Repositorio.Salvar(controlador, CancellationToken.None).Wait();
        return controlador;
    }

    /// <summary>The next position fix: the distance run in the seconds given at that speed, northwards.</summary>
    public static StatusPosicao Mover(ControladorFertil controlador, float velocidade, SolribexEpochDateTime horario, double segundos = 1)
    {
        // km/h divided by 3.6 gives m/s. For example, 7.2 km/h over the default 1 s gives 2 m.
        var metros = velocidade / 3.6 * segundos;
        // Value throws if the controller has no position, which RegistrarDispositivo prevents by
        // setting one.
        var anterior = controlador.StatusPosicao.Posicao;
        // Taking 111,320 m per degree, 2 m adds about 0.000018 to Y. X stays the same, so the fix
        // moves due north. The distance field holds only this step's metres, not a running total.
        return new StatusPosicao(horario, new Position2D(anterior.Value.X, anterior.Value.Y + metros / 111_320), new KilometrePerHour(velocidade), new Metre(metros));
    }

    /// <summary>
    /// Each section gets its own parameter object. Slot 0 holds the product 1 motor, slot 1 the
    /// tube sensor, and slots 2 and 4 the motors of products 2 and 3, or a null identity when the
    /// device has fewer products. Slot 3 is not set. These are the same numbers that
    /// RegistrarDispositivo gave to the motor sets.
    /// </summary>
    private static DispositivoControlando<ParametroTipoAplicacaoFertil> Dispositivo(IdentidadeDispositivoControlando identidade, int produtos) =>
        new(identidade, Parametros(), Enumerable.Range(0, 2).Select(secao => new DispositivoControlandoSecao<ParametroTipoAplicacaoFertil>(Parametros())
        {
            ComponenteTeorico0 = new(Motor(secao)),
            ComponenteTeorico1 = new(SensorAdubo(secao)),
            ComponenteTeorico2 = new(produtos >= 2 ? Motor(secao, 2) : null),
            ComponenteTeorico4 = new(produtos >= 3 ? Motor(secao, 3) : null),
        }))
        {
            // The device-level slot 1 holds the depth sensor, apart from the sections' own slot 1.
            ComponenteTeorico1 = new ComponenteTeorico(SensorProfundidade),
        };

    /// <summary>
    /// Each call returns a new object, so the device and each section never share one parameter
    /// instance. All three products get calibration 0.5 and a 1000 kg tank.
    /// </summary>
    private static ParametroTipoAplicacaoFertil Parametros() => new()
    {
        CalibracaoProdutoUm = 0.5f,
        CalibracaoProdutoDois = 0.5f,
        CalibracaoProdutoTres = 0.5f,
        CapacidadeDoTanqueP1 = new Kilogram(1000),
        CapacidadeDoTanqueP2 = new Kilogram(1000),
        CapacidadeDoTanqueP3 = new Kilogram(1000),
    };
}
