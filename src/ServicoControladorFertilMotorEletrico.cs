/*
 * Drives the electric motors of a fertilizer applicator. From travel speed, target dose, section
 * width and product-per-turn calibration it computes an rpm for each section and sends it as a
 * motor command over the bus. Position, command and status changes from the base controller
 * service load the controller, run Controlando and save it. Motor status events flow the other
 * way: reported rpm and turn counts become real dose, dose error, tank level and alarms, each
 * alarm check throttled by whole-second tick stamps and 10 or 20 s windows. Dose calibration and
 * the rpm test set flags that pause the normal control path until the motor reports it has stopped
 * or the test ends, and the rpm test saves its measured mean rpm as the device's maximum rpm
 * limit. Inicializado must run first, since it registers the event handlers and computes the
 * averaged motor power bounds that the status alarms compare against.
 */
namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// Most handlers compare Identidade with the device in their argument and return early on a
/// mismatch, so one instance acts only for its own controlled device.
/// </summary>
public class ServicoControladorFertilMotorEletrico : ServicoControladorEspecificoFertilBase
{
    private readonly Bus bus;
    private readonly Maquina.Controladores.Modelo.AgregadoControladores.ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador;
    /// <summary>
    /// Bus handler registrations made by Inicializado, null until then. Inicializado disposes any
    /// earlier set before storing a new one, so an old set is not kept alongside the new.
    /// </summary>
    private DisposableContainer disposable;
    private UtmZone zone;
    /// <summary>
    /// Previous GPS position while the controller is on. TrocouPosicao measures worked distance
    /// from it and clears it when the controller is off, so the first position after switching on
    /// only seeds it.
    /// </summary>
    private Position2D? lastPosition = null;
    /// <summary>
    /// Latest nonzero cumulative turn count reported by a motor. Controlando subtracts
    /// quantidadeInicialVoltas, the first nonzero count seen, and multiplies by calib to get
    /// product used. Both counters are shared by the motors of all sections.
    /// </summary>
    private uint quantidadeVoltas;
    private uint quantidadeInicialVoltas;

    private readonly System.Diagnostics.Stopwatch stopwatch = new();
    /// <summary>
    /// Wall-clock start of the current dose calibration or rpm test. The motor status handler ends
    /// a dose calibration only after more than 5 s have passed since it.
    /// </summary>
    DateTime timeCalibra = DateTime.Now;

    /// <summary>
    /// Last rpm commanded to a motor, used by the motor-stopped alarm.
    /// </summary>
    float rpmTeorico;
    /// <summary>
    /// Last rpm commanded to each section's motor, by section index, used to skip repeat commands.
    /// </summary>
    readonly Dictionary<int, float> rpmTeoricoSecoes = [];
    /// <summary>
    /// Product already taken off the tank level out of quantidadeProdutoGasto, so each deduction
    /// only takes the product used since the last one.
    /// </summary>
    float quantidadeProdutoDescontado;
    /// <summary>
    /// Maximum and minimum power over the sections' motor configurations. Inicializado sums them
    /// and divides by the full section count, so a section with no motor or a failed read adds zero
    /// to the sum. The status handler compares reported output power with them for the
    /// motor-stopped and coil alarms.
    /// </summary>
    float potenciaMax;
    float potenciaMin;
    /// <summary>
    /// Set while a dose calibration runs. TrocouComando, TrocouPosicao and TrocouStatus return
    /// early, and the status handler only watches for the motor to stop, so the normal rpm commands
    /// from Controlando do not replace the calibration command.
    /// </summary>
    bool calibrandoDose;
    /// <summary>
    /// Set while an rpm test runs. It pauses TrocouComando and TrocouPosicao but not TrocouStatus,
    /// and the status handler stays on its normal path. CalculoTempoeRpm clears it when it cancels,
    /// fails a read or finishes.
    /// </summary>
    bool calibrandoRpm;
    /// <summary>
    /// Written by the stop branch of ComandoControladorRpmTestAlterado while CalculoTempoeRpm,
    /// started by an earlier call, polls it in a loop. Volatile makes each poll read the current
    /// value rather than a cached one.
    /// </summary>
    volatile bool cancelTestRequested;

    /// <summary>
    /// All throttle timestamps hold whole seconds of the system's monotonic tick count, which does
    /// not wrap at midnight. An alarm or action runs again only once the difference from its stamp
    /// reaches the matching interval.
    /// </summary>
    int timeSecondVer = (int)(Environment.TickCount64 / 1000);
    /// <summary>
    /// Stamp of the last motor command sent by Controlando. Because it is in whole seconds, the
    /// test "difference &gt; 1" there needs the count to have advanced by at least 2.
    /// </summary>
    int timeSecondVerComandoMotor = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeResumidoQtProduto = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeResumidoInstabilidade = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeResumidoValvulaSuja = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmePerdaSinal = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeMotorParado = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeVelocidadeMaxima = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeVelocidadeMinima = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeEsteiraParada = (int)(Environment.TickCount64 / 1000);
    int timeSecondAlarmeBobinaMotorDesconectado = (int)(Environment.TickCount64 / 1000);

    /// <summary>
    /// Stamp of the previous TrocouPosicao call, or of Inicializado. The gap to the next call is
    /// the time credited to the idle, productive or transit counter.
    /// </summary>
    int timeNow = (int)(Environment.TickCount64 / 1000);
    /// <summary>
    /// Device-level product per turn, read in Inicializado and refreshed when the device parameters
    /// change, defaulting to 0.1 when the device has none. It takes precedence over each section's
    /// own calibration unless it is zero.
    /// </summary>
    float calib = 0.1f;
    /// <summary>
    /// Window in seconds for the GPS loss, belt stopped, speed limit and motor stopped alarms.
    /// </summary>
    float totalTimeSecondAlarme = 10;
    /// <summary>
    /// Window in seconds for the tank capacity, current instability, dirty valve and coil
    /// disconnected alarms, and for the tank deduction in Controlando.
    /// </summary>
    float totalTimeSecondAlarmeResumido = 20;

    /// <summary>
    /// Builds the default variant, MotorEletricoSemTaxaFixa. The repository handed to the base
    /// class comes from servicoControlador.
    /// </summary>
    public ServicoControladorFertilMotorEletrico(Bus bus, Maquina.Controladores.Modelo.AgregadoControladores.ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador, ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme, ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido) : this(bus, servicoControlador, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido, (byte)EnumFertilTipoControlador.MotorEletricoSemTaxaFixa)
    {
    }

    /// <summary>
    /// For the electric-motor variants, which differ in controller type.
    /// </summary>
    protected ServicoControladorFertilMotorEletrico(Bus bus, Maquina.Controladores.Modelo.AgregadoControladores.ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador, ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme, ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido, byte tipoControlador) : base(bus, new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, tipoControlador), servicoControlador.Repositorio, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido)
    {
        this.bus = bus;
        this.servicoControlador = servicoControlador;
    }

    public override void Dispose()
    {
        // The registrations are disposed before the base class. The null check covers an instance
        // that never ran Inicializado.
        disposable?.Dispose();
        base.Dispose();
    }

    public override async Task Inicializado(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // The base class runs first and Identidade is checked only afterwards. A null Identidade
        // leaves the instance with no handlers and no power bounds.
        await base.Inicializado(ctrl, cancellationToken).NoSync();

        if (Identidade == null)
            return;

        // Handlers are collected in a new container and swapped into disposable only at the end,
        // after the motor reads.
        DisposableContainer disposableContainer = new();
        disposableContainer.Add(bus.RegisterEventHandler<Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Eventos.StatusControladorMotorEletricoAlterado>(EventoStatusControladorMotorEletricoAlterado));
        disposableContainer.Add(bus.RegisterEventHandler<Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos.DispositivoControlandoAlterado>(EventoDispositivoControlandoAlterado));
        // A device with no product-per-turn calibration starts at 0.1.
        calib = ctrl.DispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0.1f;

        // Sections without a motor component are skipped. For the rest, the motor's configuration
        // is read over the bus and its power limits are added to the sums.
        for (int i = 0; i < ctrl.DispositivoControlando.Secoes.Count; i++)
        {
            if (ctrl.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
            {
                ObterControladorMotorEletrico obterMotor = new(Identidade.IdentidadeDispositivo, ctrl.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, false, false);
                var resultado = await bus.Send(obterMotor, cancellationToken);
                if (resultado.TryGetValue(out var controladorMotorEletrico, out var _))
                {
                    potenciaMax += controladorMotorEletrico.Configuracao.PotenciaMaxima.Value;
                    potenciaMin += controladorMotorEletrico.Configuracao.PotenciaMinima.Value;
                }
            }
        }

        // Example: two sections with maximum power 80 and 60 give 70, and if only the first has a
        // motor the result is 40. With no sections, 0 / 0 leaves both bounds NaN.
        potenciaMax /= ctrl.DispositivoControlando.Secoes.Count;
        potenciaMin /= ctrl.DispositivoControlando.Secoes.Count;

        disposable?.Dispose();
        disposable = disposableContainer;
        // Time accounting in TrocouPosicao starts from here, so the first position update credits
        // the time since initialization.
        timeNow = (int)(Environment.TickCount64 / 1000);
        stopwatch.Start();
    }

    public override async Task Finalizado(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // One last control pass and save for this device, then the instance disposes itself, which
        // also disposes its bus handler registrations.
        if (Identidade != ctrl.DispositivoControlando.Identidade)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        await Controlando(controlador, cancellationToken).NoSync();
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        Dispose();
    }

    public override async Task TrocouComando(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade)
            return;

        // Any calibration pauses command changes, so a new dose sends no rpm commands while it
        // runs.
        if (calibrandoDose || calibrandoRpm)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        await Controlando(controlador, cancellationToken).NoSync();
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    public override async Task TrocouPosicao(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade)
            return;

        if (calibrandoDose || calibrandoRpm)
            return;

        // With 3 or fewer satellites, a GPS loss alarm is raised at most once per window. This
        // test is strict, so it needs 11 whole seconds since the last alarm where the other checks
        // need 10.
        int timeSecond = (int)(Environment.TickCount64 / 1000);
        if (timeSecond - timeSecondAlarmePerdaSinal > totalTimeSecondAlarme)
        {
            if (ctrl.StatusPosicao.NumSatelites <= 3)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.PerdaSinalGPS, ctrl.StatusPosicao.NumSatelites, 0, ctrl, false, cancellationToken).NoSync();
                timeSecondAlarmePerdaSinal = timeSecond;
            }
        }

        // The controller is loaded for saving after the GPS check. A missing controller skips all
        // accounting and control.
        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        if (controlador.Zona != null && zone != controlador.Zona)
            zone = controlador.Zona;

        // Example: calls at tick seconds 100 and 103 give 3 s. If an earlier call returned for a
        // missing controller, timeNow did not move, and this call credits the whole gap.
        var tempoCalculo = new Second(timeSecond - timeNow);
        timeNow = timeSecond;

        // Counters never set start at zero, so the additions below have a value to add to.
        controlador.SessaoDeTrabalho.ValorIndicador.TempoImprodutivo ??= Second.Zero;
        controlador.SessaoDeTrabalho.ValorIndicador.Rendimento ??= 0;
        controlador.SessaoDeTrabalho.ValorIndicador.TempoProdutivo ??= Second.Zero;
        controlador.SessaoDeTrabalho.ValorIndicador.TempoEmTranslado ??= Second.Zero;

        // A speed value under 1 counts as idle whatever the status. Otherwise working time goes to
        // productive and switched-off travel to transit. Example: a 3 s gap at speed 8 with the
        // controller on adds 3 s to TempoProdutivo.
        if (controlador.StatusPosicao.Velocidade.Value < 1)
            controlador.SessaoDeTrabalho.ValorIndicador.TempoImprodutivo += tempoCalculo;
        else if (controlador.Status)
            controlador.SessaoDeTrabalho.ValorIndicador.TempoProdutivo += tempoCalculo;
        else
            controlador.SessaoDeTrabalho.ValorIndicador.TempoEmTranslado += tempoCalculo;

        if (controlador.Status)
        {
            if (lastPosition != null)
            {
                controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada ??= Kilometre.Zero;
                // Both fixes are projected to UTM and measured in metres, and the total is kept in
                // kilometres. Example: a step of 12 m adds 0.012 km.
                var distancia = lastPosition.Value.ToUtm().ToMetrePoint().Distance(controlador.StatusPosicao.Posicao.ToUtm().ToMetrePoint());
                controlador.SessaoDeTrabalho.ValorIndicador.AreaTrabalhada ??= Hectare.Zero;
                controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada.Value + new Kilometre(distancia / 1000);
                // Area is recomputed from the total distance times the section width on every
                // update, not added up step by step. One km times one m is 1000 m², a tenth of a
                // hectare.
                controlador.SessaoDeTrabalho.ValorIndicador.AreaTrabalhada = new Hectare(controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada.Value.Value * controlador.LarguraSecoes.Value / 10);
            }

            lastPosition = controlador.StatusPosicao.Posicao;
        }
        else
        {
            // Switched off, the path is transit: the next position after switching on starts again.
            lastPosition = null;
        }

        // Rendimento is area per productive hour. Example: 2 ha over 7200 s of productive time
        // gives 2 / 2 = 1 ha per hour. With no productive time it keeps its previous value.
        if (controlador.SessaoDeTrabalho.ValorIndicador.AreaTrabalhada != null && controlador.SessaoDeTrabalho.ValorIndicador.TempoProdutivo.Value.Value > 0)
            controlador.SessaoDeTrabalho.ValorIndicador.Rendimento = (float)(controlador.SessaoDeTrabalho.ValorIndicador.AreaTrabalhada.Value.Value / (controlador.SessaoDeTrabalho.ValorIndicador.TempoProdutivo.Value.Value / 3600));

        // Controlando recomputes and sends the section rpm for the new speed before the controller
        // is saved.
        await Controlando(controlador, cancellationToken).NoSync();
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    public override async Task TrocouStatus(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico.LocalControlador secao, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade)
            return;

        // Only dose calibration blocks status changes. During an rpm test, a section switch still
        // runs Controlando.
        if (calibrandoDose)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        await Controlando(controlador, cancellationToken).NoSync();

        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// Starts or stops a dose calibration on one section. With inicializarTeste it sends an rpm and
    /// a turn count to that section's motor; otherwise it stops the motor. Past the first checks,
    /// calibrandoDose stays set on every path except a missing controller. The status handler
    /// clears it once a section's motor reports under 1 rpm more than 5 s after timeCalibra.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(bool inicializarTeste, int sessao, float rpm, int quantidadeDeVoltas, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        if (calibrandoDose)
            return AlteracaoRealizada.SemMudancas;

        calibrandoDose = true;
        timeCalibra = DateTime.Now;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
        {
            calibrandoDose = false;
            return new Maquina.Controladores.Modelo.AgregadoControladores.Avisos.ControladorDesligado(Identidade);
        }

        // sessao indexes the device's sections, and that section's component identity selects the
        // motor.
        if (inicializarTeste)
        {
            var aviso = await bus.Send(new AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente,
                                                                                  new(rpm, (uint)quantidadeDeVoltas)), cancellationToken).NoSync();
            if (aviso == Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados.AvisosControladorMotorEletrico.TODOSOSAVISOSDEUSUARIO)
            {
                return AlteracaoRealizada.Corretamente;
            }
        }
        else
        {
            await StopMotorEletrico(controlador, sessao, cancellationToken).NoSync();
        }

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Starts or stops an rpm test on one section. A start runs the motor at rpmMaximo, waits,
    /// samples the real rpm and saves its mean as the device's maximum rpm limit. A stop sets
    /// cancelTestRequested, which ends a running CalculoTempoeRpm at its next poll, and stops the
    /// motor.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorRpmTestAlterado(int sessao, bool inicializarTeste, float rpmMaximo, Second tempo, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        // A second start during a test is ignored, but a stop always goes through.
        if (calibrandoRpm && inicializarTeste)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
        {
            calibrandoRpm = false;
            return new Maquina.Controladores.Modelo.AgregadoControladores.Avisos.ControladorDesligado(Identidade);
        }

        if (!inicializarTeste)
        {
            calibrandoRpm = false;
            cancelTestRequested = true;
            await StopMotorEletrico(controlador, sessao, cancellationToken).NoSync();
            return AlteracaoRealizada.SemMudancas;
        }

        // The cancel flag is cleared as a new test starts, so a stop left from an earlier test
        // does not end this one.
        cancelTestRequested = false;
        calibrandoRpm = true;
        timeCalibra = DateTime.Now;
        var aviso = await bus.Send(new AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, new(rpmMaximo)), cancellationToken).NoSync();

        // Tests of 10 s or less are refused, because CalculoTempoeRpm waits tempo minus 10 s and
        // then samples for the last 10. Example: tempo 30 waits 20 s and then samples for 10.
        if (aviso != Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados.AvisosControladorMotorEletrico.TODOSOSAVISOSDEUSUARIO || tempo <= new Second(10))
        {
            calibrandoRpm = false;
            // The motor was already sent the test rpm, so it is stopped again.
            await StopMotorEletrico(controlador, sessao, cancellationToken).NoSync();
            return AlteracaoRealizada.SemMudancas;
        }

        // Awaited here, so the reply comes only after the wait, the sampling and the parameter
        // save have finished. A limit that could not be saved is no change.
        if (await CalculoTempoeRpm(controlador, tempo, sessao, cancellationToken).NoSync())
            return AlteracaoRealizada.SemMudancas;

        // This is also reached when the test was cancelled, since CalculoTempoeRpm returns false
        // in that case.
        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// Dose calibration by weight: runs the section's motor at rpmTeste for the number of turns
    /// that should deliver peso. As in ComandoControladorFertilPesoAlterado, calibrandoDose is left
    /// set past the controller check, for the status handler to clear.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorVolumeAlterado(int secao, float peso, float rpmTeste, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        if (calibrandoDose)
            return AlteracaoRealizada.SemMudancas;

        calibrandoDose = true;
        timeCalibra = DateTime.Now;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
        {
            calibrandoDose = false;
            return new Maquina.Controladores.Modelo.AgregadoControladores.Avisos.ControladorDesligado(Identidade);
        }

        // Turns = weight / product per turn. Example: 5 / 0.5 gives 10 turns. The result is null
        // when the device has no calibration, and not finite when it is zero, and then no command
        // is sent.
        float? voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;
        // The cast to uint drops the fraction. Example: 5 / 0.3 is about 16.7, so 16 turns are
        // sent.
        if (voltas != null && float.IsFinite(voltas.Value))
        {
            var aviso = await bus.Send(new AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente,
                                                                                  new(rpmTeste, (uint)voltas.Value)), cancellationToken).NoSync();
            if (aviso == Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados.AvisosControladorMotorEletrico.TODOSOSAVISOSDEUSUARIO)
                return AlteracaoRealizada.Corretamente;
        }

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Adds quantidadeProduto to the tank level, so a negative amount takes product out. The sum is
    /// computed from a read-only load and written through a second load for saving.
    /// </summary>
    public async Task<DomainEvent> ComandoFertilCapacidadeDoTanqueAlterado(float quantidadeProduto, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
        {
            return new Maquina.Controladores.Modelo.AgregadoControladores.Avisos.ControladorDesligado(Identidade);
        }
        
        // The tank level is kept within 0 and the configured tank capacity, if there is one. A level
        // never set counts as empty.
        var capacidade = (controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 ?? 0) + quantidadeProduto;
        // With no configured capacity, the comparison with null is false and there is no upper
        // cap. Example: a level of 800 plus 300 with capacity 1000 gives 1000, and a level of 100
        // minus 250 gives 0.
        if (capacidade > controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1?.Value)
            capacidade = controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value;
        if (capacidade < 0)
        {
            capacidade = 0;
        }

        // If the controller is gone by the second load, the change is dropped and
        // ControladorDesligado is returned.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new Maquina.Controladores.Modelo.AgregadoControladores.Avisos.ControladorDesligado(Identidade);
        controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 = capacidade;
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// One control pass. After the base class, it updates the tank level from the counted turns.
    /// Then, for each section, it computes the target rpm, checks the belt, speed and rpm alarms,
    /// caps the rpm at the maximum limit and sends a changed rpm to the section's motor. Callers
    /// load the controller for saving and save it afterwards, which also keeps the section
    /// calibration default written below.
    /// </summary>
    protected override async Task Controlando(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (Identidade != controlador.DispositivoControlando.Identidade)
            return;

        await base.Controlando(controlador, cancellationToken).NoSync();

        // Speed in metres per second, used in the rpm formula and against the speed limits.
        var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
        var doseTeorica = controlador.Sensores.DoseTeoricaUm ?? 0;

        bool setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoUm == null || x.Parametros.CalibracaoProdutoUm == 0) || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == 0;

        // Product used since the first turn count seen. Example: counts of 1000 and then 1200 with
        // calib 0.1 give 200 × 0.1 = 20.
        float quantidadeProdutoGasto = quantidadeVoltas - quantidadeInicialVoltas;
        quantidadeProdutoGasto *= calib;
        int timeNewAlarme = (int)(Environment.TickCount64 / 1000);

        // The tank check and deduction wait for the summary-alarm interval after the last tank
        // alarm.
        if (timeNewAlarme - timeSecondAlarmeResumidoQtProduto >= totalTimeSecondAlarmeResumido)
        {
            // The tank alarm compares product used with the whole tank capacity, not with the
            // current level. Because the stamp moves only when this alarm fires, the block,
            // deduction included, runs on every pass until then and pauses for 20 s after each
            // alarm.
            if (controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1 != null)
            {
                if ((controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value - quantidadeProdutoGasto) <= 0)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, quantidadeProdutoGasto, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumidoQtProduto = timeNewAlarme;
                }
            }
            // Only the product used since the last deduction is taken off. A negative amount is
            // treated as zero, so this step never raises the tank level.
            var quantidadeProdutoDesconto = quantidadeProdutoGasto - quantidadeProdutoDescontado;
            // A level that was never set stays null, because subtracting from a null float? gives
            // null.
            controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 = controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 - (quantidadeProdutoDesconto > 0 ? quantidadeProdutoDesconto : 0);
            quantidadeProdutoDescontado = quantidadeProdutoGasto;
        }

        for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];

            float rpm;
            // controlador.Secoes, DispositivoControlando.Secoes and SessaoDeTrabalho.Secoes are
            // all read by the same index i. A switched-off section gets 0 rpm.
            if (!controlador.Secoes[i].Status)
            {
                rpm = 0;
            }
            else
            {
                // A section with no calibration gets 0.1 written into its parameters, and that
                // change is saved with the controller.
                dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm = dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm ?? 0.1f;
                float calibracao = calib != 0.0f ? calib : dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm.Value;
                float largura = (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value;
                // Speed × width is m²/s; × 60 gives per minute; / 10000 gives hectares; × dose
                // gives product per minute; and / product per turn gives turns per minute.
                // Example: dose 200, 2 m/s, 5 m and calibration 0.1 give 200 × 2 × 5 × 60 / 1000 =
                // 120 rpm.
                rpm = doseTeorica * velocidade * largura * 60 / (calibracao * 10000);
            }

            int timeNewComandoMotor = (int)(Environment.TickCount64 / 1000);

            float diferencaNeg = rpm - 1;
            float diferencaPos = rpm + 1;

            // The belt-stopped window is shared by all sections. Its stamp moves whenever the
            // controller is on with a nonzero target, whether or not the alarm fires. The
            // conditions do not depend on the section, so in any pass they can be met only at
            // index 0.
            if (timeNewAlarme - timeSecondAlarmeEsteiraParada >= totalTimeSecondAlarme)
            {
                if (controlador.Sensores.DoseRealUm != null && controlador.Sensores.DoseTeoricaUm != null)
                {
                    if (controlador.Sensores.DoseTeoricaUm != 0 && controlador.Status)
                    {
                        if (controlador.Sensores.DoseRealUm < 1)
                            await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, controlador.Sensores.DoseRealUm.Value, (byte)i, controlador, false, cancellationToken).NoSync();
                        timeSecondAlarmeEsteiraParada = timeNewAlarme;
                    }
                }
            }

            // Rpm over RpmLimiteMaximoP1 or speed over VelocidadeMaxima raises the same alarm with
            // the uncapped rpm. Both share one stamp, so the first section that fires closes the
            // window for the rest of the pass.
            if (timeNewAlarme - timeSecondAlarmeVelocidadeMaxima >= totalTimeSecondAlarme)
            {
                if (controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 != null)
                {
                    // Over the maximum rpm, the alarm fires. The commanded rpm is held below the
                    // limit after this block, whether the alarm window is open or not.
                    if (rpm > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMaxima, rpm, (byte)i, controlador, false, cancellationToken).NoSync();
                        timeSecondAlarmeVelocidadeMaxima = timeNewAlarme;
                    }
                }
                if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima != null)
                {
                    if (velocidade > controlador.DispositivoControlando.Parametros.VelocidadeMaxima.Value.Value)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMaxima, rpm, (byte)i, controlador, false, cancellationToken).NoSync();
                        timeSecondAlarmeVelocidadeMaxima = timeNewAlarme;
                    }
                }
            }

            // Over the maximum rpm, the commanded rpm is held at 95% of the limit. Example: a limit
            // of 100 gives 95. Limits of 1 or less are not applied.
            if (rpm > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 && controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1.Value > 1)
                rpm = controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1.Value * 0.95f;

            // The minimum checks see the capped rpm and need the controller on. A switched-off
            // section's 0 rpm falls below any positive minimum while the controller is on.
            if (timeNewAlarme - timeSecondAlarmeVelocidadeMinima >= totalTimeSecondAlarme)
            {
                if (controlador.DispositivoControlando.Parametros.RpmLimiteMinimoP1 != null)
                {
                    if (rpm < controlador.DispositivoControlando.Parametros.RpmLimiteMinimoP1 && controlador.Status)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMinima, rpm, (byte)i, controlador, false, cancellationToken).NoSync();
                        timeSecondAlarmeVelocidadeMinima = timeNewAlarme;
                    }
                }
                if (controlador.DispositivoControlando.Parametros.VelocidadeMinima != null)
                {
                    if (velocidade < controlador.DispositivoControlando.Parametros.VelocidadeMinima.Value.Value && controlador.Status)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMinima, rpm, (byte)i, controlador, false, cancellationToken).NoSync();
                        timeSecondAlarmeVelocidadeMinima = timeNewAlarme;
                    }
                }
            }

            // A command is sent only when the rpm differs from the last one sent to this section and
            // more than 1 s has passed. Because the timer is shared, at most one section is
            // commanded per second.
            if (rpmTeoricoSecoes.GetValueOrDefault(i) != rpm && (timeNewComandoMotor - timeSecondVerComandoMotor) > 1)
            {
                // The stamp moves even when the section has no motor component and nothing is
                // sent. A section not yet in rpmTeoricoSecoes reads as 0, so a section whose first
                // rpm is 0 gets no command until its rpm changes.
                timeSecondVerComandoMotor = timeNewComandoMotor;
                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
                {
                    // rpmTeorico keeps the last rpm sent to any section; the motor-stopped alarm
                    // requires it to be above 0.
                    rpmTeorico = rpmTeoricoSecoes[i] = rpm;
                    await bus.Send(new AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente,
                                                                                         new(rpm)), cancellationToken).NoSync();
                }
            }
        }
    }

    private async Task<bool> CalculoTempoeRpm(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, Second tempo, int sessao, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return false;

        var  sw = new System.Diagnostics.Stopwatch();
        sw.Start();

        int tempoCaptura = 10;
        // Example: tempo 30 s gives 20 s, that is 20000 ms, of waiting before sampling.
        Millisecond tempoInitRpm = new Second(tempo.Value - tempoCaptura).ToMillisecond();

        // The wait polls cancelTestRequested on every pass without awaiting. A cancel returns
        // without stopping the motor, because the stop branch of ComandoControladorRpmTestAlterado
        // sends that command itself.
        while (sw.Elapsed.TotalMilliseconds <= tempoInitRpm.Value)
        {
            if (cancelTestRequested)
            {
                calibrandoRpm = false;
                return false;
            }
        }

        float somaTotalRpm = 0;
        int captura = 0;
        sw.Restart();
        do
        {
            // A reading is taken each time the elapsed seconds pass the number of readings so far,
            // giving one near 0 s and about one per second after that. The cancel flag is checked
            // only on passes that take no reading.
            if (sw.Elapsed.TotalSeconds > captura)
            {
                var valorRpm = await bus.Send(new ObterControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, false, false), cancellationToken).NoSync();
                if (valorRpm.TryGetValue(out var controladorMotor, out var _))
                {
                    float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;
                    somaTotalRpm += rpmAtual;
                    captura++;
                }
                else
                {
                    // A failed rpm read ends the test with an exception, after the motor is stopped
                    // and the control loop released.
                    calibrandoRpm = false;
                    await StopMotorEletrico(controlador, sessao, cancellationToken).NoSync();
                    throw new Exception("Erro obtendo controlador motor eletrico");
                }
            }
            else if (cancelTestRequested)
            {
                calibrandoRpm = false;
                return false;
            }
        }
        while (sw.Elapsed.TotalSeconds <= tempoCaptura);

        // Example: eleven readings summing 1100 give a mean of 100, which is stored as the limit,
        // and Controlando then commands at most 95.
        float mediaRpm = somaTotalRpm / captura;

        // The motor is stopped before the parameter save, so it does not keep running if the save
        // fails.
        await StopMotorEletrico(controlador, sessao, cancellationToken).NoSync();

        var dispControlando = await RepositorioDispositivoControlandoFertil.Obter(bus, Identidade.IdentidadeDispositivo, Identidade, cancellationToken).NoSync();
        if (dispControlando.TryGetValue(out var dispositivoControlando, out var _))
        {
            // The device is reloaded through the repository, and only RpmLimiteMaximoP1 is changed
            // before it is saved back.
            dispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;
            var alterar = await RepositorioDispositivoControlandoFertil.Alterar(bus, Identidade.IdentidadeDispositivo, dispositivoControlando, cancellationToken).NoSync();
            if (alterar != Maquina.Mensagens.ModuloControlador.DispositivosControlando.AvisosDispositivoControlando.TODOSOSAVISOSDEUSUARIO)
            {
                calibrandoRpm = false;
                return true;
            }
        }
        else
        {
            calibrandoRpm = false;
            return true;
        }

        calibrandoRpm = false;
        return false;
    }

    private async Task StopMotorEletrico(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, int sessao, CancellationToken cancellationToken)
    {
        var aviso = await bus.Send(new AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente,
                                                                              new(-1)), cancellationToken).NoSync();
        if (aviso == Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados.AvisosControladorMotorEletrico.TODOSOSAVISOSDEUSUARIO)
        {
            await bus.Send(new AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente,
                                                                                   new(0)), cancellationToken).NoSync();
        }
    }

    /// <summary>
    /// Handles a parameter change for this device. It reloads the device, copies its parameters
    /// into the stored controller, pushes changed motor settings to each section's motor, refreshes
    /// calib and saves. Notifications without parameters are ignored.
    /// </summary>
    private async Task EventoDispositivoControlandoAlterado(Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos.DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null || Identidade != notification.DispositivoControlando.Identidade)
            return;

        if (notification.DispositivoControlando.ColecaoParametros.Count == 0)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        if (controlador.DispositivoControlando.Parametros.ListarParametros().ToList() != notification.DispositivoControlando.ColecaoParametros.ToList())
        {
            if (notification.DispositivoControlando.ColecaoParametros.Count > 0)
            {
                var consultaDispositivoControlando = await RepositorioDispositivoControlandoFertil.Obter(bus, Identidade.IdentidadeDispositivo, Identidade, cancellationToken).NoSync();
                if (consultaDispositivoControlando.TryGetValue(out var newDispositivoControlando, out var _))
                {
                    // The parameters come from the repository's copy of the device, not from the
                    // notification.
                    controlador.DispositivoControlando.Parametros.SubstituirValores([.. newDispositivoControlando.Parametros.ListarParametros()]);
                    // Motor settings are pushed before the controller is saved, so an exception
                    // there skips the save.
                    await TaskAlterarConfiguracaoControladorMotor(controlador.DispositivoControlando).NoSync();
                }
            }
        }

        // calib follows the device calibration only when it is set; a cleared calibration leaves
        // the previous calib in use.
        if (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm != calib && controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm != null) 
            calib = controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0.1f;

        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// For each section with a motor, reads the motor's configuration and copies in whichever
    /// differ of pulses per turn, initial opening as PotenciaInicial, maximum opening as
    /// PotenciaMaxima and sensitivity as Proporcional. One configure command per motor is sent, and
    /// only when something changed. Null parameters leave the motor's value as it is.
    /// </summary>
    private async Task TaskAlterarConfiguracaoControladorMotor(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando)
    {
        if (!(dispositivoControlando.Secoes.Count > 0))
            return;

        foreach (var item in dispositivoControlando.Secoes)
        {
            if (item.ComponenteTeorico0 != null && item.ComponenteTeorico0.IdentidadeComponente != null)
            {
                var obter = await bus.Send(new ObterControladorMotorEletrico(Identidade.IdentidadeDispositivo, item.ComponenteTeorico0.IdentidadeComponente, true, true)).WithSync();
                if (obter.TryGetValue(out var controladorMotor, out var _))
                {
                    bool configurarMotor = false;
                    if (dispositivoControlando.Parametros.QuantidadePulsosPorVoltaP1 != null && controladorMotor.Configuracao.PulsosPorVolta != dispositivoControlando.Parametros.QuantidadePulsosPorVoltaP1)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.PulsosPorVolta = dispositivoControlando.Parametros.QuantidadePulsosPorVoltaP1.Value;
                    }
                    if (dispositivoControlando.Parametros.AberturaInicialValvulaP1 != null && controladorMotor.Configuracao.PotenciaInicial != dispositivoControlando.Parametros.AberturaInicialValvulaP1)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.PotenciaInicial = dispositivoControlando.Parametros.AberturaInicialValvulaP1.Value;
                    }
                    if (dispositivoControlando.Parametros.AberturaMaximaDaValvulaP1 != null && controladorMotor.Configuracao.PotenciaMaxima != dispositivoControlando.Parametros.AberturaMaximaDaValvulaP1)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.PotenciaMaxima = dispositivoControlando.Parametros.AberturaMaximaDaValvulaP1.Value;
                    }
                    // Proporcional is compared with a 0.001 tolerance, so smaller floating-point
                    // differences do not trigger a reconfiguration.
                    if (dispositivoControlando.Parametros.NivelSensibilidadeValvulaP1 != null && Math.Abs(controladorMotor.Configuracao.Proporcional - dispositivoControlando.Parametros.NivelSensibilidadeValvulaP1.Value.Value) > 0.001)
                    {
                        configurarMotor = true;
                        controladorMotor.Configuracao.Proporcional = dispositivoControlando.Parametros.NivelSensibilidadeValvulaP1.Value.Value;
                    }
                    if (configurarMotor == true)
                    {
                        await bus.Send(new ConfigurarControladorMotorEletrico(Identidade.IdentidadeDispositivo, item.ComponenteTeorico0.IdentidadeComponente,
                                                     controladorMotor.Configuracao)).WithSync();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles a motor status report. It matches the motor to a section and ends a dose calibration
    /// once the motor stops. Otherwise, at most once per second, it updates real rpm, turn counts,
    /// real dose and dose error, and raises the current, valve, motor-stopped and coil alarms
    /// before saving.
    /// </summary>
    private async Task EventoStatusControladorMotorEletricoAlterado(Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Eventos.StatusControladorMotorEletricoAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null)
            return;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        // A read-only load finds the section driven by the reporting motor, and reports from
        // motors of no section are ignored. If several sections share the component, the last one
        // wins.
        var dispositivoControlandoSecao = controlador.DispositivoControlando.Secoes.Where(x => x.ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente).LastOrDefault();
        if (dispositivoControlandoSecao.IsNull())
        {
            return;
        }

        // During a dose calibration that is not an rpm test, reports only decide when it ends: rpm
        // under 1 and more than 5 s since timeCalibra. The 5 s wait means reports of a still-idle
        // motor right after the command do not clear the flag.
        if (calibrandoDose && !calibrandoRpm)
        {
            if (notification.StatusControladorMotorEletrico.RotacoesPorMinuto < 1 && (DateTime.Now - timeCalibra).TotalSeconds > 5)
                calibrandoDose = false;
            return;
        }

        int timeNew = (int)(Environment.TickCount64 / 1000);
        // One stamp covers all motors, so once a report is processed, reports from any motor in
        // the same whole second are dropped.
        if ((timeNew - timeSecondVer) < 1)
            return;

        timeSecondVer = timeNew;

        // Reloaded for saving. RpmRealUm is the controller-level value and takes the rpm of
        // whichever motor reported last.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

        controlador.Sensores.RpmRealUm = notification.StatusControladorMotorEletrico.RotacoesPorMinuto;

        // A zero total is skipped, and the first nonzero total becomes the baseline for product
        // used.
        if (notification.StatusControladorMotorEletrico.TotalDeVoltas != 0)
        {
            if (quantidadeInicialVoltas == 0)
            {
                quantidadeInicialVoltas = notification.StatusControladorMotorEletrico.TotalDeVoltas;
            }

            quantidadeVoltas = notification.StatusControladorMotorEletrico.TotalDeVoltas;
        }

        int timeNewAlarme = (int)(Environment.TickCount64 / 1000);

        // Current outside the sensor's Amper range raises the instability alarm; current under the
        // minimum counts only while a dose is targeted.
        if (timeNewAlarme - timeSecondAlarmeResumidoInstabilidade >= totalTimeSecondAlarmeResumido)
        {
            if (controlador.DispositivoAplicando.MetasSensor.Amper != null)
            {
                if (notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Ampere > controlador.DispositivoAplicando.MetasSensor.Amper.Maximo ||
                   (notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Ampere < controlador.DispositivoAplicando.MetasSensor.Amper.Minimo && controlador.Sensores.DoseTeoricaUm > 0))
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.InstabilidadeNaCorrete, controlador.DispositivoAplicando.MetasSensor.Amper.Maximo, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumidoInstabilidade = timeNewAlarme;
                }
            }
        }

        if (timeNewAlarme - timeSecondAlarmeResumidoValvulaSuja >= totalTimeSecondAlarmeResumido)
        {
            // Dirty valve: the controller is off or the commanded dose is 0, yet the motor turns
            // at over 1 rpm with current and power under 1.
            if ((!controlador.Status || controlador.Comando.Comando.DoseProduto1 == 0) && notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Ampere < 1 && notification.StatusControladorMotorEletrico.RotacoesPorMinuto > 1 && notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Potencia < 1)
            {
                await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.ValvulaSuja, notification.StatusControladorMotorEletrico.RotacoesPorMinuto, controlador, false, cancellationToken).NoSync();
                timeSecondAlarmeResumidoValvulaSuja = timeNewAlarme;
            }
        }

        if (timeNewAlarme - timeSecondAlarmeMotorParado >= totalTimeSecondAlarme)
        {
            // Motor stopped: the controller is on, the last commanded rpm is above 0, current is
            // above 0.1 and power is above the averaged minimum, yet the motor turns under 1 rpm.
            // It is raised through the summary service under the EsteiraParada identity, with its
            // own 10 s stamp.
            if (controlador.Status && rpmTeorico > 0 && notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Ampere > 0.1f && notification.StatusControladorMotorEletrico.RotacoesPorMinuto < 1 && notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Potencia > potenciaMin)
            {
                await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, notification.StatusControladorMotorEletrico.RotacoesPorMinuto, controlador, false, cancellationToken).NoSync();
                timeSecondAlarmeMotorParado = timeNewAlarme;
            }
        }

        if (timeNewAlarme - timeSecondAlarmeBobinaMotorDesconectado >= totalTimeSecondAlarmeResumido)
        {
            // Coil disconnected: current and rpm are under 1 while output power is approximately
            // the averaged maximum, as judged by ApproximatelyEquals with argument 2.
            if (notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Ampere < 1 && notification.StatusControladorMotorEletrico.RotacoesPorMinuto < 1 && notification.StatusControladorMotorEletrico.StatusSaidaTransistor.Potencia.ApproximatelyEquals(potenciaMax, 2))
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.BobinaMotorDesconectado, notification.StatusControladorMotorEletrico.RotacoesPorMinuto, 0, controlador, false, cancellationToken).NoSync();
                timeSecondAlarmeBobinaMotorDesconectado = timeNewAlarme;
            }
        }

        if (controlador.Status)
        {
            uint quantidadeDeVoltas = notification.StatusControladorMotorEletrico.TotalDeVoltas;
            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {
                // Real dose inverts the rpm formula of Controlando, here with the device
                // calibration and the overall width. Example: 120 rpm, calibration 0.1, 2 m/s and
                // 5 m give 120 × 0.1 × 10000 / (2 × 5 × 60) = 200.
                controlador.Sensores.DoseRealUm = notification.StatusControladorMotorEletrico.RotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0.1f) * 10000 /
                                                  (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60);

                // Error as a percentage of the target. Example: a real dose of 210 against a
                // target of 200 gives 5. A null target leaves it null.
                controlador.Sensores.ErroDaDoseUm = (controlador.Sensores.DoseRealUm - controlador.Sensores.DoseTeoricaUm) / controlador.Sensores.DoseTeoricaUm * 100;
            }

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];

                // Only the section driven by the reporting motor is updated, and the loop ends at
                // the first match.
                if (dispositivoControlandoSecoes.ComponenteTeorico0.IdentidadeComponente != notification.IdentidadeComponente)
                    continue;

                controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;
                controlador.Secoes[i].Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

                // With zero speed, the target and speed are recorded, but the real dose and error
                // keep their previous values.
                if (controlador.StatusPosicao.Velocidade == KilometrePerHour.Zero)
                    break;

                // The calibration the rpm was computed with: the device-level calib, and the section
                // value only when calib is zero.
                float? calibracao = calib != 0.0f ? calib : dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm;

                // The same inversion, using the section's width and the calibration Controlando
                // used. If calib is zero and the section has no calibration, the result is null.
                controlador.Secoes[i].Sensores.DoseRealUm = notification.StatusControladorMotorEletrico.RotacoesPorMinuto * calibracao * 10000 /
                                                    (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);

                controlador.Secoes[i].Sensores.ErroDaDoseUm = (controlador.Secoes[i].Sensores.DoseRealUm - controlador.Secoes[i].Sensores.DoseTeoricaUm) / controlador.Secoes[i].Sensores.DoseTeoricaUm * 100;

                break;
            }
        }

        // Saved on every path past the throttle, whether or not any alarm fired.
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }
}
