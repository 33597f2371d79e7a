/*
 * Tests the fertil controller factory reached through HostFertil.Fabrica. Criar must map each
 * fertil controller type to its own service class and return null when either half of the
 * controller identity is unknown. Four factory commands must then report ControladorNaoEncontrado,
 * SemMudancas or ControladorDesligado, depending on whether the device's application type is
 * known, the device was initialized, and the host that runs the command holds the device.
 */
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Exemplo;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Testes;

public class FabricaTestes
{
    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum, typeof(ServicoControladorFertilNenhum))]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico, typeof(ServicoControladorFertilMotorHidraulico))]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, typeof(ServicoControladorFertilMotorHidraulicoDoisProdutos))]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, typeof(ServicoControladorFertilMotorHidraulicoTresProdutos))]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa, typeof(ServicoControladorFertilMotorEletrico))]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa, typeof(ServicoControladorFertilMotorEletricoTaxaFixa))]
    [InlineData(IdentidadeTipoControladorFertil.SimuladoraOperacao, typeof(ServicoControladorFertilSimulado))]
    [InlineData(IdentidadeTipoControladorFertil.PlacaIsoBus, typeof(ServicoControladorFertilIsoBus))]
    public void Criar_DaOServicoDeCadaTipo(IdentidadeTipoControladorFertil tipo, Type servico)
    {
        // A fresh host is built for each case, so no factory or device state is shared between
        // test cases.
        var fabrica = new HostFertil().Fabrica;

        // The controller type travels as a byte next to the application identity, so a service is
        // found only when both the Fertil application and the cast enum value match.
        Assert.IsType(servico, fabrica.Criar(new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte)tipo)));
    }

    [Fact]
    public void Criar_OutroTipoDeAplicacaoOuValorDesconhecido_DaNulo()
    {
        var fabrica = new HostFertil().Fabrica;

        // Each half is checked on its own here: a valid fertil value under application 99 gives
        // null.
        Assert.Null(fabrica.Criar(new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(99), (byte)IdentidadeTipoControladorFertil.MotorHidraulico)));
        // The Fertil application with the value 200 also gives null, because no service answers to
        // that value.
        Assert.Null(fabrica.Criar(new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, 200)));
    }
}

public class ComandosErrosTestes
{
    /// <summary>
    /// The four commands run one after another, in this order, against the same host and identity,
    /// and their results are gathered into one array. Each later test then requires every entry to
    /// share a single outcome.
    /// </summary>
    private static async Task<DomainEvent[]> Comandos(HostFertil host, IdentidadeDispositivoControlando identidade) =>
    [
        await host.Fabrica.ComandoControladorFertilPesoAlterado(identidade, true, 0, 30, 10, EnumProduto.Produto1, default),
        await host.Fabrica.ComandoControladorVolumeAlterado(identidade, true, 0, 5, 30, EnumProduto.Produto1, default),
        await host.Fabrica.ComandoFertilCapacidadeDoTanqueAlterado(identidade, 200, default),
        await host.Fabrica.ComandoControladorRpmTestAlterado(identidade, 0, true, 60, new Second(11), EnumProduto.Produto1, default),
    ];

    [Fact]
    public async Task Comandos_OutroTipoDeAplicacao_NaoEncontrado()
    {
        var host = new HostFertil();
        // Application 99 paired with a valid fertil value means the factory finds no controller
        // for any command.
        var identidade = new IdentidadeDispositivoControlando(new IdentidadeDispositivo(1),
            new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(99), (byte)IdentidadeTipoControladorFertil.MotorHidraulico));

        Assert.All(await Comandos(host, identidade), resultado => Assert.IsType<ControladorNaoEncontrado>(resultado));
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa)]
    public async Task Comandos_SemDispositivoInicializado_SemMudancas(IdentidadeTipoControladorFertil tipo)
    {
        var host = new HostFertil();
        // The device is registered but Inicializado is never called, so every command returns
        // AlteracaoRealizada.SemMudancas and not an error.
        var controlador = host.RegistrarDispositivo(tipo);

        Assert.All(await Comandos(host, controlador.DispositivoControlando.Identidade), resultado => Assert.Equal(AlteracaoRealizada.SemMudancas, resultado));
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa)]
    public async Task Comandos_DispositivoForaDoRepositorio_ControladorDesligado(IdentidadeTipoControladorFertil tipo)
    {
        // The device is registered on one host, while a second host, which never registered it,
        // initializes it and runs the commands. Every command must then report
        // ControladorDesligado.
        var controlador = new HostFertil().RegistrarDispositivo(tipo);
        var host = new HostFertil();
        // The null-forgiving operator is needed because Criar returns null for unknown identities;
        // these two types are known to resolve.
        await host.Fabrica.Criar(controlador.DispositivoControlando.Identidade.IdentidadeTipoControlador)!.Inicializado(controlador, default);

        Assert.All(await Comandos(host, controlador.DispositivoControlando.Identidade), resultado => Assert.IsType<ControladorDesligado>(resultado));
    }
}
