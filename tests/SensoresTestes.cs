/*
 * Checks what motor status reports and sensor readings do to the controller: the real rpm, dose
 * and dose error per product and per section, and the applied quantity. It also checks the alarms
 * for a stopped belt, a low tank, maximum rpm, dose error, depth and an idle fertilizer tube. Each
 * alarm is raised once per window, so several tests call Esperar before expecting a new one.
 */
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
        cenario.Controlador.DispositivoControlando.Secoes[0].Parametros.CalibracaoProdutoUm = 0.25f; // the device's 0.5 drives the motors
        await cenario.Mover();

        await cenario.Relatar(0, voltas: 40);

        var sensores = cenario.Controlador.Sensores;
        // At 14.4 rpm × 0.5 the motor gives 7.2 per minute, and at 2 m/s over 6 m the machine
        // covers 0.072 ha per minute. That makes the dose 100, half the 200 asked for, hence the
        // -50 % error. Over one 3 m section the dose is 200 and the error is 0.
        Assert.Equal(14.4f, sensores.RpmRealUm!.Value, 3);
        Assert.Equal(20, cenario.Controlador.Indicador.QuantidadeProduto1!.Value, 3); // 40 turns × 0.5 in a new session
        Assert.Equal(100, sensores.DoseRealUm!.Value, 3); // over the whole 6 m
        Assert.Equal(-50, sensores.ErroDaDoseUm!.Value, 3);
        Assert.Equal(200, cenario.Controlador.Secoes[0].Sensores.DoseRealUm!.Value, 3); // over the section's 3 m
        Assert.Equal(0, cenario.Controlador.Secoes[0].Sensores.ErroDaDoseUm!.Value, 3);
        Assert.Empty(cenario.Alarmes);
    }

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico)]
    public async Task StatusDoMotor_AlarmesDeEsteiraParadaTanqueBaixoERpmMaximo_UmPorJanela(IdentidadeTipoControladorFertil tipo)
    {
        var cenario = await Cenario.Iniciar(tipo);
        await cenario.Mover();
        cenario.Controlador.Sensores.NivelAtualDoTanqueP1 = new Kilogram(950);
        await cenario.Relatar(0);
        Assert.Empty(cenario.Alarmes); // a nearly full tank

        cenario.Controlador.Sensores.NivelAtualDoTanqueP1 = new Kilogram(50);
        cenario.Controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = 10;

        // The level 50 and the belt at 0 rpm raise one alarm each, and the second identical report
        // adds no repeat in the same window. 0 rpm does not pass the limit of 10, and the summary
        // records the level 50 as its value.
        await cenario.Relatar(0, rpm: 0);
        await cenario.Relatar(0, rpm: 0);
        Assert.Equal([FabricaIdentidadeAlarmeFertil.EsteiraParada, FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1], cenario.Alarmes);
        Assert.Equal(50, cenario.Host.AlarmesResumidos.Apontamentos.Single().Valor);

        // A new window is needed before the 20 rpm report, above the limit of 10, can raise the
        // maximum rpm alarm.
        cenario.Esperar();
        await cenario.Relatar(0, rpm: 20);
        Assert.Contains(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, cenario.Alarmes);
    }

    [Fact]
    public async Task StatusDoMotor_OTanqueDoProduto2LeONivelDoProduto2()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos);
        cenario.Controlador.Sensores.NivelAtualDoTanqueP1 = new Kilogram(50);
        // A low product 1 level does not raise product 2's tank alarm; only product 2's own level
        // does.
        await cenario.Relatar(0, produto: 2);
        Assert.DoesNotContain(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP2, cenario.Alarmes);

        cenario.Controlador.Sensores.NivelAtualDoTanqueP2 = new Kilogram(50);
        await cenario.Relatar(0, produto: 2);
        Assert.Contains(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP2, cenario.Alarmes);
    }

    [Fact]
    public async Task StatusDoMotor_TresProdutos_CadaMotorMudaSoOSeuProduto()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos);
        await cenario.Mover();
        await cenario.Relatar(0, voltas: 40);

        // Product 3's motor at half the rpm gives half its dose, 50, and leaves product 1's rpm,
        // dose and quantity as they were.
        await cenario.Relatar(0, voltas: 40, rpm: 7.2f, produto: 3);

        var sensores = cenario.Controlador.Sensores;
        Assert.Equal(14.4f, sensores.RpmRealUm!.Value, 3);
        Assert.Equal(100, sensores.DoseRealUm!.Value, 3);
        Assert.Equal(50, sensores.DoseRealTres!.Value, 3);
        Assert.Equal(20, cenario.Controlador.Indicador.QuantidadeProduto1!.Value, 3);
    }

    /// <summary>
    /// Each product targets 14.4 rpm, so 7.2 is 50 % under and 21.6 is 50 % over, both beyond the
    /// allowed deviation, while 14.4 is on target.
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
        await cenario.Relatar(0); // raises nothing, so it leaves the alarm windows open

        await cenario.Profundidade(31);  // the deviation of 2 widens the limits 10 and 30
        await cenario.Profundidade(9);
        Assert.Empty(cenario.Alarmes);

        // 33 and 7 lie past the widened limits of 32 and 8, with the alarm window passed between
        // them.
        await cenario.Profundidade(33);
        cenario.Esperar();
        await cenario.Profundidade(7);
        // Section 0 is off, so its idle tube raises nothing. Section 1 is on, and the single
        // apontamento numbers it 2, counting sections from 1.
        cenario.Controlador.Secoes[0].Status = false;
        await cenario.SensorAdubo(0, false);
        await cenario.SensorAdubo(1, false);

        Assert.Equal([FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada, FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada,
            FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo], cenario.Alarmes.OrderBy(a => a.Valor));
        Assert.Equal(2, cenario.Host.Alarmes.Apontamentos.Single(a => a.Identidade == FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo).Secao);
    }
}
