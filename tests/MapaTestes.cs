/*
 * Tests how a polygon dose map drives the fertil rate. A scenario starts with a planned map, its
 * position is moved, and Mover recomputes the motor rpm and theoretical dose. The tests cover a
 * position inside a zone, a position outside all zones, a fixed-rate electric motor, and a
 * planning record that loads no map.
 */
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Testes;

public class MapaTestes
{
    /// <summary>A square zone about 220 m wide around a point, with one dose for product 1.</summary>
    private static ShapePoligono Zona(double longitude, double latitude, float dose) => new(new Poligono(
    [
        new Position2D(longitude - 0.001, latitude - 0.001), new Position2D(longitude + 0.001, latitude - 0.001),
        new Position2D(longitude + 0.001, latitude + 0.001), new Position2D(longitude - 0.001, latitude + 0.001),
    ]), dose);

    /// <summary>
    /// The centres are 0.01 degrees of longitude apart, while each zone spans only 0.002. The zones
    /// end at -47.901 and -47.909 and do not overlap.
    /// </summary>
    private static readonly ShapePoligono[] Mapa = [Zona(-47.9, -15.8, 300), Zona(-47.91, -15.8, 100)];

    /// <summary>
    /// The position is copied with `with`, so the rest of the status is kept. The latitude stays at
    /// -15.8, the centre of both zones.
    /// </summary>
    private static void Levar(Cenario cenario, double longitude) =>
        cenario.Controlador.StatusPosicao = cenario.Controlador.StatusPosicao with { Posicao = new Position2D(longitude, -15.8) };

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    public async Task Mapa_ADoseVemDoPoligonoQueContemAPosicao(IdentidadeTipoControladorFertil tipo)
    {
        var cenario = await Cenario.Iniciar(tipo, 200, Mapa);
        Assert.True(cenario.Controlador.Comando.Comando.TaxaVariada);

        await cenario.Mover();
        // The first Mover already gives the 300-dose rate, so the scenario starts inside the zone
        // at -47.9. Later, 7.2 rpm is one third of 21.6, matching dose 100 against 300.
        Assert.Equal(21.6f, cenario.Rpm(0), 3);

        Levar(cenario, -47.91);
        await cenario.Mover();
        Assert.Equal(7.2f, cenario.Rpm(0), 3);
    }

    [Fact]
    public async Task Mapa_ForaDeTodosOsPoligonos_MantemADoseAnterior()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico, 200, Mapa);
        await cenario.Mover();

        // Longitude -47.5 lies outside both zones. The theoretical dose keeps the 300 set by the
        // previous Mover.
        Levar(cenario, -47.5);
        await cenario.Mover();

        Assert.Equal(300, cenario.Controlador.Sensores.DoseTeoricaUm);
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa, 300)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa, 200)]
    public async Task Mapa_OMotorEletricoDeTaxaFixaMantemADoseDoComando(IdentidadeTipoControladorFertil tipo, float dose)
    {
        var cenario = await Cenario.Iniciar(tipo, 200, Mapa);

        await cenario.Mover();

        Assert.Equal(dose, cenario.Controlador.Sensores.DoseTeoricaUm);
    }

    [Theory]
    [InlineData(6, false)]
    [InlineData(5, true)]
    public async Task Mapa_SemPoligonosOuOutroPlanejamento_NaoCarrega(int codigo, bool registrado)
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);
        var planejamento = new InformacaoPlanejamento(codigo, "outro");
        if (registrado)
            cenario.Host.Planejamento.Registrar(planejamento, Mapa);
        // The work assignment is set before TrocouTrabalhoPorAplicacao is called, so the service
        // reads the new planning.
        cenario.Controlador.TrabalhoPorAplicacao = new TrabalhoPorAplicacao(planejamento);

        await cenario.Servico.TrocouTrabalhoPorAplicacao(cenario.Controlador, default);
        await cenario.Mover();

        // In both cases, code 6 left unregistered and code 5 registered with the map, variable
        // rate stays off. The rpm of 14.4 then comes from the command, not from a zone.
        Assert.False(cenario.Controlador.Comando.Comando.TaxaVariada);
        Assert.Equal(14.4f, cenario.Rpm(0), 3);
    }
}
