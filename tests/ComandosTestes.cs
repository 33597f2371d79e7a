/*
 * Checks the commands the host's factory forwards to a fertilizer controller, each run against a
 * Cenario started for one controller type. The weight, volume and rpm-test commands are judged by
 * the AlteracaoRealizada they return and by the last motor command or the parameters they leave
 * behind. The tank capacity command is judged by the quantity indicator, and a registration change
 * by the motors' configuration. The last test ends the service and checks that later fixes,
 * reports and depth readings send nothing and raise no alarms.
 */
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Exemplo;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Testes;

public class ComandosTestes
{
    /// <summary>A product of each type that has the weight and volume tests, with its number.</summary>
    public static TheoryData<IdentidadeTipoControladorFertil, EnumProduto, int> Produtos { get; } = new()
    {
        { IdentidadeTipoControladorFertil.Nenhum, EnumProduto.Produto1, 1 },
        { IdentidadeTipoControladorFertil.MotorHidraulico, EnumProduto.Produto1, 1 },
        { IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, EnumProduto.Produto2, 2 },
        { IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, EnumProduto.Produto3, 3 },
        { IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa, EnumProduto.Produto1, 1 },
        { IdentidadeTipoControladorFertil.PlacaIsoBus, EnumProduto.Produto1, 1 },
    };

    /// <summary>
    /// The weight command's rpm 30 and 10 turns reach the chosen product's motor of section 1
    /// unchanged, so no calibration enters this path. The Nenhum and PlacaIsoBus rows show those
    /// types accept it as well.
    /// </summary>
    [Theory]
    [MemberData(nameof(Produtos))]
    public async Task Peso_OMotorDoProdutoNaSecaoEscolhidaDaAsVoltasNoRpm(IdentidadeTipoControladorFertil tipo, EnumProduto enumProduto, int produto)
    {
        var cenario = await Cenario.Iniciar(tipo, 0);

        var resultado = await cenario.Host.Fabrica.ComandoControladorFertilPesoAlterado(cenario.Identidade, true, 1, 30, 10, enumProduto, default);

        Assert.Equal(AlteracaoRealizada.Corretamente, resultado);
        Assert.Equal((HostFertil.Motor(1, produto), 30f, 10u), cenario.UltimoComando());
    }

    [Theory]
    [MemberData(nameof(Produtos))]
    public async Task Volume_AsVoltasSaoOPesoSobreACalibracao(IdentidadeTipoControladorFertil tipo, EnumProduto enumProduto, int produto)
    {
        var cenario = await Cenario.Iniciar(tipo, 0);
        // Products 2 and 3 get a calibration of 0.25 while product 1 keeps the device's 0.5. The
        // weight 5 then gives 5 / 0.5 = 10 turns for product 1 and 5 / 0.25 = 20 for the others,
        // at the unchanged rpm 30.
        var parametros = cenario.Controlador.DispositivoControlando.Parametros;
        (parametros.CalibracaoProdutoDois, parametros.CalibracaoProdutoTres) = (0.25f, 0.25f);

        var resultado = await cenario.Host.Fabrica.ComandoControladorVolumeAlterado(cenario.Identidade, true, 1, 5, 30, enumProduto, default);

        Assert.Equal(AlteracaoRealizada.Corretamente, resultado);
        Assert.Equal((HostFertil.Motor(1, produto), 30f, produto == 1 ? 10u : 20u), cenario.UltimoComando());
    }

    /// <summary>
    /// A zero calibration and a missing one are both treated as no calibration. The command answers
    /// SemMudancas and adds no motor command to those already sent during the start.
    /// </summary>
    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum, 0f)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico, null)]
    public async Task Volume_SemCalibracao_NaoEnviaNada(IdentidadeTipoControladorFertil tipo, float? calibracao)
    {
        var cenario = await Cenario.Iniciar(tipo, 0);
        cenario.Controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm = calibracao;
        var enviados = cenario.Recebidos<AlterarComandoControladorMotor>().Count;

        var resultado = await cenario.Host.Fabrica.ComandoControladorVolumeAlterado(cenario.Identidade, true, 1, 5, 30, EnumProduto.Produto1, default);

        Assert.Equal(AlteracaoRealizada.SemMudancas, resultado);
        Assert.Equal(enviados, cenario.Recebidos<AlterarComandoControladorMotor>().Count);
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico, EnumProduto.Produto1, 1)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, EnumProduto.Produto2, 2)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, EnumProduto.Produto3, 3)]
    public async Task TesteDeRpm_AMediaMedidaViraOLimiteMaximoDoProduto(IdentidadeTipoControladorFertil tipo, EnumProduto enumProduto, int produto)
    {
        var cenario = await Cenario.Iniciar(tipo, 0);

        // Starting the rpm test with 60 and a zero duration stores 60 as the maximum rpm limit of
        // the chosen product. It also leaves that product's motor of section 1 turning at 60.
        var resultado = await cenario.Host.Fabrica.ComandoControladorRpmTestAlterado(cenario.Identidade, 0, true, 60, new Second(0), enumProduto, default);

        Assert.Equal(AlteracaoRealizada.Corretamente, resultado);
        var parametros = cenario.Controlador.DispositivoControlando.Parametros;
        // The array maps product 1, 2 or 3 to the limit at index 0, 1 or 2.
        Assert.Equal(60, new[] { parametros.RpmLimiteMaximoP1, parametros.RpmLimiteMaximoP2, parametros.RpmLimiteMaximoP3 }[produto - 1]);
        Assert.Equal(60, cenario.Rpm(1, produto));
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico, EnumProduto.Produto1, 1)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, EnumProduto.Produto3, 3)]
    public async Task TesteDeRpm_PararZeraOsMotoresDoProduto(IdentidadeTipoControladorFertil tipo, EnumProduto enumProduto, int produto)
    {
        var cenario = await Cenario.Iniciar(tipo);
        // Moving first sets the motors turning, so the zeros below come from the stop and not from
        // the start state.
        await cenario.Mover();

        await cenario.Host.Fabrica.ComandoControladorRpmTestAlterado(cenario.Identidade, 0, false, 60, new Second(0), enumProduto, default);

        Assert.Equal(0, cenario.Rpm(0, produto));
        Assert.Equal(0, cenario.Rpm(1, produto));
    }

    /// <summary>
    /// Each capacity command adds to the tank's quantity, and the sum is kept between 0 and 1000.
    /// So 0 + 200 = 200, 200 + 1000 = 1200 is held at 1000, and 1000 − 5000 is held at 0. A missing
    /// quantity counts as 0, giving 200 again.
    /// </summary>
    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa)]
    public async Task Tanque_SomaAQuantidadeDentroDeZeroEDaCapacidade(IdentidadeTipoControladorFertil tipo)
    {
        var cenario = await Cenario.Iniciar(tipo);
        var fabrica = cenario.Host.Fabrica;

        Assert.Equal(AlteracaoRealizada.Corretamente, await fabrica.ComandoFertilCapacidadeDoTanqueAlterado(cenario.Identidade, 200, default));
        Assert.Equal(200, cenario.Controlador.Indicador.QuantidadeProduto1); // from the 0 of a new session
        await fabrica.ComandoFertilCapacidadeDoTanqueAlterado(cenario.Identidade, 1000, default);
        Assert.Equal(1000, cenario.Controlador.Indicador.QuantidadeProduto1);
        await fabrica.ComandoFertilCapacidadeDoTanqueAlterado(cenario.Identidade, -5000, default);
        Assert.Equal(0, cenario.Controlador.Indicador.QuantidadeProduto1);

        cenario.Controlador.Indicador.QuantidadeProduto1 = null;
        await fabrica.ComandoFertilCapacidadeDoTanqueAlterado(cenario.Identidade, 200, default);
        Assert.Equal(200, cenario.Controlador.Indicador.QuantidadeProduto1);
    }

    [Fact]
    public async Task Tanque_TipoSemTanque_NaoEncontrado()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.PlacaIsoBus);

        // A type without a tank gets ControladorNaoEncontrado instead of an AlteracaoRealizada
        // value.
        Assert.IsType<ControladorNaoEncontrado>(await cenario.Host.Fabrica.ComandoFertilCapacidadeDoTanqueAlterado(cenario.Identidade, 200, default));
    }

    [Fact]
    public async Task Parametros_SaoSubstituidosEOsMotoresReconfigurados()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);

        // The edited registration replaces the parameters, and the new pulses per turn are pushed
        // to the hydraulic motors of both sections.
        await cenario.AlterarCadastro(parametros => (parametros.CalibracaoProdutoUm, parametros.QuantidadePulsosPorVoltaP1) = (0.4f, 120));

        Assert.Equal(0.4f, cenario.Controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm);
        Assert.All([0, 1], secao => Assert.Equal(120, cenario.Host.MotoresHidraulicos.Obter(cenario.Dispositivo, HostFertil.Motor(secao)).Configuracao.PulsosPorVolta));
    }

    [Fact]
    public async Task Finalizado_FazUmUltimoControleEDepoisIgnoraOsEventos()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);
        await cenario.Mover();
        await cenario.Relatar(0);
        // Section 1 is switched off before finishing, so the last control pass has a change to
        // send, which is its motor going to 0.
        cenario.Controlador.Secoes[1].Status = false;

        await cenario.Servico.Finalizado(cenario.Controlador, default);
        Assert.Equal(0, cenario.Rpm(1));
        // From here on, the count of every message type must stay the same.
        var enviados = cenario.Recebidos<object>().Count;

        // Switching section 1 back on, moving, a stopped-belt report, a passed alarm window and a
        // depth of 50, outside the 10 to 30 limits, would each send a command or raise an alarm on
        // a running service.
        cenario.Controlador.Secoes[1].Status = true;
        await cenario.Mover();
        await cenario.Relatar(0, rpm: 0);
        cenario.Esperar();
        await cenario.Profundidade(50);

        Assert.Equal(enviados, cenario.Recebidos<object>().Count);
        Assert.Empty(cenario.Alarmes);
    }
}
