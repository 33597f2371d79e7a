/*
 * Routes requests for fertilizer-type controllers to one of eight concrete controller services
 * injected through the constructor and held in readonly fields, the only state kept. Criar hands
 * back the matching service itself, or null when the identity does not resolve. Every command
 * method follows the same two steps: it rejects identities whose application type is not Fertil,
 * then switches on the type value cast to IdentidadeTipoControladorFertil and forwards only the
 * arguments that implementation's overload accepts. Unmatched combinations return a
 * ControladorNaoEncontrado event rather than throwing, so callers always receive a DomainEvent.
 */
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// Closes the generic base factory over the Fertil message types, and Criar returns that same
/// closed ServicoControladorEspecifico type, so every service named in its switch must convert to
/// it for the switch expression to compile.
/// </summary>
public sealed class ServicoControladorEspecificoFertilFabrica : ServicoControladorEspecificoFabrica<MetasSensorFertil,
    MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil,
    ComandoFertil>
{
    /// <summary>
    /// One field per concrete implementation; the switches below select among these instances by
    /// reference, so Criar and the command methods act on the same object for a given type.
    /// </summary>
    private readonly ServicoControladorFertilNenhum servicoControladorFertilNenhum;
    private readonly ServicoControladorFertilIsoBus servicoControladorFertilIsoBus;
    private readonly ServicoControladorFertilMotorEletrico servicoControladorFertilMotorEletrico;
    private readonly ServicoControladorFertilMotorEletricoTaxaFixa servicoControladorFertilMotorEletricoTaxaFixa;
    private readonly ServicoControladorFertilMotorHidraulico servicoControladorFertilMotorHidraulico;
    private readonly ServicoControladorFertilMotorHidraulicoDoisProdutos servicoControladorFertilMotorHidraulicoDoisProdutos;
    private readonly ServicoControladorFertilMotorHidraulicoTresProdutos servicoControladorFertilMotorHidraulicoTresProdutos;
    private readonly ServicoControladorFertilSimulado servicoControladorFertilSimulado;

    /// <summary>
    /// All eight implementations are required, even those a given command never routes to, because
    /// each one is shared across Criar and the command methods.
    /// </summary>
    public ServicoControladorEspecificoFertilFabrica(
        ServicoControladorFertilNenhum servicoControladorFertilNenhum,
        ServicoControladorFertilIsoBus servicoControladorFertilIsoBus,
        ServicoControladorFertilMotorEletrico servicoControladorFertilMotorEletrico,
        ServicoControladorFertilMotorEletricoTaxaFixa servicoControladorFertilMotorEletricoTaxaFixa,
        ServicoControladorFertilMotorHidraulico servicoControladorFertilMotorHidraulico,
        ServicoControladorFertilMotorHidraulicoDoisProdutos servicoControladorFertilMotorHidraulicoDoisProdutos,
        ServicoControladorFertilMotorHidraulicoTresProdutos servicoControladorFertilMotorHidraulicoTresProdutos,
        ServicoControladorFertilSimulado servicoControladorFertilSimulado)
    {
        this.servicoControladorFertilNenhum = servicoControladorFertilNenhum;
        this.servicoControladorFertilIsoBus = servicoControladorFertilIsoBus;
        this.servicoControladorFertilMotorEletrico = servicoControladorFertilMotorEletrico;
        this.servicoControladorFertilMotorEletricoTaxaFixa = servicoControladorFertilMotorEletricoTaxaFixa;
        this.servicoControladorFertilMotorHidraulico = servicoControladorFertilMotorHidraulico;
        this.servicoControladorFertilMotorHidraulicoDoisProdutos = servicoControladorFertilMotorHidraulicoDoisProdutos;
        this.servicoControladorFertilMotorHidraulicoTresProdutos = servicoControladorFertilMotorHidraulicoTresProdutos;
        this.servicoControladorFertilSimulado = servicoControladorFertilSimulado;
    }

    /// <summary>
    /// Returns null in two distinct cases: the application type is not Fertil, or the type value
    /// has no arm below. For example, a Fertil identity whose Valor is not one of the eight listed
    /// members hits the discard arm and yields null, just as a non-Fertil identity does.
    /// </summary>
    public ServicoControladorEspecifico<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil,
            ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil>? Criar(
        IdentidadeTipoControlador identidade)
    {
        // The application check runs before the cast so that a Valor belonging to another
        // application type is never read as an IdentidadeTipoControladorFertil member; without it,
        // a foreign value that happened to match a Fertil member would return the wrong service.
        return identidade.IdentidadeTipoAplicacao != TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil
            ? null
            : (IdentidadeTipoControladorFertil) identidade.Valor switch
            {
                IdentidadeTipoControladorFertil.Nenhum => servicoControladorFertilNenhum,
                IdentidadeTipoControladorFertil.MotorHidraulico => servicoControladorFertilMotorHidraulico,
                IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos =>
                    servicoControladorFertilMotorHidraulicoDoisProdutos,
                IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos =>
                    servicoControladorFertilMotorHidraulicoTresProdutos,
                IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa => servicoControladorFertilMotorEletrico,
                IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa =>
                    servicoControladorFertilMotorEletricoTaxaFixa,
                IdentidadeTipoControladorFertil.SimuladoraOperacao => servicoControladorFertilSimulado,
                IdentidadeTipoControladorFertil.PlacaIsoBus => servicoControladorFertilIsoBus,
                _ => null
            };
    }

    /// <summary>
    /// Each implementation takes a different subset of the arguments: enumProduto reaches only the
    /// two- and three-product hydraulic services, and inicializarTeste reaches only the two
    /// electric ones. The remaining services ignore those values. sessao is always forwarded as the
    /// first count argument after any test flag.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(IdentidadeDispositivoControlando identidade,
        bool inicializarTeste, int sessao, float rpm, int quantidadeDeVoltas,
        EnumProduto enumProduto, CancellationToken cancellationToken)
    {
        // Same guard as in Criar: the cast below is only meaningful once the identity is known to
        // be a Fertil controller.
        if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao !=
            TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)
            return new ControladorNaoEncontrado(identidade);
        switch ((IdentidadeTipoControladorFertil) identidade.IdentidadeTipoControlador.Valor)
        {
            // Nenhum is handled here and returns whatever event its service produces, unlike the
            // tank-capacity command, where it falls through to ControladorNaoEncontrado.
            case IdentidadeTipoControladorFertil.Nenhum:
                return await servicoControladorFertilNenhum.ComandoControladorFertilPesoAlterado(sessao, rpm,
                    quantidadeDeVoltas, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulico:
                return await servicoControladorFertilMotorHidraulico.ComandoControladorFertilPesoAlterado(sessao, rpm,
                    quantidadeDeVoltas, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos:
                return await servicoControladorFertilMotorHidraulicoDoisProdutos.ComandoControladorFertilPesoAlterado(
                    sessao, rpm,
                    quantidadeDeVoltas, enumProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos:
                return await servicoControladorFertilMotorHidraulicoTresProdutos.ComandoControladorFertilPesoAlterado(
                    sessao, rpm,
                    quantidadeDeVoltas, enumProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa:
                return await servicoControladorFertilMotorEletrico.ComandoControladorFertilPesoAlterado(
                    inicializarTeste, sessao, rpm, quantidadeDeVoltas, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa:
                return await servicoControladorFertilMotorEletricoTaxaFixa.ComandoControladorFertilPesoAlterado(
                    inicializarTeste, sessao, rpm, quantidadeDeVoltas, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.PlacaIsoBus:
                return await servicoControladorFertilIsoBus.ComandoControladorFertilPesoAlterado(sessao, rpm,
                    quantidadeDeVoltas, cancellationToken).NoSync();
            // Reached by SimuladoraOperacao as well as by unknown values, because this switch has
            // no simulator case even though Criar maps that type to a service.
            default:
                return new ControladorNaoEncontrado(identidade);
        }
    }

    /// <summary>
    /// Only three controller types support a tank-capacity change: both electric variants and the
    /// single-product hydraulic one. Nenhum, the two- and three-product hydraulic services,
    /// PlacaIsoBus and the simulator all fall to the default branch.
    /// </summary>
    public async Task<DomainEvent> ComandoFertilCapacidadeDoTanqueAlterado(IdentidadeDispositivoControlando identidade,
        float quantidadeProduto, CancellationToken cancellationToken)
    {
        if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao !=
            TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)
            return new ControladorNaoEncontrado(identidade);
        switch ((IdentidadeTipoControladorFertil) identidade.IdentidadeTipoControlador.Valor)
        {
            case IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa:
                return await servicoControladorFertilMotorEletrico.ComandoFertilCapacidadeDoTanqueAlterado(
                    quantidadeProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa:
                return await servicoControladorFertilMotorEletricoTaxaFixa.ComandoFertilCapacidadeDoTanqueAlterado(
                    quantidadeProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulico:
                return await servicoControladorFertilMotorHidraulico.ComandoFertilCapacidadeDoTanqueAlterado(
                    quantidadeProduto, cancellationToken).NoSync();
            default:
                // Returning an event here, rather than throwing, lets callers treat an unsupported
                // type the same way as an unknown one.
                return new ControladorNaoEncontrado(identidade);
        }
    }

    /// <summary>
    /// The forwarded arguments vary by type. Nenhum gets only rpmMaximo. Single-product hydraulic
    /// gets secao, inicializarTeste and rpmMaximo. The multi-product hydraulic services get
    /// rpmMaximo, inicializarTeste and enumProduto. The electric services get secao,
    /// inicializarTeste, rpmMaximo and tempoSecond. PlacaIsoBus gets rpmMaximo and enumProduto.
    /// tempoSecond is therefore used only by the two electric variants.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorRpmTestAlterado(
        IdentidadeDispositivoControlando identidade,
        int secao,
        bool inicializarTeste,
        float rpmMaximo,
        Second tempoSecond,
        EnumProduto enumProduto,
        CancellationToken cancellationToken)
    {
        if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao !=
            TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)
            return new ControladorNaoEncontrado(identidade);
        switch ((IdentidadeTipoControladorFertil) identidade.IdentidadeTipoControlador.Valor)
        {
            case IdentidadeTipoControladorFertil.Nenhum:
                return await servicoControladorFertilNenhum.ComandoControladorRpmTestAlterado(rpmMaximo,
                    cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulico:
                return await servicoControladorFertilMotorHidraulico.ComandoControladorRpmTestAlterado(secao,
                    inicializarTeste,
                    rpmMaximo, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos:
                // Argument order here starts with rpmMaximo and then the test flag, the reverse of
                // the single-product hydraulic call above; the types differ (float, bool), so a
                // mismatched order after a signature change would not compile.
                return await servicoControladorFertilMotorHidraulicoDoisProdutos.ComandoControladorRpmTestAlterado(
                    rpmMaximo, inicializarTeste,
                    enumProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos:
                return await servicoControladorFertilMotorHidraulicoTresProdutos.ComandoControladorRpmTestAlterado(
                    rpmMaximo, inicializarTeste,
                    enumProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa:
                return await servicoControladorFertilMotorEletrico.ComandoControladorRpmTestAlterado(secao,
                    inicializarTeste,
                    rpmMaximo, tempoSecond,
                    cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa:
                return await servicoControladorFertilMotorEletricoTaxaFixa.ComandoControladorRpmTestAlterado(secao,
                    inicializarTeste,
                    rpmMaximo, tempoSecond,
                    cancellationToken).NoSync();
            // PlacaIsoBus receives enumProduto but no section or test flag, so the product selects
            // what is tested on this controller type.
            case IdentidadeTipoControladorFertil.PlacaIsoBus:
                return await servicoControladorFertilIsoBus.ComandoControladorRpmTestAlterado(rpmMaximo,
                    enumProduto, cancellationToken).NoSync();
            // Again includes SimuladoraOperacao, which has no case in this switch.
            default:
                return new ControladorNaoEncontrado(identidade);
        }
    }

    /// <summary>
    /// inicializarTeste reaches only the single-product and three-product hydraulic services;
    /// enumProduto reaches the two- and three-product hydraulic services and PlacaIsoBus. Every
    /// handled type receives secao, peso and rpmTeste in that relative order.
    /// </summary>
    public async Task<DomainEvent> ComandoControladorVolumeAlterado(
        IdentidadeDispositivoControlando identidade, bool inicializarTeste, int secao, float peso, float rpmTeste,
        EnumProduto enumProduto, CancellationToken cancellationToken)
    {
        if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao !=
            TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)
            return new ControladorNaoEncontrado(identidade);
        switch ((IdentidadeTipoControladorFertil) identidade.IdentidadeTipoControlador.Valor)
        {
            case IdentidadeTipoControladorFertil.Nenhum:
                return await servicoControladorFertilNenhum.ComandoControladorVolumeAlterado(secao, peso, rpmTeste,
                    cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulico:
                return await servicoControladorFertilMotorHidraulico.ComandoControladorVolumeAlterado(secao,
                    inicializarTeste,
                    peso, rpmTeste, cancellationToken).NoSync();
            // Unlike the three-product call below, the two-product service is not given
            // inicializarTeste, so the flag has no effect for this type in the volume command.
            case IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos:
                return await servicoControladorFertilMotorHidraulicoDoisProdutos.ComandoControladorVolumeAlterado(
                    secao, peso, rpmTeste,
                    enumProduto, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos:
                return await servicoControladorFertilMotorHidraulicoTresProdutos.ComandoControladorVolumeAlterado(
                    secao,
                    inicializarTeste, peso,
                    rpmTeste, enumProduto, cancellationToken).NoSync();
            // Both electric variants take the same four arguments here and ignore
            // inicializarTeste, although they do receive it in the weight and RPM-test commands.
            case IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa:
                return await servicoControladorFertilMotorEletrico.ComandoControladorVolumeAlterado(secao, peso,
                    rpmTeste, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa:
                return await servicoControladorFertilMotorEletricoTaxaFixa.ComandoControladorVolumeAlterado(secao,
                    peso, rpmTeste, cancellationToken).NoSync();
            case IdentidadeTipoControladorFertil.PlacaIsoBus:
                return await servicoControladorFertilIsoBus.ComandoControladorVolumeAlterado(secao, peso, rpmTeste,
                    enumProduto, cancellationToken).NoSync();
            default:
                // Covers SimuladoraOperacao and any value outside the enum's listed members,
                // returning the same not-found event as the application-type guard above.
                return new ControladorNaoEncontrado(identidade);
        }
    }
}
