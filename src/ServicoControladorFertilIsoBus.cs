/*
 * Drives a fertilizer controller on an ISOBUS board. When the command, position or section status
 * changes, it works out a motor speed for each section from the dose, the ground speed, the
 * section width and the product calibration, and sends that speed over the bus. Handlers for motor
 * status, depth sensor and fertilizer tube sensor events update the real dose, the dose error and
 * the product used. The same handlers raise alarms, throttled by position time. Inicializado must
 * run first to register those handlers, and Finalizado sends a last round of commands before it
 * disposes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Infraestrutura.Extensions;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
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
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// Fertilizer service for the ISOBUS board. It keeps per-instance state between events: the event
/// subscriptions, the last position, the cached UTM zone and the timestamps that throttle alarms.
/// The controller itself is loaded from the repository on every call.
/// </summary>
public class ServicoControladorFertilIsoBus : ServicoControladorEspecificoFertilBase
{
    /// <summary>
    /// Used both to send motor commands and queries and to register the event handlers in
    /// Inicializado.
    /// </summary>
    private readonly Bus bus;
    /// <summary>
    /// Provides the repository, through Restaurar for reads and ObterParaSalvar/Salvar for changes,
    /// and AlterarParametros, which the rpm test uses.
    /// </summary>
    private readonly ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador;
    /// <summary>
    /// Last position time at which a simulated alarm was created; it gates TaskGerarAlarmeSimulado
    /// to one alarm per 40 seconds.
    /// </summary>
    private SolribexEpochDateTime alarmeSimulado = SolribexEpochDateTime.Now;
    /// <summary>
    /// Same gate for simulated summary alarms, with a 25-second window.
    /// </summary>
    private SolribexEpochDateTime alarmeResumidoSimulado = SolribexEpochDateTime.Now;
    /// <summary>
    /// Position time of the last per-section alarm. It starts at construction time, so no alarm can
    /// fire until the position clock is more than 10 seconds past that moment.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarme = SolribexEpochDateTime.Now;
    /// <summary>
    /// Position time of the last summary alarm; it starts at construction time in the same way.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarmeResumido = SolribexEpochDateTime.Now;
    /// <summary>
    /// Window in seconds for per-section alarms, compared with the position time difference in
    /// TaskGerarAlarme.
    /// </summary>
    private float totalTimeSecondAlarme = 10.0f;
    /// <summary>
    /// Window in seconds for summary alarms, used by TaskGerarAlarmeResumido.
    /// </summary>
    private float totalTimeSecondAlarmeResumido = 20.0f;
    /// <summary>
    /// Holds the three handler registrations made by the latest Inicializado. Disposing it ends
    /// those subscriptions.
    /// </summary>
    private DisposableContainer disposable;

    /// <summary>
    /// Position seen at the last position change while the controller was active. It is null until
    /// the first such change.
    /// </summary>
    private Position2D? lastPosition;

    /// <summary>
    /// UTM zone copied from the controller whenever the controller reports one that differs.
    /// </summary>
    private UtmZone zone;
    /// <summary>
    /// Builds the controller type identity from the Fertil application and the PlacaIsoBus type. It
    /// passes the shared repository and both alarm services to the base, and the base exposes them
    /// as ServicoApontamentoAlarme and ServicoApontamentoAlarmeResumido.
    /// </summary>
    public ServicoControladorFertilIsoBus(
        Bus bus,
        ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador,
        ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme,
        ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido)
        : base(bus, new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte)EnumFertilTipoControlador.PlacaIsoBus), servicoControlador.Repositorio, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido)
    {
        this.bus = bus;
        this.servicoControlador = servicoControlador;
    }


    /// <summary>
    /// Ends the event subscriptions before base cleanup. If Inicializado never ran, disposable is
    /// null and only the base is disposed.
    /// </summary>
    public override void Dispose()
    {
        disposable?.Dispose();

        base.Dispose();
    }

    public override async Task Inicializado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Base initialisation runs before any handler is registered, so events cannot reach this
        // service before the base is ready.
        await base.Inicializado(ctrl, cancellationToken).NoSync();

        // The new registrations are collected in a separate container and swapped in only at the
        // end. A repeated Inicializado therefore disposes the earlier handlers and leaves exactly
        // one set active.
        var disposableContainer = new DisposableContainer();

        // Motor status events update rpm, dose, product quantity and alarms.
        disposableContainer.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(
                                 new TransientEventMessageHandler<StatusControladorMotorAlterado>(
                                     EventoStatusControladorMotorAlterado)));

        // Depth sensor events only feed the summary depth alarms.
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorProfundidadeAlterado>(
                                 new TransientEventMessageHandler<StatusSensorProfundidadeAlterado>(
                                     EventoStatusSensorProfundidadeAlterado)));

        // Fertilizer tube sensor events only feed the per-section tube alarm.
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorAduboAlterado>(
                                 new TransientEventMessageHandler<StatusSensorAduboAlterado>(
                                     EventoStatusSensorAduboAlterado)));

        // Releases any subscriptions from an earlier initialisation before the field is replaced.
        disposable?.Dispose();

        disposable = disposableContainer;
    }

    public override async Task Finalizado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Recomputes and sends the section motor commands one last time, then stops handling
        // events. Dispose comes second, so the handlers stay registered until the final commands
        // have been sent.
        await Controlando(ctrl, cancellationToken).NoSync();
        Dispose();
    }

    /// <summary>
    /// A new command can carry a new dose, so every section's motor speed is recomputed.
    /// </summary>
    public override async Task TrocouComando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }
    /// <summary>
    /// Handles a position change for this device only. It loads the controller for saving, keeps
    /// the zone in sync, adds the distance stepped while active, remembers the position, recomputes
    /// the motor speeds and saves. Controlando runs on the instance being saved, so the dose it
    /// stores on the sensors is persisted with the distance.
    /// </summary>
    public override async Task TrocouPosicao(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade) return;

        // ObterParaSalvar is used instead of Restaurar because this instance is changed and saved
        // at the end of the method.
        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

        if (controlador == null) return;

        // The cached zone is only replaced by a non-null zone from the controller; a null zone
        // keeps the previous value.
        if (controlador.Zona != null && zone != controlador.Zona)
        {
            zone = controlador.Zona;
        }
        var comparaDose1 = false;

        // Distance is only accumulated, and the last position only updated, while the controller
        // status is on.
        if (controlador.Status)
        {
            if (lastPosition.HasValue && comparaDose1)
            {
                // Calculo Indicador
                var indicadorFertil = controlador.SessaoDeTrabalho.ValorIndicador;

                var distanciaTrabalhada = indicadorFertil.DistanciaTrabalhada;

                var distanciaExtensao = distanciaTrabalhada ?? Kilometre.Zero;

                if (distanciaTrabalhada == null)
                {
                    indicadorFertil.DistanciaTrabalhada = distanciaExtensao;
                }


                var distanciaDoTrabalho = lastPosition.Value.ToUtm().ToMetrePoint().Distance(controlador.StatusPosicao.Posicao.ToUtm().ToMetrePoint());

                var distancia = controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada;

                controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = distancia.Value + new Kilometre(distanciaDoTrabalho / 1000);
            }

            // The step of this fix is worked distance while the controller is active.
            controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada.Value + controlador.StatusPosicao.Distancia.ToKilometre();

            // Kept so that the next position change has a previous point.
            lastPosition = controlador.StatusPosicao.Posicao;
        }


        // Commands are sent before saving, and both use the same controller instance.
        await Controlando(controlador, cancellationToken).NoSync();
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// Opening or closing a section changes which sections get a non-zero speed, so the commands
    /// are recomputed. The section argument itself is not read here.
    /// </summary>
    public override async Task TrocouStatus(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico.LocalControlador secao, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    /// <summary>
    /// Sends one section's motor a given rpm and a number of turns to run. The result is
    /// ControladorDesligado when the controller cannot be restored, Corretamente when the motor
    /// answers with no warning, and SemMudancas when there is no identity or the motor returns any
    /// warning.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(int sessao, float rpm, int quantidadeDeVoltas, CancellationToken cancellationToken)
    {
        if (Identidade == null) return AlteracaoRealizada.SemMudancas;
        // Restaurar is enough here because nothing is saved.
        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(Identidade);
        // The section is picked by index in the device's section list, and its ComponenteTeorico0
        // is the motor that receives the command.
        var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpm, (uint)quantidadeDeVoltas)), cancellationToken).NoSync();
        if (aviso == AvisosControladorMotor.Nenhum) return AlteracaoRealizada.Corretamente;
        return AlteracaoRealizada.SemMudancas;
    }
    /// <summary>
    /// Accuracy test for the maximum rpm. Every section motor is commanded to rpmMaximo for 6000
    /// turns. After 3 seconds the actual rpm of each motor is read, and the mean is stored as
    /// RpmLimiteMaximoP1. That limit is the one TaskGerarAlarmeResumido compares against for the
    /// maximum rpm alarm.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorRpmTestAlterado(float rpmMaximo, EnumProduto enumProduto, CancellationToken cancellationToken)
    {
        if (Identidade == null) return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(Identidade);



        // Stops at the first motor that returns a warning and reports SemMudancas. Sections before
        // it keep the test command already sent.
        for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            // Alterar o RPM para teste de acurácia

            var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmMaximo, 6000)), cancellationToken).NoSync();
            if (aviso != AvisosControladorMotor.Nenhum) return AlteracaoRealizada.SemMudancas;
        }


        // Gives the motors time to reach the test speed before they are read. Cancelling the token
        // ends the wait with a cancellation exception.
        await Task.Delay(3000, cancellationToken);

        // Running sum and count of the motors that answered, used for the mean below.
        float somaTotalRpm = 0;
        int secoesLidas = 0;

        for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            var valorRpm = await bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, false, false), cancellationToken).NoSync();
            // Only motors whose query succeeds count towards the mean. For example, readings of
            // 300, 320 and 310 rpm give 930 / 3 = 310.
            if (valorRpm.TryGetValue(out ControladorMotor? controladorMotor, out _))
            {
                float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;
                somaTotalRpm += rpmAtual;
                secoesLidas++;
            }
        }

        // Calcula a média das seções lidas
        float mediaRpm = somaTotalRpm / secoesLidas;


        // Reloaded for saving because the earlier instance came from Restaurar and the motors have
        // run in between.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(Identidade);

        // The measured mean becomes the machine's maximum rpm limit.
        controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;

        // Parameters are changed through the controller service with fixed values: 10 minutes, 5
        // seconds, false, 0 metres and 0 milliseconds.
        await servicoControlador.AlterarParametros(Identidade, new Minute(10f), new Second(5), false, new Metre(0), new Millisecond(0), cancellationToken).WithSync();

        // Saves the instance that holds the new limit.
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        return AlteracaoRealizada.Corretamente;
    }
    /// <summary>
    /// Runs one section's motor at a test rpm for as many turns as the given weight needs under the
    /// machine calibration. Like the other command methods, it returns Corretamente only when the
    /// motor answers with no warning.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorVolumeAlterado(int secao, float peso, float rpmTeste, EnumProduto enumProduto, CancellationToken cancellationToken)
    {
        if (Identidade == null) return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(Identidade);

        // Turns needed for a given weight: weight / amount per turn. Weight 10 with calibration
        // 0.5 gives 20 turns. A null calibration yields null, a zero one a value that is not
        // finite, and nothing is sent.
        var voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;

        // Checks both null and finite, so a missing or zero calibration leads to SemMudancas
        // without any command being sent.
        if (voltas.HasValue && float.IsFinite(voltas.Value))
        {
            // The turn count is truncated by the cast, so 20.7 turns becomes 20.
            var aviso = await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmTeste, (uint)voltas.Value)), cancellationToken).NoSync();
            if (aviso == AvisosControladorMotor.Nenhum) return AlteracaoRealizada.Corretamente;
        }

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Computes and sends each section's motor speed for this device. It returns at once for
    /// another device's controller. The base runs first.
    /// </summary>
    protected override async Task Controlando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (Identidade != controlador.DispositivoControlando.Identidade) return;

        await base.Controlando(controlador, cancellationToken).NoSync();

        // Calculo de RPM
        var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
        // The dose used for this call's rpm is the value already on the sensors. Next, the
        // command's dose is written there and is used on the following call. A missing value
        // counts as zero, which gives zero rpm.
        var doseTeorica = controlador.Sensores.DoseTeoricaUm ?? default;

        controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

        // True only when the machine calibration is missing or zero and at least one section also
        // lacks one. In that case every section is commanded to 0 rpm, because no divisor can be
        // chosen for it.
        var setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => (x.Parametros.CalibracaoProdutoUm ?? 0) == 0) &&
                              (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0) == 0;

        for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
            // rpm = dose × speed × width × 60 / (calibration × 10000). Speed × width × 60 is the
            // area covered per minute in square metres. Example: dose 200, 2 m/s, 5 m width and
            // calibration 0.5 give 200 × 2 × 5 × 60 / 5000 = 24 rpm. The machine calibration is
            // used, or the section's when the machine has none. A closed section gets 0.
            var rpm = controlador.Secoes[i].Status && !setRpmToZero
                  ? doseTeorica * velocidade * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60.0f /
                    (((controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0) == 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm.Value) * 10000) : 0f;

            // Sends a command only when the computed value differs from the speed this section's
            // motor last reported and the section has a motor component.
            if (rpm != controlador.Secoes[i].Sensores.RpmRealUm && controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
                await bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpm)), cancellationToken).NoSync();
        }
    }

    /// <summary>
    /// Handles a motor status report. It updates the machine rpm and the product used, checks the
    /// tank and rpm summary alarms, and computes the machine dose and error. It then updates the
    /// sensors of the section that owns the reporting motor and raises its alarms, and saves.
    /// Without a tank capacity parameter the controller is saved unchanged and nothing else
    /// happens.
    /// </summary>
    private async Task EventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null) return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return;

        if (!controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.HasValue)
        {
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
            return;
        }

        // The machine-level real rpm always takes the latest report, from whichever section motor
        // sent it.
        controlador.Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;


        // Quantities, doses, alarms and saving only happen while the controller is active.
        if (controlador.Status)
        {
            // The turns in this report times the product per turn are added to the product used.
            // If the calibration is null, the nullable sum becomes null.
            var quantidadeDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;
            controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 +=
                quantidadeDeVoltas * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;



            // Remaining product is tank capacity minus the quantity in the controller's indicator,
            // with a missing quantity counted as zero. For example, 1000 − 920 leaves 80.
            var capacidadeTanque = controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value -
                                    controlador.Indicador.QuantidadeProduto1.GetValueOrDefault();


            // The tank and rpm summary alarms are checked on every active motor report. The depth
            // and speed checks are left null here.
            await TaskGerarAlarmeResumido(controlador, cancellationToken,
                                              capacidadeTanque,
                                              notification.StatusControladorMotor.RotacoesPorMinuto,
                                              null,
                                              null).NoSync();

            // Keeps the theoretical dose in step with the current command before the error is
            // computed from it.
            controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

            // Dose and error are only computed when moving, because the speed is a divisor.
            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {

                // This inverts the rpm formula using the machine width and calibration. 24 rpm ×
                // 0.5 × 10000 / (2 m/s × 5 m × 60) gives back 200. The error is a percentage of
                // the theoretical dose: a real dose of 210 against 200 gives +5.
                controlador.Sensores.DoseRealUm = ((notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm * 10000) / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60));
                controlador.Sensores.ErroDaDoseUm = ((controlador.Sensores.DoseRealUm - controlador.Sensores.DoseTeoricaUm) / controlador.Sensores.DoseTeoricaUm) * 100;

            }

            // Finds the section whose motor sent this report. Only the first match is updated,
            // because the loop breaks after it.
            for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                if (dispositivoControlandoSecoes.ComponenteTeorico0.IdentidadeComponente !=
                    notification.IdentidadeComponente) continue;

                controlador.Secoes[i].Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;
                // The section copies the machine's ground speed, since all sections move together.
                controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;
                controlador.Secoes[i].Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

                if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
                {

                    // Same dose formula as above, using the section's width and the calibration
                    // the rpm was computed with: the machine one, or the section's when the
                    // machine has none.
                    controlador.Secoes[i].Sensores.DoseRealUm = (notification.StatusControladorMotor.RotacoesPorMinuto * ((controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0) == 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm) * 10000) / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);
                    controlador.Secoes[i].Sensores.ErroDaDoseUm = ((controlador.Secoes[i].Sensores.DoseRealUm - controlador.Secoes[i].Sensores.DoseTeoricaUm) / controlador.Secoes[i].Sensores.DoseTeoricaUm) * 100;

                    // Per-section alarms are only checked while moving. Only the rpm is passed, so
                    // only the stopped-belt alarm can fire from here.
                    await TaskGerarAlarme(controlador, i, null, notification.StatusControladorMotor.RotacoesPorMinuto, null, cancellationToken).NoSync();
                }

                break;
            }

            // Saving happens only inside the active branch.
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        }
    }

    /// <summary>
    /// Raises the per-section alarms for whichever inputs are non-null. The window is tested once
    /// on entry, so one call can raise the tube, stopped-belt and GPS alarms together, and each of
    /// them moves the timestamp to the same position time.
    /// </summary>
    private async Task TaskGerarAlarme(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, int secao, bool? statusSensorAdubo, float? rpm, int? quantidadeSatelites, CancellationToken cancellationToken)
    {
        // Throttles alarm creation: at most one batch per totalTimeSecondAlarme seconds (10) of
        // position time. The timestamp is only reset when an alarm is raised, so alarms that
        // arrive in between are dropped, not queued, and a call that raises nothing closes
        // nothing.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarme).TotalSeconds.Value > totalTimeSecondAlarme)
        {
            // The tube alarm fires only when the tube sensor reports that it is not enabled; an
            // enabled reading raises nothing.
            if (statusSensorAdubo != null)
            {
                if (!statusSensorAdubo.Value)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo, 0, (byte)secao, controlador, true, cancellationToken).NoSync();
                    timeSecondAlarme = controlador.StatusPosicao.Horario;
                }
            }

            // The stopped-belt alarm needs an rpm of exactly zero. Any small non-zero reading does
            // not trigger it.
            if (rpm != null && rpm == 0)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, rpm.Value
                    , (byte)secao, controlador, false, cancellationToken).NoSync();
                timeSecondAlarme = controlador.StatusPosicao.Horario;
            }

            // The GPS alarm fires whenever a satellite count is passed, whatever its value.
            if (quantidadeSatelites != null)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.PerdaSinalGPS, quantidadeSatelites.Value
                    , (byte)secao, controlador, false, cancellationToken).NoSync();
                timeSecondAlarme = controlador.StatusPosicao.Horario;
            }
        }
    }

    /// <summary>
    /// Raises summary alarms for the tank level, rpm, depth and speed values given as non-null
    /// arguments. No summary alarm of any kind is raised while the device has no tank capacity
    /// parameter.
    /// </summary>
    private async Task TaskGerarAlarmeResumido(
    Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador
    , CancellationToken cancellationToken, float? capacidadeTanque = null, float? rotacoesPorMinuto = null, float? sensorDeProfundidade = null, KilometrePerHour? velocidadeAtual = null)
    {
        if (controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1 == null)
        {
            return;
        }

        // Same throttle for summary alarms, with a 20-second window shared by every summary alarm
        // kind and closed only by an alarm.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarmeResumido).TotalSeconds.Value > totalTimeSecondAlarmeResumido)
        {
            if (capacidadeTanque != null)
            {
                // Fires below 10 percent of capacity. With a capacity of 1000 the threshold is
                // 100, so 80 remaining raises the alarm and 100 does not.
                if (capacidadeTanque < controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value * 0.10f)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, capacidadeTanque.Value, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }

            if (rotacoesPorMinuto != null)
            {
                // The limit is the one stored by the rpm test. A reading above it raises the
                // alarm.
                if (rotacoesPorMinuto > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, rotacoesPorMinuto.Value, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }

            if (sensorDeProfundidade != null)
            {
                // The deviation widens both bounds, so the upper threshold is Maximo + Desvio and
                // the lower is Minimo - Desvio.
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

            // Zero speed is ignored, so a stopped machine never raises the minimum-speed alarm.
            if (velocidadeAtual != null && velocidadeAtual != KilometrePerHour.Zero)
            {

                // Above the configured maximum speed.
                if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima < velocidadeAtual)
                {

                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMaxima,
                                            velocidadeAtual.Value.Value, controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
                // Below the configured minimum speed. This is checked independently of the
                // maximum.
                if (controlador.DispositivoControlando.Parametros.VelocidadeMinima > velocidadeAtual)
                {

                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMinima,
                                            velocidadeAtual.Value.Value
                                            , controlador, false, cancellationToken).NoSync();
                    timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
                }
            }


        }
    }

    /// <summary>
    /// Handles a depth reading. Only the device's own depth component, ComponenteTeorico1, is
    /// considered, and it feeds only the depth summary alarm. Restaurar is used because the
    /// controller is not saved, and the throttle timestamp lives on this instance.
    /// </summary>
    private async Task EventoStatusSensorProfundidadeAlterado(StatusSensorProfundidadeAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null) return;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return;

        if (notification.IdentidadeComponente == controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            await TaskGerarAlarmeResumido(controlador, cancellationToken, null, null, notification.StatusSensorProfundidade.Valor).NoSync();
    }
    /// <summary>
    /// Handles a tube sensor change. It raises the tube alarm for the open section whose
    /// ComponenteTeorico1 is the sensor that notified.
    /// </summary>
    private async Task EventoStatusSensorAduboAlterado(StatusSensorAduboAlterado notification, CancellationToken cancellationToken)
    {
        if (Identidade == null) return;

        var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();
        if (controlador == null) return;

        for (var i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
        {
            // Every section is scanned: a closed one, or one whose tube sensor is not the one that
            // notified, is skipped.
            if (!controlador.Secoes[i].Status) continue;

            var dispositivoControlandoSecoe = controlador.DispositivoControlando.Secoes[i];
            if (dispositivoControlandoSecoe.ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
            {
                // The section number passed is the index plus one, so the first section is
                // reported as 1.
                await TaskGerarAlarme(controlador, i + 1, notification.StatusSensorAdubo.EstaHabilitado, null, null, cancellationToken).NoSync();
            }
        }
    }

    /// <summary>
    /// Loads the planned work polygons for this device. The polygons are added to the base's
    /// spatial index, then a new command is applied that keeps the current dose and variable-rate
    /// column with its flag set to true, and the controller is saved. It does nothing when there is
    /// no planning data or the query fails.
    /// </summary>
    private async Task TaskObterTrabalho(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken)
    {
        var info = controlador.TrabalhoPorAplicacao.InformacaoPlanejamento;
        if (info.Data.Length <= 0) return;

        var consultaTrabalho = new ObterInformacaoTrabalho<InformacaoShapePoligono>(identidade.IdentidadeDispositivo, info);

        var resultadoTrabalho = await bus.Send(consultaTrabalho, cancellationToken).NoSync();
        if (!resultadoTrabalho.TryGetValue(out var informacaoTrabalhoObtida, out _)) return;

        // Falls back to the given instance when the repository returns nothing, so the zone and
        // command are still applied to it.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync() ?? controlador;

        zone = controlador.Zona;

        foreach (var poligono in informacaoTrabalhoObtida.Poligonos)
        {
            // Each returned polygon goes into the base's spatial index used for the work area.
            PolygonosListKdTree.AddPoint(poligono);
        }

        var command = new ComandoFertil(controlador.Comando.Comando.DoseProduto1, true, controlador.Comando.Comando.TaxaVariadaColunaP1);
        controlador.Comando.MudarComando(command);
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// Reads one section's motor status and, if the read succeeds, sends it back with the rpm
    /// replaced through the manual command. A failed read does nothing.
    /// </summary>
    private async Task ControladorDeMotorStatusSimulado(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando, float rpm, int sessao, int delayMillisecond = 500)
    {
        var obter = await bus.Send(new ObterControladorMotor(dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, false, false)).NoSync();
        if (obter.TryGetValue(out ControladorMotor? controladorMotor, out _))
            await TaskAlterarStatusControladorMotor(rpm, dispositivoControlando.Identidade.IdentidadeDispositivo, controladorMotor.Status, sessao, delayMillisecond).NoSync();
    }

    private async Task TaskAlterarStatusControladorMotor(float rotacoesPorMinuto, IdentidadeDispositivo identidadeDispositivo
        , StatusControladorMotor status, int sessao, int delayMillisecond = 500)
    {
        // The component id comes from the section index plus a fixed offset, converted to the
        // simulated motor component enumeration.
        var componente = sessao + 52;
        // Only the rpm is changed; every other field of the read status is sent back as it was.
        status.RotacoesPorMinuto = rotacoesPorMinuto;

        var comando = new AlterarControladorMotorManual(identidadeDispositivo, true, (FabricaIdentidadeComponente.ControladorMotorSimulado)(byte)componente, status);

        await bus.Send(comando).NoSync();
        // Waits after sending, 500 ms by default, so repeated calls are spaced out.
        await Task.Delay(delayMillisecond).NoSync();
    }

    /// <summary>
    /// When more than 40 seconds of position time have passed, creates an alarm on section 1. Its
    /// id is a random value from 8 to 15 and its value is the speed plus that id.
    /// </summary>
    private async Task TaskGerarAlarmeSimulado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (controlador.StatusPosicao.Horario.Subtract(alarmeSimulado).TotalSeconds.Value > 40.0f)
        {
            var random = new Random();
            // Random.Next excludes the upper bound, so valor is between 8 and 15 inclusive.
            int valor = random.Next(8, 16);

            await ServicoApontamentoAlarme.Criar(new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte)valor),
                                                 controlador.StatusPosicao.Velocidade.Value + valor
                                                 , 1, controlador, false, cancellationToken).NoSync();

            alarmeSimulado = controlador.StatusPosicao.Horario;
        }
    }

    /// <summary>
    /// Same pattern for summary alarms: a 25-second window and a random id from 1 to 7, and no
    /// section number is passed.
    /// </summary>
    private async Task TaskGerarAlarmeResumidoSimulado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        if (controlador.StatusPosicao.Horario.Subtract(alarmeResumidoSimulado).TotalSeconds.Value > 25.0f)
        {
            var random = new Random();
            int valor = random.Next(1, 8);

            await ServicoApontamentoAlarmeResumido.Criar(new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte)valor),
                                                         controlador.StatusPosicao.Velocidade.Value + valor
                                                         , controlador, false, cancellationToken).NoSync();

            // The window restarts only when an alarm is created.
            alarmeResumidoSimulado = controlador.StatusPosicao.Horario;
        }
    }
}
