/*
 * Drives the hydraulic motors of a fertilizer applicator, one motor per section, using a
 * controller aggregate kept in a repository. Lifecycle hooks from the base class (initialized,
 * command, position, status, finished) run Controlando. Controlando turns the target dose, ground
 * speed and section width into an rpm command and sends it over the bus to each section's motor.
 * Bus handlers registered on initialization take motor, depth-sensor and fertilizer-sensor reports
 * and update real rpm, product used and dose error, then raise throttled alarms. Public command
 * methods run motor tests and adjust the tank stock. Most writes load with ObterParaSalvar and end
 * with Salvar, while read-only paths use Restaurar.
 */
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;

namespace Solribex.Maquina.Controladores.Modelo.Fertil;
public class ServicoControladorFertilMotorHidraulico : ServicoControladorEspecificoFertilBase
{
    /// <summary>
    /// Position time of the last simulated alarm. TaskGerarAlarmeSimulado fires only when more than
    /// 40 seconds have passed since it.
    /// </summary>
    private SolribexEpochDateTime alarmeSimulado = SolribexEpochDateTime.Now;
    /// <summary>
    /// Position time of the last simulated summary alarm. TaskGerarAlarmeResumidoSimulado fires
    /// only when more than 25 seconds have passed since it.
    /// </summary>
    private SolribexEpochDateTime alarmeResumidoSimulado = SolribexEpochDateTime.Now;
    /// <summary>
    /// Position time of the last per-section alarm from TaskGerarAlarme. It starts at construction
    /// time, so the first window opens once position time is more than totalTimeSecondAlarme past
    /// that.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarme = SolribexEpochDateTime.Now;
    /// <summary>
    /// Position time of the last summary alarm from TaskGerarAlarmeResumido. It is shared by the
    /// tank, rpm, depth and speed checks.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarmeResumido = SolribexEpochDateTime.Now;
    /// <summary>
    /// Throttle window in seconds for per-section alarms, compared with a strict greater-than.
    /// </summary>
    private float totalTimeSecondAlarme = 10;
    /// <summary>
    /// Throttle window in seconds for summary alarms. It is twice the per-section window.
    /// </summary>
    private float totalTimeSecondAlarmeResumido = 20;

    private readonly Bus bus;
    /// <summary>
    /// Generic controller service. Its Repositorio holds the aggregates this class loads and saves,
    /// and its AlterarParametros is used after the rpm test.
    /// </summary>
    private readonly ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador;
    /// <summary>
    /// Bus handler registrations from the last Inicializado. They are replaced on each
    /// initialization and released in Dispose.
    /// </summary>
    private DisposableContainer? disposable;

    /// <summary>
    /// Last fix counted toward worked distance. It is null before the first fix while active and
    /// after every fix while inactive.
    /// </summary>
    private Position2D? lastPosition;
    /// <summary>
    /// UTM zone copied from the aggregate. TrocouPosicao and TaskObterTrabalho set it.
    /// </summary>
    private UtmZone? zone;
    /// <summary>
    /// Fixes the controller type identity to Fertil with MotorHidraulico and hands the base the
    /// repository of servicoControlador, so Inicializado accepts only controllers of that type.
    /// </summary>
    public ServicoControladorFertilMotorHidraulico(Bus bus,
        ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador, ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme, ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido) : base(bus, new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte)EnumFertilTipoControlador.MotorHidraulico), servicoControlador.Repositorio, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido)
    {
        this.bus = bus;
        this.servicoControlador = servicoControlador;
    }

    public override async Task Inicializado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Controllers of another type are ignored here.
        if (IdentidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
            return;

        await base.Inicializado(ctrl, cancellationToken).NoSync();

        var disposableContainer = new DisposableContainer();

        // The four handlers go into one container so they can be released together.
        disposableContainer.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(new TransientEventMessageHandler<StatusControladorMotorAlterado>(EventoStatusControladorMotorAlterado)));
        disposableContainer.Add(bus.RegisterEventHandler<DispositivoControlandoAlterado>(new TransientEventMessageHandler<DispositivoControlandoAlterado>(EventoDispositivoControlandoAlterado)));
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorProfundidadeAlterado>(new TransientEventMessageHandler<StatusSensorProfundidadeAlterado>(EventoStatusSensorProfundidadeAlterado)));
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorAduboAlterado>(new TransientEventMessageHandler<StatusSensorAduboAlterado>(EventoStatusSensorAduboAlterado)));

        // The new container is filled before the old one is released, so initializing again
        // replaces the registrations instead of adding a second set.
        disposable?.Dispose();
        disposable = disposableContainer;
    }

    public override async Task Finalizado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Does nothing before Identidade is set or for a controller other than the bound one.
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade == null)
            return;

        // One last Controlando pass applies the final state to the motors before Dispose releases
        // the handlers.
        await Controlando(ctrl, cancellationToken).NoSync();

        Dispose();
    }

    public override async Task TrocouComando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // A new command, such as a new dose, recomputes every section's rpm.
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade == null)
            return;

        await Controlando(ctrl, cancellationToken).NoSync();
    }

    public override async Task TrocouPosicao(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade == null)
            return;

        // Loaded with ObterParaSalvar because the distance indicator is changed and saved at the
        // end.
        var aggregate = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

        if (aggregate == null)
            return;

        // Keeps the cached zone in step with the aggregate. A null zone in the aggregate leaves
        // the previous one.
        if (aggregate.Zona != null && this.zone != aggregate.Zona)
            this.zone = aggregate.Zona;

        if (aggregate.Status)
        {
            if (lastPosition.HasValue)
            {
                var indicador = aggregate.SessaoDeTrabalho.ValorIndicador;

                // A missing distance starts at zero so the addition below has a value to add to.
                indicador.DistanciaTrabalhada ??= Kilometre.Zero;

                // Both fixes are projected to UTM metre points, so the distance is planar and in
                // metres. Dividing by 1000 gives kilometres, so fixes 250 m apart add 0.25 km.
                var calculatedLastPoint = lastPosition.Value.ToUtm().ToMetrePoint();
                var calculatedCurrentPoint = aggregate.StatusPosicao.Posicao.ToUtm().ToMetrePoint();
                var calculatedDistance = calculatedLastPoint.Distance(calculatedCurrentPoint);
                indicador.DistanciaTrabalhada += new Kilometre(calculatedDistance / 1000);
            }

            // The last position only moves forward while the controller is active.
            lastPosition = aggregate.StatusPosicao.Posicao;
        }
        else
        {
            // The path driven while inactive is not worked, so the first fix after a pause only
            // sets the start point again.
            lastPosition = null;
        }

        // Motors are recommanded from the updated aggregate, and only then is it saved.
        await Controlando(aggregate, cancellationToken).NoSync();

        await servicoControlador.Repositorio.Salvar(aggregate, cancellationToken).NoSync();
    }

    public override async Task TrocouStatus(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // A status change recomputes rpm, and Controlando sends 0 to sections that are off.
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade == null)
            return;

        await Controlando(ctrl, cancellationToken).NoSync();
    }
    /// <summary>
    /// Sends one test command, rpmTeste with quantidadeDeVoltas turns, to the motor of section
    /// sessao, which indexes Secoes directly. It returns Corretamente only when the motor answers
    /// CorrecaoAplicada, ControladorDesligado when the aggregate can't be restored, and otherwise
    /// SemMudancas.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(int sessao, float rpmTeste, int quantidadeDeVoltas, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return new ControladorDesligado(Identidade);

        var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmTeste, (uint)quantidadeDeVoltas)), cancellationToken).NoSync();

        if (aviso == AvisosControladorMotor.CorrecaoAplicada)
            return AlteracaoRealizada.Corretamente;

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// With inicializarTeste, each section's motor runs at rpmMaximo for 6000 turns. After 3
    /// seconds the rpm each motor reports is averaged and stored as RpmLimiteMaximoP1. Without it,
    /// every motor gets rpm 0. Returns ControladorDesligado when the aggregate is missing at either
    /// load.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorRpmTestAlterado(int secao, bool inicializarTeste, float rpmMaximo, CancellationToken cancellationToken)
    {

        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return new ControladorDesligado(Identidade);

        if (inicializarTeste)
        {
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmMaximo, 6000)), cancellationToken).NoSync();

                // The first motor that does not apply the command ends the method with
                // SemMudancas. Later sections get no command, and nothing is saved.
                if (aviso != AvisosControladorMotor.CorrecaoAplicada)
                    return AlteracaoRealizada.SemMudancas;
            }

            // Readings are taken 3 seconds after the last accepted command. Cancelling the token
            // ends the wait by throwing.
            await Task.Delay(3000, cancellationToken).WithSync();

            float somaTotalRpm = 0;
            int secoesLidas = 0;
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var valorRpm = await bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, false, false), cancellationToken).NoSync();

                // A section whose read fails is left out of both the sum and the count. Example:
                // readings of 100 and 110 with a third read failing give 210 / 2 = 105.
                if (valorRpm.TryGetValue(out var controladorMotor, out _))
                {
                    float rpmAtual = controladorMotor!.Status.RotacoesPorMinuto;
                    somaTotalRpm += rpmAtual;
                    secoesLidas++;
                }
            }

            // The sum is divided by the sections read, so unread sections do not pull the average
            // down. With none read the result is NaN.
            float mediaRpm = somaTotalRpm / secoesLidas;

            // Reloaded with ObterParaSalvar because the new limit is written into it and saved.
            controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();


            if (controlador == null)
                return new ControladorDesligado(Identidade);

            // This average is the limit TaskGerarAlarmeResumido compares each reported rpm against
            // for RPMMaximoAlcancado.
            controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;

            // AlterarParametros is awaited before the aggregate holding the new limit is saved
            // below.
            await servicoControlador.AlterarParametros(Identidade, new Minute(10), new Second(5), false, new Metre(0), new Millisecond(0), cancellationToken).WithSync();
        }
        else
        {
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                // Stop branch: each motor gets rpm 0, and here too the first refusal returns
                // SemMudancas.
                var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(0)), cancellationToken).NoSync();

                if (aviso != AvisosControladorMotor.CorrecaoAplicada)
                    return AlteracaoRealizada.SemMudancas;
            }
        }

        // Both branches reach this save.
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// Sends a volume test to the motor of section secao, which must index Secoes. The command has
    /// turns derived from peso and the device calibration, at rpmTeste. Without inicializarTeste,
    /// voltas and rpm stay 0, so the motor is sent rpm 0 with 0 turns.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorVolumeAlterado(int secao, bool inicializarTeste, float peso, float rpmTeste, CancellationToken cancellationToken)
    {

        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return new ControladorDesligado(Identidade);

        float? voltas = 0;
        var rpm = 0f;

        if (inicializarTeste)
        {
            // Turns are weight divided by the device calibration. Example: peso 500 with
            // calibration 30 gives 16.67, which the uint cast below truncates to 16.
            voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;
            rpm = rpmTeste;
        }

        // With no device calibration the division yields null, and with a zero one it is not
        // finite: no command is sent.
        if (voltas != null && float.IsFinite(voltas.Value))
        {
            var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpm, (uint)voltas.Value)), cancellationToken).NoSync();
            if (aviso == AvisosControladorMotor.CorrecaoAplicada)
                return AlteracaoRealizada.Corretamente;
        }

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Adds quantidadeProduto to the product quantity of the work session, clamps the result to the
    /// tank and saves. Returns ControladorDesligado when the aggregate is missing at either load.
    /// </summary>
    public async Task<DomainEvent> ComandoFertilCapacidadeDoTanqueAlterado(float quantidadeProduto, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
        {
            return new ControladorDesligado(Identidade);
        }

        // The amount is added to the current stock, so a negative amount removes product. A stock
        // never set counts as empty.
        float? capacidade = (controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 ?? 0) + quantidadeProduto;

        // The result is kept between 0 and the tank capacity. For example, 900 + 200 with a
        // capacity of 1000 stores 1000, and 100 - 300 stores 0. Without a capacity there is no
        // upper bound.
        if (capacidade > controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1?.Value)
            capacidade = controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1!.Value.Value;

        // Clamping up first and then down means a negative sum always ends at 0, even with a
        // capacity set.
        if (capacidade < 0)
        {
            capacidade = 0;
        }

        // The clamped value is computed from the restored copy. It is written into a fresh
        // ObterParaSalvar copy, and that copy is saved.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return new ControladorDesligado(Identidade);

        controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 = capacidade;

        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        return AlteracaoRealizada.Corretamente;
    }

    #region Controlando

    /// <summary>
    /// Computes a target rpm for every section and sends it to that section's motor. It is reached
    /// from the lifecycle hooks and from TrocouPosicao.
    /// </summary>
    protected override async Task Controlando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        // Controllers other than the bound one are ignored, after the base class has been skipped
        // too.
        if (Identidade != controlador.DispositivoControlando.Identidade)
            return;

        await base.Controlando(controlador, cancellationToken).NoSync();

        var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond()!.Value;
        var fertil = controlador.DispositivoControlando;

        // Without a target dose the formula below yields 0 rpm.
        var doseTeorica = controlador.Sensores.DoseTeoricaUm ?? 0;

        // A missing or zero calibration, on the device or on any section, sets every motor to 0.
        // The formula divides by the calibration.
        var setRpmToZero = fertil.Secoes.Any(x => x.Parametros.CalibracaoProdutoUm == null || x.Parametros.CalibracaoProdutoUm == 0) ||
            (fertil.Parametros.CalibracaoProdutoUm == null || fertil.Parametros.CalibracaoProdutoUm == 0);

        for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {

            var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];

            float rpm;

            // A section that is off gets 0 rpm.
            if (!controlador.Secoes[i].Status || setRpmToZero)
            {
                rpm = 0;
            }
            else
            {
                float calibracao = (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == 0) ?
             dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm!.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm!.Value;

                // Uses this section's own width from the work session, not the width of the whole
                // machine.
                float largura = (float)controlador.SessaoDeTrabalho.Secoes[i].Largura!.Value;

                // Example: dose 200, speed 2 m/s, width 5 and calibration 0.5 give 200·2·5·60 =
                // 120000, divided by 0.5·10000 = 5000, which is 24 rpm.
                rpm = doseTeorica * velocidade * largura * 60 / (calibracao * 10000);
            }

            // The new speed is compared with the rpm this section's motor last reported. A command
            // is only sent when the value differs from that reading.
            if (rpm != controlador.Secoes[i].Sensores.RpmRealUm)
            {
                // A section without a motor component identity gets no command. The motor's answer
                // is not checked here.
                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
                {
                    await bus.Send(new AlterarComandoControladorMotor(fertil.Identidade.IdentidadeDispositivo,controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente!, new ComandoControladorMotor(rpm)), cancellationToken).NoSync();
                }
            }
        }
    }

    /// <summary>
    /// Applies parameter changes for the bound device. It replaces the stored parameter values,
    /// reconfigures the motors and saves the aggregate.
    /// </summary>
    private async Task EventoDispositivoControlandoAlterado(DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null || Identidade != notification.DispositivoControlando.Identidade)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return;

        if (controlador.DispositivoControlando.Parametros.ListarParametros().ToList() != notification.DispositivoControlando.ColecaoParametros.ToList())
        {
            // Values are replaced before the motors are configured, so
            // TaskAlterarConfiguracaoControladorMotor reads the new ones.
            controlador.DispositivoControlando.Parametros.SubstituirValores(notification.DispositivoControlando.ColecaoParametros);
            await TaskAlterarConfiguracaoControladorMotor(controlador.DispositivoControlando).NoSync();
        }

        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// For each section motor with a component identity, reads its configuration and copies the
    /// device's pulses per turn, initial and maximum valve opening, sensitivity and PWM frequency
    /// into it where set and different. A motor is reconfigured only if at least one of these
    /// changed. An empty section list returns at once.
    /// </summary>
    private async Task TaskAlterarConfiguracaoControladorMotor(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando)
    {
        if (dispositivoControlando.Secoes.Count <= 0)
            return;

        foreach (var item in dispositivoControlando.Secoes)
        {
            if (item.ComponenteTeorico0 != null && item.ComponenteTeorico0.IdentidadeComponente != null)
            {
                // The motor is addressed with the device part of this service's Identidade, and no
                // cancellation token is passed.
                var obter = await bus.Send<Result<ControladorMotor, AvisosControladorMotor>>(new ObterControladorMotor(Identidade.IdentidadeDispositivo, item.ComponenteTeorico0.IdentidadeComponente!, true, true)).WithSync();

                if (obter.TryGetValue(out var controladorMotor, out _))
                {
                    var configurarMotor = false;

                    // A null parameter leaves the motor's current value as it is.
                    if (dispositivoControlando.Parametros.QuantidadePulsosPorVoltaP1 != null && controladorMotor!.Configuracao.PulsosPorVolta != dispositivoControlando.Parametros.QuantidadePulsosPorVoltaP1)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.PulsosPorVolta = dispositivoControlando.Parametros.QuantidadePulsosPorVoltaP1.Value;
                    }

                    if (dispositivoControlando.Parametros.AberturaInicialValvulaP1 != null && controladorMotor!.Configuracao.PotenciaInicial != dispositivoControlando.Parametros.AberturaInicialValvulaP1)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.PotenciaInicial = dispositivoControlando.Parametros.AberturaInicialValvulaP1.Value;
                    }

                    if (dispositivoControlando.Parametros.AberturaMaximaDaValvulaP1 != null && controladorMotor!.Configuracao.PotenciaMaxima != dispositivoControlando.Parametros.AberturaMaximaDaValvulaP1)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.PotenciaMaxima = dispositivoControlando.Parametros.AberturaMaximaDaValvulaP1.Value;
                    }

                    // Sensitivity is compared and copied through its inner value into
                    // Proporcional.
                    if (dispositivoControlando.Parametros.NivelSensibilidadeValvulaP1 != null && controladorMotor!.Configuracao.Proporcional != dispositivoControlando.Parametros.NivelSensibilidadeValvulaP1.Value.Value)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.Proporcional = dispositivoControlando.Parametros.NivelSensibilidadeValvulaP1.Value.Value;
                    }

                    if (dispositivoControlando.Parametros.FrequanciaPwmP1 != null && controladorMotor!.Configuracao.DitherHz != dispositivoControlando.Parametros.FrequanciaPwmP1.Value)
                    {
                        configurarMotor = true;
                        // The PWM frequency is cast to ushort for DitherHz.
                        controladorMotor.Configuracao.DitherHz = (ushort)dispositivoControlando.Parametros.FrequanciaPwmP1;
                    }

                    if (configurarMotor)
                    {
                        // One ConfigurarControladorMotor goes out per changed motor, carrying the
                        // whole edited configuration. The answer is not checked.
                        await bus.Send<AvisosControladorMotor>(new ConfigurarControladorMotor(Identidade.IdentidadeDispositivo, item.ComponenteTeorico0.IdentidadeComponente!, controladorMotor!.Configuracao)).WithSync();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles a motor status report. The reported rpm goes into the loaded aggregate first. While
    /// the controller is active, the handler also adds the product used, computes real dose and
    /// dose error, raises summary and section alarms, and saves.
    /// </summary>
    private async Task EventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        // Reports are not filtered by device. Only the component match further down ties a report
        // to a section.
        if (Identidade == null)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return;

        controlador.Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;

        if (controlador.Status)
        {
            var quantidadeDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;

            var indicadores = controlador.SessaoDeTrabalho.ValorIndicador;

            var quantidadeProduto = indicadores.QuantidadeProduto1;

            // Product used is the reported turn total times the device calibration. Example: 40
            // turns at 0.5 add 20. If the stored quantity or the calibration is null, the nullable
            // arithmetic makes the result null.
            var quantidadePorVoltas = quantidadeDeVoltas * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;

            indicadores.QuantidadeProduto1 = quantidadeProduto + quantidadePorVoltas;

            // The product left is the tank level; without a level reading there is nothing to check.
            var capacidadeTanque = controlador.Sensores.NivelAtualDoTanqueP1?.Value;

            // Summary alarms get the tank level and the rpm. A level under 10% of capacity or an
            // rpm above RpmLimiteMaximoP1 raises one.
            await TaskGerarAlarmeResumido(controlador, cancellationToken, capacidadeTanque, notification.StatusControladorMotor.RotacoesPorMinuto).NoSync();

            controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

            // Dose is computed only while moving, because the formula divides by speed.
            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {
                // This inverts the Controlando formula using the machine width. Example: 24 rpm,
                // calibration 0.5, 2 m/s and width 5 give 24·0.5·10000 = 120000 over 2·5·60 = 600,
                // which is 200.
                controlador.Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond()!.Value * (float)controlador.Largura.Value * 60);
                // Error as a percentage of the target. A real dose of 210 against 200 gives (210 −
                // 200) / 200 · 100 = 5.
                controlador.Sensores.ErroDaDoseUm = ((controlador.Sensores.DoseRealUm - controlador.Sensores.DoseTeoricaUm) / controlador.Sensores.DoseTeoricaUm) * 100;
            }

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];

                // Only the section whose motor sent the report is updated, and the loop stops at
                // the first match.
                if (dispositivoControlandoSecoes.ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    controlador.Secoes[i].Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;
                    controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;
                    controlador.Secoes[i].Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

                    // At zero speed the section keeps its rpm, speed and target, but no dose is
                    // computed and no alarm is raised.
                    if (controlador.StatusPosicao.Velocidade == KilometrePerHour.Zero)
                        break;

                    // This is the same inverse formula per section. It uses the calibration that
                    // Controlando computed the rpm with, the device's unless it is missing, and the
                    // section's working width instead of the whole machine width.
                    controlador.Secoes[i].Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm)! * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond()!.Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura!.Value * 60);
                    controlador.Secoes[i].Sensores.ErroDaDoseUm = ((controlador.Secoes[i].Sensores.DoseRealUm - controlador.Secoes[i].Sensores.DoseTeoricaUm) / controlador.Secoes[i].Sensores.DoseTeoricaUm) * 100;

                    // The reported rpm is passed so that a motor at 0 rpm raises EsteiraParada,
                    // subject to the throttle.
                    await TaskGerarAlarme(controlador, i, null, notification.StatusControladorMotor.RotacoesPorMinuto, null, cancellationToken).NoSync();

                    break;
                }
            }

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        }
    }

    /// <summary>
    /// Raises per-section alarms from whichever arguments are non-null, and several can fire in one
    /// pass. Example: with the last alarm at 100 s, position time 111 s passes the check (11 &gt;
    /// 10), while 110 s does not.
    /// </summary>
    private async Task TaskGerarAlarme(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, int secao, bool? statusSensorAdubo, float? rpm, int? quantidadeSatelites, CancellationToken cancellationToken)
    {
        // Alarms are throttled to one batch every totalTimeSecondAlarme seconds of position time.
        // The timestamp only moves forward when an alarm is raised, so a check that finds nothing
        // leaves the window open for the next one.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarme).TotalSeconds.Value > totalTimeSecondAlarme)
        {
            if (statusSensorAdubo != null)
            {
                if (!statusSensorAdubo.Value)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo, 0, (byte)secao, controlador, true, cancellationToken).NoSync();
                    timeSecondAlarme = controlador.StatusPosicao.Horario;
                }
            }

            // Only an rpm of exactly 0 raises EsteiraParada.
            if (rpm != null && rpm == 0)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, rpm.Value, (byte)secao, controlador, false, cancellationToken).NoSync();
                timeSecondAlarme = controlador.StatusPosicao.Horario;
            }

            // Any non-null satellite count raises PerdaSinalGPS, whatever its value.
            if (quantidadeSatelites != null)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.PerdaSinalGPS, quantidadeSatelites.Value, (byte)secao, controlador, false, cancellationToken).NoSync();
                timeSecondAlarme = controlador.StatusPosicao.Horario;
            }
        }
    }

    /// <summary>
    /// Raises a random fertilizer alarm at most every 40 seconds of position time. The identity
    /// byte is 8 to 15, since the upper bound of Next is exclusive. The value is speed plus that
    /// number, and the section is 1.
    /// </summary>
    private async Task TaskGerarAlarmeSimulado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (controlador.StatusPosicao.Horario.Subtract(alarmeSimulado).TotalSeconds.Value > 40)
        {
            Random random = new Random();
            int valor = random.Next(8, 16);
            await ServicoApontamentoAlarme.Criar(new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte)valor), controlador.StatusPosicao.Velocidade.Value + valor, 1, controlador, false, cancellationToken).NoSync();
            alarmeSimulado = controlador.StatusPosicao.Horario;
        }
    }

    /// <summary>
    /// Raises summary alarms from the optional values, and each value is checked only when given.
    /// Several alarms can be raised in one pass.
    /// </summary>
    private async Task TaskGerarAlarmeResumido(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken, float? capacidadeTanque = null, float? rotacoesPorMinuto = null, float? sensorDeProfundidade = null, KilometrePerHour? velocidadeAtual = null)
    {
        // The window only closes when an alarm is raised, so a report that raises nothing does
        // not hold back the depth or speed alarms that follow it.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarmeResumido).TotalSeconds.Value > totalTimeSecondAlarmeResumido)
        {

            // Tank alarm below 10% of capacity. With capacity 1000, a level of 90 fires and a
            // level of 100 does not.
            if (capacidadeTanque != null && capacidadeTanque < controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1!.Value.Value * 0.1f)
            {
                await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, capacidadeTanque!.Value, controlador, false, cancellationToken).NoSync();
                timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
            }

            // A null RpmLimiteMaximoP1 makes the lifted comparison false, so no rpm alarm is
            // raised.
            if (rotacoesPorMinuto != null && rotacoesPorMinuto > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1)
            {
                await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, rotacoesPorMinuto!.Value, controlador, false, cancellationToken).NoSync();
                timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
            }

            if (sensorDeProfundidade != null)
            {
                // The deviation widens both depth bounds: above Maximo plus Desvio, or below
                // Minimo minus Desvio.
                if (sensorDeProfundidade.Value > (controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Maximo + controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio))
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada, sensorDeProfundidade.Value, controlador, true, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
                else if (sensorDeProfundidade.Value < (controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Minimo - controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio))
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada, sensorDeProfundidade.Value, controlador, true, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }

            // Speed checks are skipped at zero speed. Maximum and minimum are tested
            // independently.
            if (velocidadeAtual != null && velocidadeAtual != KilometrePerHour.Zero)
            {
                if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima < velocidadeAtual)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMaxima, velocidadeAtual.Value.Value, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }

                if (controlador.DispositivoControlando.Parametros.VelocidadeMinima > velocidadeAtual)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMinima, velocidadeAtual.Value.Value, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }
        }
    }

    /// <summary>
    /// Raises a random summary alarm at most every 25 seconds of position time. The identity byte
    /// is 1 to 7, and the value is speed plus that number.
    /// </summary>
    private async Task TaskGerarAlarmeResumidoSimulado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (controlador.StatusPosicao.Horario.Subtract(alarmeResumidoSimulado).TotalSeconds.Value > 25)
        {
            Random random = new Random();
            int valor = random.Next(1, 8);
            await ServicoApontamentoAlarmeResumido.Criar(new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte)valor), controlador.StatusPosicao.Velocidade.Value + valor, controlador, false, cancellationToken).NoSync();
            alarmeResumidoSimulado = controlador.StatusPosicao.Horario;
        }
    }

    /// <summary>
    /// Depth reports count only when they come from the device's ComponenteTeorico1. The aggregate
    /// is only restored and never saved, but the throttle timestamp is kept in the field.
    /// </summary>
    private async Task EventoStatusSensorProfundidadeAlterado(StatusSensorProfundidadeAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return;

        if (notification.IdentidadeComponente == controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            await TaskGerarAlarmeResumido(controlador, cancellationToken, sensorDeProfundidade: notification.StatusSensorProfundidade.Valor).NoSync();
    }

    /// <summary>
    /// Fertilizer-sensor reports raise per-section alarms, so a sensor reporting not enabled raises
    /// TuboDeAduboNaoAtivo within the throttle window. Nothing is saved.
    /// </summary>
    private async Task EventoStatusSensorAduboAlterado(StatusSensorAduboAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

        if (controlador == null)
            return;

        for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            // Every section is looked at: one that is off, or whose sensor does not match, is
            // skipped.
            if (!controlador.Secoes[i].Status)
                continue;

            var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];

            if (dispositivoControlandoSecoes.ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
            {
                // The section is passed as i + 1.
                await TaskGerarAlarme(controlador, i + 1, statusSensorAdubo: notification.StatusSensorAdubo.EstaHabilitado, null, null, cancellationToken).NoSync();
            }
        }
    }
    #endregion

    #region Métodos Utilizados

    /// <summary>
    /// When the planning information has data, fetches the work polygons and adds them to
    /// PolygonosListKdTree. It then replaces the command with one that keeps the dose and
    /// TaxaVariadaColunaP1 but sets the middle argument to true, and saves. A failed fetch changes
    /// nothing.
    /// </summary>
    private async Task TaskObterTrabalho(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken)
    {
        var info = controlador.TrabalhoPorAplicacao.InformacaoPlanejamento;

        if (info.Data.Length > 0)
        {
            var consultaTrabalho = new ObterInformacaoTrabalho<InformacaoShapePoligono>(identidade.IdentidadeDispositivo, info);

            var resultadoTrabalho = await bus.Send<Result<InformacaoShapePoligono, AvisosTrabalho>>(consultaTrabalho, cancellationToken).NoSync();

            if (resultadoTrabalho.TryGetValue(out var informacaoTrabalhoObtida, out _))
            {
                // If ObterParaSalvar finds nothing, the passed controller is changed and saved
                // instead.
                controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync() ?? controlador;

                zone = controlador.Zona;

                foreach (var item in informacaoTrabalhoObtida!.Poligonos)
                {
                    PolygonosListKdTree.AddPoint(item);
                }

                var command = new ComandoFertil(controlador.Comando.Comando.DoseProduto1, true, controlador.Comando.Comando.TaxaVariadaColunaP1);

                controlador.Comando.MudarComando(command);

                await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
            }
        }
    }

    /// <summary>
    /// Reads the status of one section's motor and hands it, with a new rpm, to
    /// TaskAlterarStatusControladorMotor. A failed read sends nothing.
    /// </summary>
    private async Task ControladorDeMotorStatusSimulado(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando, float rpm, int sessao, int delayMillisecond = 500)
    {
        var obter = await bus.Send(new ObterControladorMotor(dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente!, false, false), CancellationToken.None).NoSync();

        if (obter.TryGetValue(out var controladorMotor, out _))
        {
            await TaskAlterarStatusControladorMotor(rpm, dispositivoControlando.Identidade.IdentidadeDispositivo, controladorMotor!.Status, sessao, delayMillisecond).NoSync();
        }
    }

    private async Task TaskAlterarStatusControladorMotor(float rotacoesPorMinuto, IdentidadeDispositivo identidadeDispositivo, StatusControladorMotor status, int sessao, int delayMillisecond = 500)
    {
        // The section index plus 52 selects the simulated motor component, so section 0 maps to 52
        // and section 2 to 54.
        int valorId = sessao + 52;

        // The status object read from the motor is changed in place and then sent.
        status.RotacoesPorMinuto = rotacoesPorMinuto;

        var manual = new AlterarControladorMotorManual(identidadeDispositivo, true, (FabricaIdentidadeComponente.ControladorMotorSimulado)(byte)valorId, status);

        await bus.Send(manual).NoSync();

        // Each call waits delayMillisecond after sending, 500 by default, and has no cancellation.
        await Task.Delay(delayMillisecond).NoSync();
    }
    #endregion
    /// <summary>
    /// Releases the handler registrations from Inicializado, then whatever the base class holds.
    /// </summary>
    public override void Dispose()
    {
        disposable?.Dispose();

        base.Dispose();
    }
}
