/*
 * Keeps one fertilizer-application controller's live state up to date for a single bound device.
 * Every event handler first checks that the event's device matches the bound Identidade, then runs
 * Controlando, which copies heading, speed and target doses onto the controller and each of its
 * sections. Inicializado binds the identity, fills null parameters, sensors and indicators with
 * defaults, loads the variable-rate polygon map and saves; Dispose clears the identity so later
 * events are ignored. Two alarm methods share time marks that limit them to one pass per 60 s and
 * per 300 s of position time.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Infraestrutura.Extensions;
using Solribex.Mathematics.Infraestrutura.KDTree.Constrained.DoublePrecision;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// Controlando and the three Calibrar methods are virtual hooks. TaskGerarAlarm and
/// TaskGerarAlarmeResumido are protected and not called from this class.
/// </summary>
public abstract class ServicoControladorEspecificoFertilBase : ServicoControladorEspecifico<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>, IDisposable
{
    /// <summary>
    /// Both marks start at construction time. Neither alarm method runs its checks until a position
    /// time more than its interval past that moment arrives.
    /// </summary>
    private SolribexEpochDateTime timeSecondAlarme               = SolribexEpochDateTime.Now;
    private SolribexEpochDateTime timeSecondAlarmeResumido       = SolribexEpochDateTime.Now;
    /// <summary>
    /// Intervals in seconds, compared against the TotalSeconds between the position time and the
    /// matching mark: 60 for per-section alarms, 300 for summarized alarms.
    /// </summary>
    private float               totalTimeSecondAlarme          = 60f;
    private float               totalTimeSecondAlarmeResumido  = 300f;
    
    protected ServicoControladorEspecificoFertilBase(Bus bus, IdentidadeTipoControlador identidadeTipoControlador, RepositorioControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme, ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido)
    {
        // Precondition: only controller types whose application type is Fertil are accepted.
        Requires.Argument(identidadeTipoControlador.IdentidadeTipoAplicacao == Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil, nameof(identidadeTipoControlador));
        
        IdentidadeTipoControlador     = identidadeTipoControlador;
        Bus                           = bus;
        ServicoApontamentoAlarme      = servicoApontamentoAlarme;
        ServicoApontamentoAlarmeResumido = servicoApontamentoAlarmeResumido;
        RepositorioControlador        = controlador;
        // Starts empty. MapaTaxaVariadaCarregar replaces it with a newly filled tree rather than
        // adding to this one.
        PolygonosListKdTree           = new TreeNode2D<ShapePoligono>(24);
    }

    protected TreeNode2D<ShapePoligono> PolygonosListKdTree { get; private set; }

    protected IdentidadeTipoControlador                          IdentidadeTipoControlador { get; }
    protected Bus                                                Bus                       { get; }
    protected ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ServicoApontamentoAlarme { get; }
    protected ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ServicoApontamentoAlarmeResumido { get; }
    protected RepositorioControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> RepositorioControlador { get; }
    /// <summary>
    /// Null until Inicializado binds it and again after Dispose. Every handler compares the
    /// incoming device identity against it.
    /// </summary>
    protected IdentidadeDispositivoControlando                   Identidade { get; set; }
    
    public virtual void Dispose()
    {
        // Clearing the identity makes the guards in the Trocou handlers return early for every
        // later event.
        Identidade = null;
    }

    public virtual async Task Inicializado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Only the service whose controller type matches the device binds to it; services for
        // other types ignore the event.
        if(IdentidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
            return;
        
        // The identity is bound before loading, so it stays set even when the load below returns
        // null.
        Identidade = ctrl.DispositivoControlando.Identidade;

        // Defaults below are written to this freshly loaded copy, not to ctrl, and reach storage
        // through the Salvar call at the end.
        var controlador = await RepositorioControlador.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        
        if(controlador is null)
            return;
        
        // With these defaults the speed alarm bounds are 0 and 100, and a tank capacity of 100
        // gives a low-tank threshold of 10. TaskGerarAlarmeResumido reads CapacidadeDoTanqueP1
        // through .Value, which this default keeps non-null.
        if (controlador.DispositivoControlando.Parametros.VelocidadeMinima is null) controlador.DispositivoControlando.Parametros.VelocidadeMinima = new(0f);
        if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima is null) controlador.DispositivoControlando.Parametros.VelocidadeMaxima = new(100f);
        if (controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1 is null) controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1 = new(100f);
        if (controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP2 is null) controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP2 = new(100f);
        if (controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP3 is null) controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP3 = new(100f);

        // A new session has applied nothing yet, so the remaining capacity starts as the whole
        // tank and the low-tank alarm stays quiet.
        if (controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 is null) controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 = 0f;
        if (controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto2 is null) controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto2 = 0f;
        if (controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto3 is null) controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto3 = 0f;

        // Sensor readings start at zero rather than null, so the clones and section copies in
        // Controlando begin from numbers.
        if (controlador.Sensores.RpmRealUm is null) controlador.Sensores.RpmRealUm = 0f;
        if (controlador.Sensores.DoseTeoricaUm is null) controlador.Sensores.DoseTeoricaUm = 0f;
        if (controlador.Sensores.DoseRealUm is null) controlador.Sensores.DoseRealUm = 0f;
        if (controlador.Sensores.ErroDaDoseUm is null) controlador.Sensores.ErroDaDoseUm = 0f;

        if (controlador.Sensores.RpmRealDois is null) controlador.Sensores.RpmRealDois = 0f;
        if (controlador.Sensores.DoseTeoricaDois is null) controlador.Sensores.DoseTeoricaDois = 0f;
        if (controlador.Sensores.DoseRealDois is null) controlador.Sensores.DoseRealDois = 0f;
        if (controlador.Sensores.ErroDaDoseDois is null) controlador.Sensores.ErroDaDoseDois = 0f;

        if (controlador.Sensores.RpmRealTres is null) controlador.Sensores.RpmRealTres = 0f;
        if (controlador.Sensores.DoseTeoricaTres is null) controlador.Sensores.DoseTeoricaTres = 0f;
        if (controlador.Sensores.DoseRealTres is null) controlador.Sensores.DoseRealTres = 0f;
        if (controlador.Sensores.ErroDaDoseTres is null) controlador.Sensores.ErroDaDoseTres = 0f;

        if (controlador.Sensores.SensorProfundidade is null) controlador.Sensores.SensorProfundidade = 0f;
        if (controlador.Sensores.Velocidade is null) controlador.Sensores.Velocidade = KilometrePerHour.Zero;

        // These indicators must be non-null because TrocouPosicao adds to DistanciaTrabalhada
        // through .Value.
        if (controlador.SessaoDeTrabalho.ValorIndicador.AreaTrabalhada is null) controlador.SessaoDeTrabalho.ValorIndicador.AreaTrabalhada = Hectare.Zero;
        if (controlador.SessaoDeTrabalho.ValorIndicador.AreaSemPecorrer is null) controlador.SessaoDeTrabalho.ValorIndicador.AreaSemPecorrer = Hectare.Zero;
        if (controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada is null) controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = Kilometre.Zero;

        // The map loads first because a successful load sets TaxaVariada. Controlando then takes
        // its doses from the polygon in the same pass, and Salvar persists the defaults, the flag
        // and the doses together.
        await MapaTaxaVariadaCarregar(controlador, cancellationToken).NoSync();
        await Controlando(controlador, cancellationToken).NoSync();
        
        await RepositorioControlador.Salvar(controlador, cancellationToken).NoSync();
    }

    public virtual async Task Finalizado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        // Finalizado has no guard of its own; Controlando's identity check stands in for it.
        // Dispose then unbinds the service.
        await Controlando(ctrl, cancellationToken).NoSync();

        Dispose();
    }
    
    public virtual async Task TrocouStatus(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, LocalControlador secao, CancellationToken cancellationToken)
    {
        // The null check also covers the case where Identidade was never bound or was cleared by
        // Dispose.
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade is null) return;

        // The handlers that take ctrl change it in place and do not save it, unlike Inicializado
        // and TrocouPosicao.
        await Controlando(ctrl, cancellationToken).NoSync();
    }
    
    public virtual async Task TrocouStatus(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade is null) return;

        await Controlando(ctrl, cancellationToken).NoSync();
    }

    public virtual async Task TrocouComando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade is null) return;

        await Controlando(ctrl, cancellationToken).NoSync();
    }

    /// <summary>
    /// Of this class's handlers, only this one accumulates distance, once per position fix. It is
    /// added to the freshly loaded copy and then saved.
    /// </summary>
    public virtual async Task TrocouPosicao(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade is null) return;

        // Works on a freshly loaded copy, not on ctrl, so the added distance and Controlando's
        // updates are what Salvar writes.
        var controlador = await RepositorioControlador.ObterParaSalvar(Identidade, cancellationToken).NoSync();
        
        if(controlador is null)
            return;

        if(controlador.Status)
        {
            // The step distance is worked distance only while the controller is active.
            controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada.Value + controlador.StatusPosicao.Distancia.ToKilometre();
        }

        // Controlando runs after the distance is added and before saving, so the saved copy
        // carries current heading, speed and doses.
        await Controlando(controlador, cancellationToken).NoSync();

        await RepositorioControlador.Salvar(controlador, cancellationToken).NoSync();
    }

    public async Task TrocouTrabalhoPorAplicacao(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade is null) return;

        // Reloads the map for the new work order. If the new planning code isn't 6, the old tree
        // stays and TaxaVariada keeps its value.
        await MapaTaxaVariadaCarregar(ctrl, cancellationToken).NoSync();

        await Controlando(ctrl, cancellationToken).NoSync();
    }
    
    public async Task TrocouTrabalho(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
    {
        if (Identidade != ctrl.DispositivoControlando.Identidade || Identidade is null) return;

        // Doses are refreshed before the three calibration hooks run in product order. The base
        // calibration hooks do nothing.
        await Controlando(ctrl, cancellationToken).NoSync();

        await CalibrarProdutoUm(ctrl, cancellationToken).NoSync();
        await CalibrarProdutoDois(ctrl, cancellationToken).NoSync();
        await CalibrarProdutoTres(ctrl, cancellationToken).NoSync();
    }

    protected async Task TaskGerarAlarm(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, int secao, float? rpm, int? quantidadeSatelites, CancellationToken cancellationToken)
    {
        // Example: with the mark at t=0, a fix at t=45 s does nothing. A fix at t=61 s runs the
        // checks and moves the mark to 61, so the next pass needs a fix after t=121 s. The mark
        // moves even when no alarm is created.
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarme).TotalSeconds.Value > totalTimeSecondAlarme)
        {
            // The stopped-belt alarm fires only for a reading of exactly zero. A null rpm skips
            // it.
            if (rpm is not null && rpm == 0f)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, rpm.Value, (byte)secao, controlador, false, cancellationToken).NoSync();
            }
            // The GPS-loss alarm is created whenever a satellite count is passed, whatever its
            // value.
            if (quantidadeSatelites is not null)
            {
                await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.PerdaSinalGPS, quantidadeSatelites.Value, (byte)secao, controlador, false, cancellationToken).NoSync();
            }
                
            timeSecondAlarme = controlador.StatusPosicao.Horario;
        }
    }
    protected async Task TaskGerarAlarmeResumido(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken, KilometrePerHour? velocidadeAtual = null)
    {
        if (controlador.StatusPosicao.Horario.Subtract(timeSecondAlarmeResumido).TotalSeconds.Value > totalTimeSecondAlarmeResumido)
        {

            // Without a configured capacity, cap stays 0 and the remaining amount becomes zero
            // minus the loaded quantity.
            float cap = 0f;

            // Remaining = capacity - loaded quantity, for example 100 - 95 = 5.
            if (controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.HasValue)
                cap = controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value;
            float capacidadeTanque = cap - (controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 ?? 0);
            
            // The threshold is 10% of capacity. With capacity 100 and quantity 95, remaining is 5,
            // which is below 10, so the alarm is created with value 5.
            if (capacidadeTanque < ((controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value) * 0.10f))
            {
                await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, capacidadeTanque, controlador, false, cancellationToken).NoSync();
            }

            // Uses only product one's RPM against RpmLimiteMaximoP1. A null reading skips the
            // check.
            if (controlador.Sensores.RpmRealUm != null && controlador.Sensores.RpmRealUm > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1)
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, controlador.Sensores.RpmRealUm.Value, controlador, false, cancellationToken).NoSync();

            // Both the reading and its target must exist. The maximum check is tried first, so at
            // most one depth alarm is created per pass.
            if (controlador.Sensores.SensorProfundidade != null && controlador.DispositivoAplicando.MetasSensor.SensorProfundidade != null)
            {
                // Desvio widens both depth bounds. With Maximo 30, Minimo 10 and Desvio 2, an
                // alarm fires above 32 or below 8.
                if (controlador.Sensores.SensorProfundidade > controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Maximo + controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    // The depth alarms pass true as the last argument, while every other
                    // summarized alarm here passes false.
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada, controlador.Sensores.SensorProfundidade.Value, controlador, true, cancellationToken).NoSync();
                }
                else if (controlador.Sensores.SensorProfundidade < controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Minimo - controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada, controlador.Sensores.SensorProfundidade.Value, controlador, true, cancellationToken).NoSync();
                }
            }

            // A null or zero speed skips both speed checks, so a stopped machine raises no
            // minimum-speed alarm. With the defaults 0 and 100, a speed of 105 raises the maximum
            // alarm.
            if(velocidadeAtual is not null && velocidadeAtual.Value != KilometrePerHour.Zero)
            {
                if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima < velocidadeAtual) {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMaxima, velocidadeAtual.Value.Value, controlador, false, cancellationToken).NoSync();
                }
                if (controlador.DispositivoControlando.Parametros.VelocidadeMinima > velocidadeAtual) {
                    await ServicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmeFertil.VelocidadeMinima, velocidadeAtual.Value.Value, controlador, false, cancellationToken).NoSync();
                }
            }

            // The mark moves only after all checks in this pass have been awaited.
            timeSecondAlarmeResumido = controlador.StatusPosicao.Horario;
        }
    }
    
    
    protected virtual Task Controlando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        // Unlike the handlers, this guard does not test Identidade for null; it also returns early
        // once cancellation is requested.
        if (Identidade != controlador.DispositivoControlando.Identidade || cancellationToken.IsCancellationRequested) return Task.CompletedTask;

        // Maxima and target doses update only while Status is true. Heading and speed are copied
        // regardless.
        if(controlador.Status)
        {
            // The first active pass seeds the maximum with the current speed, and later passes
            // only raise it. Amper follows the same pattern.
            if(controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima is null)
                    controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima = controlador.StatusPosicao.Velocidade;
            if(controlador.StatusPosicao.Velocidade > controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima)
                controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima = controlador.StatusPosicao.Velocidade;
            
            if(controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo is null)
                    controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo = controlador.Sensores.Amper;
            // A null current reading never replaces the stored maximum.
            if(controlador.Sensores.Amper is not null && controlador.Sensores.Amper > controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo)
                controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo = controlador.Sensores.Amper;
            
            if(controlador.Comando.Comando.TaxaVariada)
            {
                // Searches up to 5 nearest polygons within 10 metres and keeps the first one
                // containing the position. When none matches, the doses keep their previous
                // values.
                var shapePoligonoObtido = MapaTaxaVariadaObter(controlador.StatusPosicao.Posicao, 5, new Metre(10d));

                if(shapePoligonoObtido is not null)
                {
                    controlador.Sensores.DoseTeoricaUm = shapePoligonoObtido.Coluna1;
                    controlador.Sensores.DoseTeoricaDois = shapePoligonoObtido.Coluna2;
                    controlador.Sensores.DoseTeoricaTres = shapePoligonoObtido.Coluna3;
                }
            }
            else
            {
                // Without a variable-rate map, target doses come straight from the command's fixed
                // per-product doses.
                controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;
                controlador.Sensores.DoseTeoricaDois = controlador.Comando.Comando.DoseProduto2;
                controlador.Sensores.DoseTeoricaTres = controlador.Comando.Comando.DoseProduto3;
            }
        }
        
        controlador.Sensores.Heading = controlador.StatusPosicao.Heading;
        controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade;

        // Snapshot taken after the dose update above. Every section receives the same target doses
        // from it.
        var armazenamento = controlador.Sensores.Clone();

        // The loop runs over DispositivoControlando.Secoes but writes into controlador.Secoes, so
        // the controller needs at least as many section entries as the device defines.
        for(int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i ++)
        {            
            controlador.Secoes[i].Sensores.Heading = controlador.StatusPosicao.Heading;
            controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;
            controlador.Secoes[i].Sensores.DoseTeoricaUm = armazenamento.DoseTeoricaUm;
            controlador.Secoes[i].Sensores.DoseTeoricaDois = armazenamento.DoseTeoricaDois;
            controlador.Secoes[i].Sensores.DoseTeoricaTres = armazenamento.DoseTeoricaTres;
        }

        return Task.CompletedTask;
    }
    
    protected virtual Task CalibrarProdutoUm(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task CalibrarProdutoDois(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task CalibrarProdutoTres(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected async Task MapaTaxaVariadaCarregar(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        // Only planning code 6 loads a polygon map. For any other code, the tree and TaxaVariada
        // are left untouched.
        if(controlador.TrabalhoPorAplicacao.InformacaoPlanejamento.Code == 6)
        {
            try
            {
                var consultaTrabalho = new ObterInformacaoTrabalho<InformacaoShapePoligono>(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao.InformacaoPlanejamento);

                // The polygon set is fetched through the bus as a work-information query for this
                // device and planning entry.
                var resultadoTrabalho = await Bus.Send(consultaTrabalho, cancellationToken).NoSync();

                // If the query fails, nothing changes: the previous tree and flag remain.
                if (resultadoTrabalho.TryGetValue(out var informacaoTrabalhoObtida, out var avisoTrabalho))
                {
                    // A new tree replaces the old one before filling, so polygons from an earlier
                    // work order are dropped.
                    PolygonosListKdTree = new(24);
                    int y = 0;

                    // Each polygon is cloned before it is added, so the tree holds its own copies.
                    foreach(var item in informacaoTrabalhoObtida.Clone().Poligonos)
                    {
                        try
                        {
                            y++;
                            if(y == 24)
                            {
                                await Console.Out.WriteLineAsync(y.ToString(CultureInfo.InvariantCulture)).WithSync();
                            }
                            PolygonosListKdTree.AddPoint(item.Clone());
                        }
                        catch(Exception e)
                        {
                            // An insertion failure is printed here, rethrown, then printed again
                            // by the outer catch and propagated. Inicializado then skips its
                            // Salvar.
                            await Console.Out.WriteLineAsync(e.ToString()).WithSync();
                            throw;
                        }
                    }
                   
                    // The flag is set only after every polygon has been added without error.
                    controlador.Comando.Comando.TaxaVariada = true;
                }
            }        
            catch(Exception e)
            {
                await Console.Out.WriteLineAsync(e.ToString()).WithSync();
                throw;
            }
        }
    }

    /// <summary>
    /// Nearest neighbours narrow the candidates, and the containment test picks the polygon. The
    /// result is null when no candidate contains the position.
    /// </summary>
    protected ShapePoligono? MapaTaxaVariadaObter(Position2D posicao, int quantidadeMaxima, Metre distanciaMaxima)
        => PolygonosListKdTree
            .NearestNeighbours(in posicao.Value, quantidadeMaxima, distanciaMaxima.Value)
            .Select(x => x.Value)
            .FirstOrDefault(poligono => poligono.Poligono.IsAt(posicao));
}
