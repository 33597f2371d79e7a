using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Exemplo;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;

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
        var fabrica = new HostFertil().Fabrica;

        Assert.IsType(servico, fabrica.Criar(new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte)tipo)));
    }

    [Fact]
    public void Criar_OutroTipoDeAplicacaoOuValorDesconhecido_DaNulo()
    {
        var fabrica = new HostFertil().Fabrica;

        Assert.Null(fabrica.Criar(new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(99), (byte)IdentidadeTipoControladorFertil.MotorHidraulico)));
        Assert.Null(fabrica.Criar(new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, 200)));
    }
}
