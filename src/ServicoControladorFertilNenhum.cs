/*
 * Drives the motors of a fertilizer applicator's sections and tracks how the work is going.
 * Inicializado binds one controller identity, loads its work data and subscribes to motor-status,
 * depth-sensor and fertilizer-sensor events. From then on each position, command or status change
 * runs Controlando, which turns the target dose, ground speed, section width and calibration into
 * an rpm command for each section. Motor-status events feed the measured rpm back to work out the
 * real dose, its error and the applied quantity. Alarms from every path go through two time
 * windows kept in shared fields, and Finalizado or Dispose drops the subscriptions and the
 * identity that every handler checks first.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Length = Solribex.Mathematics.Model.Dimensions.Length;
using Speed = Solribex.Mathematics.Model.Dimensions.Speed;
using Time = Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// Specific service for the fertilizer application type with controller type Nenhum; the base
/// receives that type identity, and Inicializado compares the device's type identity against it
/// before taking any controller.
/// </summary>
public class ServicoControladorFertilNenhum : ServicoControladorEspecificoFertilBase
{
    /// <summary>
    /// Sends motor commands and reads, and registers the event handlers whose subscriptions are
    /// kept in disposable.
    /// </summary>
    private readonly Bus bus;
    /// <summary>
    /// Gives access to the controller repository: Restaurar for reads, and ObterParaSalvar followed
    /// by Salvar for changes that must be stored.
    /// </summary>
    private readonly ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador;
    private SolribexEpochDateTime alarmeSimulado = SolribexEpochDateTime.Now;
    private SolribexEpochDateTime alarmeResumidoSimulado = SolribexEpochDateTime.Now;
    /// <summary>
    /// Holds the three event subscriptions made in Inicializado; null until the first successful
    /// initialization.
    /// </summary>
    private DisposableContainer? disposable;
    /// <summary>
    /// Identity of the controller this instance serves. It is null before Inicializado and after
    /// Dispose, and every handler and command returns early while it is null, so clearing it
    /// disconnects the service even if an event is still delivered.
    /// </summary>
    private IdentidadeDispositivoControlando? identidade;
    private Position2D? lastPosition = null;
    /// <summary>
    /// Time of the last per-section alarm. It starts at construction time, so the first alarm can
    /// only come more than totalTimeSecondAlarme seconds after that moment.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarme = SolribexEpochDateTime.Now;
    /// <summary>
    /// Time of the last summary alarm, with the same starting rule as timeSecondAlarme but the 20 s
    /// window.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarmeResumido = SolribexEpochDateTime.Now;
    private float totalTimeSecondAlarme = 10f;
    private float totalTimeSecondAlarmeResumido = 20f;
    /// <summary>
    /// Last UTM zone seen on the controller; TrocouPosicao updates it only when the controller
    /// reports a non-null zone that differs from it.
    /// </summary>
    private UtmZone zone;

    public ServicoControladorFertilNenhum(Bus bus,
        ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador,
        ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>
            servicoApontamentoAlarme,
        ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil,
                ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>
            servicoApontamentoAlarmeResumido) : base(bus,
        new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte) EnumFertilTipoControlador.Nenhum),
        servicoControlador.Repositorio, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido)
    {
        this.bus = bus;
        this.servicoControlador = servicoControlador;
    }

    /// <summary>
    /// Ends the base first, then cancels the event subscriptions, then clears the identity so that
    /// calls arriving later find no controller.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        disposable?.Dispose();
        identidade = null;
    }

    public override async Task Inicializado(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Callbacks for controllers of other types return here, so one instance only binds to a
        // controller of its own type.
        if (IdentidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador) return;
        // Stores the identity both in the base property and in the local field that the handlers
        // check.
        Identidade = identidade = ctrl.DispositivoControlando.Identidade;

        var controlador =
            await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken);
        if (controlador == null) return;
        // The position handler adds to the worked distance through .Value, and the motor status
        // handler adds to the applied quantity, so both get the base's defaults.
        controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada ??= Length.Kilometre.Zero;
        controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 ??= 0f;
        // The work data (variable-rate map) is loaded before the handlers are registered, so no
        // event is handled before it is present.
        await TaskObterTrabalho(controlador, identidade, cancellationToken);
        var disposableContainer = new DisposableContainer();
        disposableContainer.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(
            new TransientEventMessageHandler<StatusControladorMotorAlterado>(EventoStatusControladorMotorAlterado)));
        
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorProfundidadeAlterado>(
            new TransientEventMessageHandler<StatusSensorProfundidadeAlterado>(EventoStatusSensorProfundidadeAlterado)));
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorAduboAlterado>(
            new TransientEventMessageHandler<StatusSensorAduboAlterado>(EventoStatusSensorAduboAlterado)));
        // Any subscriptions from an earlier initialization are released before the new ones are
        // kept, so the same instance never handles one event twice.
        disposable?.Dispose();
        disposable = disposableContainer;
    }

    public override async Task Finalizado(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Only the bound controller is finished. It gets one last control pass, which can set
        // section motors to zero when sections are off, and then Dispose removes the handlers and
        // the identity.
        if (identidade != ctrl.DispositivoControlando.Identidade) return;
        await Controlando(ctrl, cancellationToken);
        Dispose();
    }

    public override async Task TrocouComando(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken);
    }

    public override async Task TrocouStatus(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, LocalControlador secao,
        CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken);
    }

    /// <summary>
    /// Sends one section's motor a fixed rpm and number of turns. Returns SemMudancas when no
    /// controller is bound or when the motor answers with a warning, ControladorDesligado when the
    /// stored controller cannot be restored, and Corretamente when there is no warning. sessao must
    /// be a valid index into the device's sections.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(int sessao, float rpm, int quantidadeDeVoltas,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;
        var controlador =
            await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken);
        if (controlador == null) return new ControladorDesligado(identidade);

        var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
            controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente,
            new ComandoControladorMotor(rpm, (uint) quantidadeDeVoltas)), cancellationToken);
        // A reply with no warning means the motor accepted the command.
        if (aviso == AvisosControladorMotor.Nenhum)
            return AlteracaoRealizada.Corretamente;
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Measures the highest rpm the motors reach and stores it as the rpm limit. Every section gets
    /// rpmMaximo with 6000 turns, and the loop stops with SemMudancas at the first motor that
    /// answers with a warning. After a 3 s wait each motor is read back and the readings are
    /// averaged: reads of 100, 110 and 120 rpm give 110.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorRpmTestAlterado(float rpmMaximo, CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;
        var controlador =
            await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken);
        if (controlador == null) return new ControladorDesligado(identidade);

        for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente,
                new ComandoControladorMotor(rpmMaximo, 6000)), cancellationToken);
            if (aviso != AvisosControladorMotor.Nenhum)
                return AlteracaoRealizada.SemMudancas;
        }


        // Gives the motors time to speed up before their rpm is read.
        await Task.Delay(3000, cancellationToken);

        var somaTotalRpm = 0f;
        var secoesLidas = 0;

        for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            var valorRpm = await bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, false, false),
                cancellationToken);
            // A section whose read fails adds nothing to the sum and is not counted in the divisor
            // below, so it does not lower the average.
            if (valorRpm.TryGetValue(out var controladorMotor, out _))
            {
                var rpmAtual = controladorMotor.Status.RotacoesPorMinuto;
                somaTotalRpm += rpmAtual;
                secoesLidas++;
            }
        }

        var mediaRpm = somaTotalRpm / secoesLidas;

        // The controller is fetched again for saving because the instance read at the start was
        // only restored for reading.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken);
        if (controlador == null) return new ControladorDesligado(identidade);

        // The average becomes the limit that TaskGerarAlarmeResumido compares motor rpm against to
        // raise the maximum-rpm alarm.
        controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;
        await servicoControlador.AlterarParametros(identidade, new Time.Minute(10), new Time.Second(5), false, new Length.Metre(0), new Time.Millisecond(0), cancellationToken);
        // The parameter change is applied first and the controller holding the new limit is saved
        // afterwards.
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);

        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// Runs one section's motor at rpmTeste for the number of turns needed to deliver the weight
    /// peso. Turns are the weight divided by the device calibration, cut down to a whole number: 30
    /// with calibration 0.4 gives 75 turns, and 1 with 0.3 gives 3.33, which is sent as 3.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorVolumeAlterado(int secao, float peso, float rpmTeste, CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;
        var controlador =
            await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken);
        if (controlador == null) return new ControladorDesligado(identidade);

        // The division is null when the calibration is null, and not finite when it is zero, and
        // then no command is sent.
        var voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;



        if (voltas != null && float.IsFinite(voltas.Value))
        {
            var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente,
                new ComandoControladorMotor(rpmTeste, (uint) voltas.Value)), cancellationToken);
            if (aviso == AvisosControladorMotor.Nenhum)
                return AlteracaoRealizada.Corretamente;
        }
        

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Called on every position fix of the bound controller. It updates the zone, raises GPS, speed
    /// and rate alarms, adds the worked distance, refreshes the current-draw, heading and speed
    /// readings and their session maximums, then runs the control pass and saves. The controller is
    /// fetched for saving, so everything changed here, including what Controlando writes, is saved
    /// at the end.
    /// </summary>
    public override async Task TrocouPosicao(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (identidade != ctrl.DispositivoControlando.Identidade) return;
        var controlador =
            await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken);
        if (controlador == null) return;

        // The zone is kept even when the controller is inactive.
        if (controlador.Zona != null && zone != controlador.Zona) zone = controlador.Zona;

        // Only an active controller adds distance, alarms and maximums; an inactive one still goes
        // through the control pass and is saved.
        if (controlador.Status)
        {
            // One satellite or none counts as lost GPS. The alarm is raised for section 1 and
            // carries the satellite count, and the 10 s alarm window still applies.
            if (controlador.StatusPosicao.NumSatelites <= 1)
            {
                await TaskGerarAlarme(controlador, 1, null, null, (int) controlador.StatusPosicao.NumSatelites,
                    cancellationToken);
            }

            if (controlador.Comando.Comando.TaxaVariada)
            {
                var novoComando = await TaskTaxaVariada(ctrl.StatusPosicao.Posicao, controlador.Comando.Comando);
                // A new variable-rate command replaces the current one only when it differs, and
                // the theoretical dose follows it at once.
                if (novoComando != null && novoComando != controlador.Comando.Comando)
                {
                    controlador.Comando.MudarComando(novoComando);
                    controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;
                }
            }

            // Only the speed is passed, so only the speed limits are checked by this call.
            await TaskGerarAlarmeResumido(controlador, cancellationToken,
                velocidadeAtual: controlador.StatusPosicao.Velocidade);

            // The step of this fix is worked distance while the controller is active.
            controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada.Value + controlador.StatusPosicao.Distancia.ToKilometre();

            // The controller's current draw is the sum over its sections; an empty section list
            // gives zero.
            controlador.Sensores.Amper = controlador.Secoes.Sum(x => x.Sensores.Amper);
            controlador.Sensores.Heading = controlador.StatusPosicao.Heading;
            controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade;

            // Each section gets the controller's speed and heading so that section dose readings
            // use the same values.
            for (var i = 0; i < controlador.Secoes.Count; i++)
            {
                controlador.Secoes[i].Sensores.Velocidade = controlador.Sensores.Velocidade;
                controlador.Secoes[i].Sensores.Heading = controlador.StatusPosicao.Heading;
            }

            // On the first active fix the maximum is unset and takes the current value; after that
            // it only rises.
            if (controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo.HasValue)
            {
                if (controlador.Sensores.Amper > controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo)
                    controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo = controlador.Sensores.Amper;
            }
            else
            {
                controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo = controlador.Sensores.Amper;
            }

            // Same rule as the current-draw maximum: set on the first fix, then raised only by a
            // higher speed.
            if (controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima.HasValue)
            {
                if (controlador.Sensores.Velocidade > controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima)
                    controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima = controlador.StatusPosicao.Velocidade;
            }
            else
            {
                controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima = controlador.StatusPosicao.Velocidade;
            }

            lastPosition = controlador.StatusPosicao.Posicao;
        }

        await Controlando(controlador, cancellationToken);
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
    }

    /// <summary>
    /// Sets each section motor's rpm for the bound controller. A section that is off gets 0, and so
    /// does every section when the calibration is missing at both the device and the section level.
    /// Otherwise rpm = dose × speed (m/s) × section width × 60 / (calibration × 10000). For
    /// example, dose 200, 2 m/s, width 5 and calibration 0.5 give 120000 / 5000 = 24 rpm.
    /// </summary>
    protected override async Task Controlando(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        
        
        // Calls for another controller, such as one reaching TrocouComando or TrocouStatus, do
        // nothing here.
        if (identidade != controlador.DispositivoControlando.Identidade) return;
        await base.Controlando(controlador, cancellationToken);


        var velocidade = Speed.Conversion.ToMetrePerSecond(controlador.StatusPosicao.Velocidade).Value;
        // The rpm is worked out from the dose held before this call, and a null dose counts as 0.
        // The command's current dose is stored on the next line, so it drives the rpm from the
        // next pass on.
        var doseTeorica = controlador.Sensores.DoseTeoricaUm ?? 0;
        controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;
        
        // True only when some section has no usable calibration and the device calibration is also
        // null or zero. When it is false and the device calibration is missing, every section has
        // its own calibration, which the forced value on the calibration line depends on.
        var setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoUm is null or 0f)
                           && controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0f;
        
        for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
            float rpm;
            if (controlador.Secoes[i].Status == false || setRpmToZero )
            {
                rpm = 0;
            }
            else
            {
                // The device-level calibration wins; a section's own calibration is used only when
                // the device value is null or zero.
                var calibracao = controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0f ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm!.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm!.Value;
                // The width comes from the work session's section at the same index, so both
                // section lists must have the same order and count as the device's sections.
                var largura =
                    (float) controlador.SessaoDeTrabalho.Secoes[i].Largura!.Value;
                rpm = (doseTeorica * velocidade * largura * 60) / (calibracao * 10000);
            }

            // A command is sent only when the computed value differs from the rpm this section's
            // motor last reported.
            if (rpm != controlador.Secoes[i].Sensores.RpmRealUm)
            {
                await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpm)), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Handles the status of any section motor. It records the reported rpm at controller level
    /// and, while the controller is active, adds to the applied quantity, checks tank and rpm
    /// alarms, recomputes the real dose and its error, and updates the one section whose motor sent
    /// the status. Saving happens only when the controller is active.
    /// </summary>
    private async Task EventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return;
        var controlador =
            await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken);
        if (controlador == null) return;

        controlador.Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;

        if (controlador.Status)
        {
            // The applied quantity grows by the reported turns times the device calibration: 40
            // turns at 0.5 add 20.
            var quantidadeDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;
            var ind = controlador.SessaoDeTrabalho.ValorIndicador;
            ind.QuantidadeProduto1 = ind.QuantidadeProduto1 +
                                     (quantidadeDeVoltas * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm);
            // The product left is the current tank level; without a level reading there is
            // nothing to check.
            var capacidadeTanque = controlador.Sensores.NivelAtualDoTanqueP1?.Value;
            await TaskGerarAlarmeResumido(controlador, cancellationToken,
                capacidadeTanque, notification.StatusControladorMotor.RotacoesPorMinuto);

            controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;
            
            // At zero speed the real dose and its error are left as they were, since the speed is
            // a divisor in the formula.
            if (controlador.StatusPosicao.Velocidade != Speed.KilometrePerHour.Zero)
            {
                // This is the rpm formula turned around. With 24 rpm, calibration 0.5, 2 m/s and
                // width 5: 24 × 0.5 × 10000 / (2 × 5 × 60) = 200. If the target is 200 the error
                // is 0 %, and a real dose of 220 would give 10 %.
                controlador.Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto *
                                                  controlador.DispositivoControlando.Parametros
                                                      .CalibracaoProdutoUm *
                                                  10000 /
                                                  (Speed.Conversion.ToMetrePerSecond(controlador.StatusPosicao.Velocidade).Value *
                                                   (float) controlador.Largura!.Value * 60);
                controlador.Sensores.ErroDaDoseUm = ((controlador.Sensores.DoseRealUm - controlador.Sensores.DoseTeoricaUm) /controlador.Sensores.DoseTeoricaUm) * 100;
            }

            // The section is matched by its motor's component identity, and the loop stops at the
            // first match; a status from a motor that belongs to no section updates no section.
            for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                if (dispositivoControlandoSecoes.ComponenteTeorico0.IdentidadeComponente != notification.IdentidadeComponente)
                {
                    continue;
                }

                controlador.Secoes[i].Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;
                controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;
                controlador.Secoes[i].Sensores.DoseTeoricaUm =controlador.Comando.Comando.DoseProduto1;
                if (controlador.StatusPosicao.Velocidade != Speed.KilometrePerHour.Zero)
                {
                    // The calibration is chosen as in Controlando, but the width is the work
                    // session's section width rather than the whole controller's.
                    controlador.Secoes[i].Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto *
                                                               (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0f ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm) *
                                                               10000 /
                                                               (Speed.Conversion.ToMetrePerSecond(controlador.StatusPosicao.Velocidade).Value *
                                                                (float) controlador.SessaoDeTrabalho.Secoes[i]
                                                                    .Largura!.Value * 60);
                    controlador.Secoes[i].Sensores.ErroDaDoseUm = ((controlador.Secoes[i].Sensores.DoseRealUm - controlador.Secoes[i].Sensores.DoseTeoricaUm) / controlador.Secoes[i].Sensores.DoseTeoricaUm) * 100;
                    // The moving-motor check runs only at non-zero speed, so a stopped belt is not
                    // reported while the machine stands still.
                    await TaskGerarAlarme(controlador, i, null, notification.StatusControladorMotor.RotacoesPorMinuto, null, cancellationToken);
                }

                break;
            }

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
        }
    }

    /// <summary>
    /// Raises the per-section alarms. Each argument that is given checks one condition: a
    /// fertilizer sensor that is not enabled, an rpm of exactly zero, or any satellite count at
    /// all. Several may be raised in the same call. Nothing is raised unless more than 10 s of
    /// position time have passed since the last raised alarm: with the last at 92 s, a call at 100
    /// s is refused and one at 103 s goes through.
    /// </summary>
    private async Task TaskGerarAlarme(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, int secao,
        bool? statusSensorAdubo, float? rpm, int? quantidadeSatelites,
        CancellationToken cancellationToken)
    {
        // All per-section alarms share one 10 s window. The timestamp resets only when an alarm
        // is raised, so a call that raises nothing leaves the window open for the next one.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarme).TotalSeconds.Value > totalTimeSecondAlarme)
        {
            if (statusSensorAdubo.HasValue)
            {
                if (!statusSensorAdubo.Value)
                {
                    await ServicoApontamentoAlarme.Criar(
                        FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo, 0,
                        (byte) secao,
                        controlador, true,
                        cancellationToken);
                    timeSecondAlarme = controlador.StatusPosicao.Horario;
                }
            }

            // Only an rpm of exactly 0 counts as a stopped belt; null or any other value skips
            // this check.
            if (rpm is 0)
            {
                await ServicoApontamentoAlarme.Criar(
                    FabricaIdentidadeAlarmeFertil.EsteiraParada, rpm.Value,
                    (byte) secao,
                    controlador, false, cancellationToken);
                timeSecondAlarme = controlador.StatusPosicao.Horario;
            }

            // No threshold is applied here: the caller decides when the satellite count is low
            // enough to report.
            if (quantidadeSatelites is not null)
            {
                await ServicoApontamentoAlarme.Criar(
                    FabricaIdentidadeAlarmeFertil.PerdaSinalGPS, quantidadeSatelites.Value,
                    (byte) secao,
                    controlador, false, cancellationToken);
                timeSecondAlarme = controlador.StatusPosicao.Horario;
            }
        }
    }

    /// <summary>
    /// Raises the summary alarms for tank level, rpm limit, depth and speed, each checked only when
    /// its argument is given, under a shared 20 s window of position time.
    /// </summary>
    private async Task TaskGerarAlarmeResumido(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken,
        float? capacidadeTanque = null, float? rotacoesPorMinuto = null, float? sensorDeProfundidade = null,
        Speed.KilometrePerHour? velocidadeAtual = null)
    {
        // The summary alarms share one 20 s window, reset only when an alarm is raised, so a tank
        // or speed call that raises nothing does not use up the window before a depth call.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarmeResumido).TotalSeconds.Value >
            totalTimeSecondAlarmeResumido)
        {
            if (capacidadeTanque.HasValue)
            {
                // The alarm fires when the level is under 10 % of the tank capacity: with capacity
                // 500, a level of 40 is below 50 and raises it. The capacity parameter must be set
                // whenever a level is passed.
                if (capacidadeTanque < controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1!.Value.Value * 0.1f)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(
                        FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1,
                        capacidadeTanque.Value,
                        controlador, false, cancellationToken);
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }

            if (rotacoesPorMinuto.HasValue)
            {
                // The limit is the value measured by ComandoControladorRpmTestAlterado; when the
                // limit is null the comparison is false and nothing is raised.
                if (rotacoesPorMinuto > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(
                        FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado,
                        rotacoesPorMinuto.Value,
                        controlador, false, cancellationToken);
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }

            if (sensorDeProfundidade != null)
            {
                // The deviation widens the allowed band on both sides.
                if (sensorDeProfundidade >
                    controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Maximo +
                    controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(
                        FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada,
                        sensorDeProfundidade.Value,
                        controlador, true, cancellationToken);
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
                else if (sensorDeProfundidade <
                         controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Minimo -
                         controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(
                        FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada,
                        sensorDeProfundidade.Value,
                        controlador, true, cancellationToken);
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }

            // A standing machine never raises a speed alarm; at any other speed both the maximum
            // and the minimum are checked, and at most one of them can fail.
            if (velocidadeAtual != null && velocidadeAtual != Speed.KilometrePerHour.Zero)
            {
                if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima! < velocidadeAtual)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMaxima,
                        velocidadeAtual.Value.Value, controlador, false, cancellationToken);
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }

                if (controlador.DispositivoControlando.Parametros.VelocidadeMinima! > velocidadeAtual)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMinima,
                        velocidadeAtual.Value.Value, controlador, false, cancellationToken);
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }
        }
    }

    /// <summary>
    /// Checks only the depth sensor bound to the device's second theoretical component; readings
    /// from any other component are ignored.
    /// </summary>
    private async Task EventoStatusSensorProfundidadeAlterado(StatusSensorProfundidadeAlterado notification,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return;

        var controlador =
            await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken);

        if (controlador is null) return;

        if (notification.IdentidadeComponente == controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
        {
            await TaskGerarAlarmeResumido(controlador, cancellationToken,
                sensorDeProfundidade: notification.StatusSensorProfundidade.Valor);
        }
    }

    /// <summary>
    /// Checks the fertilizer sensors of the sections that are on, feeding their enabled state into
    /// the per-section alarm for each section whose sensor matches.
    /// </summary>
    private async Task EventoStatusSensorAduboAlterado(StatusSensorAduboAlterado notification,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken);
        if (controlador is null) return;
        // Every section is examined: an inactive one, or one whose sensor does not match, is
        // skipped.
        for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            if (controlador.Secoes[i].Status == false)
            {
                continue;
            }
            var dispositivoControlandoSecoe = controlador.DispositivoControlando.Secoes[i];
            if (dispositivoControlandoSecoe.ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
            {
                await TaskGerarAlarme(controlador, i + 1, notification.StatusSensorAdubo.EstaHabilitado, null, null, cancellationToken);
            }
        }
    }

    private Task<ComandoFertil?> TaskTaxaVariada(Position2D posicao, ComandoFertil comando)
    {
        return Task.FromResult((ComandoFertil?) null);
    }

    /// <summary>
    /// Loading the work for a controller comes down to loading its variable-rate map through the
    /// base class.
    /// </summary>
    private Task TaskObterTrabalho(Controlador<
            MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil,
            SensoresFertil, ComandoFertil> controlador, IdentidadeDispositivoControlando identidade,
        CancellationToken cancellationToken)
    {
        return MapaTaxaVariadaCarregar(controlador, cancellationToken);
    }

    private async Task ControladorDeMotorStatusSimulado(
        DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando, float rpm, int sessao,
        int delayMillisecond = 500)
    {
        var obter = await bus.Send(
            new ObterControladorMotor(dispositivoControlando.Identidade.IdentidadeDispositivo,
                dispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, false, false));

        if (obter.TryGetValue(out var controladorMotor, out _))
            await TaskAlterarStatusControladorMotor(rpm, dispositivoControlando.Identidade.IdentidadeDispositivo,
                controladorMotor.Status, sessao, delayMillisecond);
    }
    

    private async Task TaskAlterarStatusControladorMotor(float rotacoesPorMinuto,
        Dominio.Mensagens.ModuloCapacidade.Dados.IdentidadeDispositivo
            identidadeDispositivo, StatusControladorMotor status,
        int sessao, int delayMillisecond = 500)
    {
        var sessaoDeComponente = sessao + 52;
        status.RotacoesPorMinuto = rotacoesPorMinuto;
        var alterar = new AlterarControladorMotorManual(identidadeDispositivo, true,
            (FabricaIdentidadeComponente.ControladorMotorSimulado) (byte) sessaoDeComponente, status);

        await bus.Send(alterar);


        await Task.Delay(delayMillisecond);
    }

    private async Task TaskGerarAlarmeSimulado(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (controlador.StatusPosicao.Horario.Subtract(alarmeSimulado).TotalSeconds.Value > 40)
        {
            var random = new Random();
            var valor = random.Next(8, 16);
            await ServicoApontamentoAlarme.Criar(
                new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte) valor),
                controlador.StatusPosicao.Velocidade.Value + valor,
                1,
                controlador, false, cancellationToken);

            alarmeSimulado = controlador.StatusPosicao.Horario;
        }
    }
    private async Task TaskGerarAlarmeResumidoSimulado(
        Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil,
            IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (controlador.StatusPosicao.Horario.Subtract(alarmeResumidoSimulado).TotalSeconds.Value > 25)
        {
            var random = new Random();
            var valor = random.Next(1, 8);
            await ServicoApontamentoAlarmeResumido.Criar(
                new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte) valor),
                controlador.StatusPosicao.Velocidade.Value + valor,
                controlador, false, cancellationToken);

            alarmeResumidoSimulado = controlador.StatusPosicao.Horario;
        }
    }
}
