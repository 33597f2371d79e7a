using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Mathematics.Model.Dimensions.Mass;

namespace Solribex.Maquina.Testes;

public class SensoresTestes
{
    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    public async Task StatusDoMotor_DaORpmEADoseReaisOErroEAQuantidadeAplicada(IdentidadeTipoControladorFertil tipo)
    {
        var cenario = await Cenario.Iniciar(tipo);
        await cenario.Mover();

        // A report of 40 turns at the default rpm.
        await cenario.Relatar(0, voltas: 40);

        var sensores = cenario.Controlador.Sensores;
        Assert.Equal(14.4f, sensores.RpmRealUm!.Value, 3);
        Assert.Equal(120, cenario.Controlador.Indicador.QuantidadeProduto1!.Value, 3); // 100 + 40 turns × 0.5
        Assert.Equal(100, sensores.DoseRealUm!.Value, 3); // over the whole 6 m
        // The error is a percentage: 100 against the dose of 200 gives (100 - 200) / 200 = -50 %.
        Assert.Equal(-50, sensores.ErroDaDoseUm!.Value, 3);
        Assert.Equal(200, cenario.Controlador.Secoes[0].Sensores.DoseRealUm!.Value, 3); // over the section's 3 m
        Assert.Equal(0, cenario.Controlador.Secoes[0].Sensores.ErroDaDoseUm!.Value, 3);
        Assert.Empty(cenario.Alarmes);
    }

    [Fact]
    public async Task StatusDoMotor_AlarmesDeEsteiraParadaTanqueBaixoERpmMaximo_UmPorJanela()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);
        await cenario.Mover();
        cenario.Controlador.Sensores.NivelAtualDoTanqueP1 = new Kilogram(950);
        cenario.Controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = 10;

        // Two identical reports still give each alarm once, because one alarm is raised per
        // window.
        await cenario.Relatar(0, rpm: 0);
        await cenario.Relatar(0, rpm: 0);
        Assert.Equal([FabricaIdentidadeAlarmeFertil.EsteiraParada, FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1], cenario.Alarmes);
        Assert.Equal(50, cenario.Host.AlarmesResumidos.Apontamentos.Single().Valor);

        // A new window lets the 20 rpm report, above the limit of 10, raise its alarm.
        cenario.Esperar();
        await cenario.Relatar(0, rpm: 20);
        Assert.Contains(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, cenario.Alarmes);
    }

    [Fact]
    public async Task StatusDoMotor_OTanqueDoProduto2LeONivelDoProduto2()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos);
        // Product 1's tank level must not trigger the product 2 alarm.
        cenario.Controlador.Sensores.NivelAtualDoTanqueP1 = new Kilogram(950);
        await cenario.Relatar(0, produto: 2);
        Assert.DoesNotContain(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP2, cenario.Alarmes);

        cenario.Controlador.Sensores.NivelAtualDoTanqueP2 = new Kilogram(950);
        await cenario.Relatar(0, produto: 2);
        Assert.Contains(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP2, cenario.Alarmes);
    }

    /// <summary>
    /// Every product is commanded at 14.4. At 7.2 a product is 50 % under and at 21.6 it is 50 %
    /// over, and both raise the alarm. At 14.4 it matches and raises nothing.
    /// </summary>
    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, 1, 14.4f, false)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, 2, 7.2f, true)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, 1, 21.6f, true)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, 3, 7.2f, true)]
    public async Task StatusDoMotor_ErroDeDoseAlemDoDesvioDaAlarme(IdentidadeTipoControladorFertil tipo, int produto, float rpm, bool alarme)
    {
        var cenario = await Cenario.Iniciar(tipo);
        await cenario.Mover();

        await cenario.Relatar(0, rpm: rpm, produto: produto);

        Assert.Equal(alarme, cenario.Alarmes.Contains(FabricaIdentidadeAlarmeFertil.DoseRealAcimadoErrodaDose));
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos)]
    [InlineData(IdentidadeTipoControladorFertil.SimuladoraOperacao)]
    [InlineData(IdentidadeTipoControladorFertil.PlacaIsoBus)]
    public async Task Sensores_ProfundidadeForaDosLimitesETuboDesligadoEmSecaoLigada_DaoAlarme(IdentidadeTipoControladorFertil tipo)
    {
        var cenario = await Cenario.Iniciar(tipo);
        await cenario.Mover();

        // The limits are 12 to 32. The readings 31 and 12.5 are inside, and 33 and 11.5 are
        // outside.
        await cenario.Profundidade(31);  // the limits 10 and 30 are both shifted by the deviation of 2
        cenario.Esperar();
        await cenario.Profundidade(12.5f);
        Assert.Empty(cenario.Alarmes);

        cenario.Esperar();
        await cenario.Profundidade(33);
        cenario.Esperar();
        await cenario.Profundidade(11.5f);
        // With section 1 off, its sensor going off raises nothing. Sensor 0, in a section that is
        // on, raises the tube alarm.
        cenario.Controlador.Secoes[1].Status = false;
        await cenario.SensorAdubo(1, false);
        await cenario.SensorAdubo(0, false);

        Assert.Equal([FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada, FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada,
            FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo], cenario.Alarmes.OrderBy(a => a.Valor));
        Assert.Equal(1, cenario.Host.Alarmes.Apontamentos.Single(a => a.Identidade == FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo).Secao);
    }
}
