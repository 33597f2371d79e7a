/*
 * Checks the electric-motor types, whose services run on the wall clock, so these tests wait real
 * seconds between steps. They cover the dose rpm and its 95 % cap, the indicators built from
 * successive fixes, and stopping by weight command. They also cover reloading parameters, the
 * motor alarms, the timed rpm test and the tank deduction from reported turns.
 */
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados;
using Solribex.Maquina.Exemplo;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Testes;

/// <summary>
/// The electric services throttle by the wall clock in whole seconds: a motor command goes out at
/// most once every two, so these tests wait.
/// </summary>
public class EletricoTestes
{
    /// <summary>
    /// 2.1 s clears the two-second spacing with a tenth of a second to spare for the whole-second
    /// clock.
    /// </summary>
    private static Task EsperarComando() => Task.Delay(2100);

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa)]
    public async Task Controle_EnviaORpmDaDoseEVelocidade_SecaoDesligadaRecebeZero(IdentidadeTipoControladorFertil tipo)
    {
        var cenario = await Cenario.Iniciar(tipo);

        await EsperarComando();
        await cenario.Mover();
        // 14.4 is the same dose-and-speed rpm the hydraulic tests expect, 200 per ha at 2 m/s over
        // 6 m with 0.5 per turn.
        Assert.Equal(14.4f, cenario.Rpm(0), 3);
        await EsperarComando();
        await cenario.Mover();
        Assert.Equal(14.4f, cenario.Rpm(1), 3); // the same rpm, at the next command

        cenario.Controlador.Secoes[0].Status = false;
        await EsperarComando();
        await cenario.Servico.TrocouStatus(cenario.Controlador, new LocalControlador(0), default);
        Assert.Equal(0, cenario.Rpm(0));
    }

    [Fact]
    public async Task Indicadores_DistanciaAreaTemposVelocidadeMaximaERendimento()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa);
        var indicador = cenario.Controlador.Indicador;

        await cenario.Mover();
        // Waiting just over a second moves the whole-second clock on, so the time between the two
        // fixes is above zero.
        await Task.Delay(1050);
        await cenario.Mover(10.8f);
        // The 3 m of the second fix on the ground: the first only sets the start point.
        Assert.Equal(0.003 * 6 / 10, indicador.AreaTrabalhada!.Value.Value, 4);
        Assert.Equal(0.003, indicador.DistanciaTrabalhada!.Value.Value, 4);
        Assert.True(indicador.TempoProdutivo!.Value.Value > 0);
        // Rendimento is area per hour: the productive seconds divided by 3600 give hours.
        Assert.Equal(indicador.AreaTrabalhada.Value.Value / (indicador.TempoProdutivo.Value.Value / 3600), indicador.Rendimento!.Value, 2);

        await Task.Delay(1050);
        await cenario.Mover(0.5f);
        // The slow fix at 0.5 adds unproductive time.
        Assert.True(indicador.TempoImprodutivo!.Value.Value > 0);
        cenario.Controlador.Status = false;
        await Task.Delay(1050);
        await cenario.Mover(20);
        Assert.True(indicador.TempoEmTranslado!.Value.Value > 0);
        // The 20 driven with the controller off does not count, so the maximum stays at the 10.8
        // of the worked fix.
        Assert.Equal(10.8f, indicador.VelocidadeMaxima!.Value.Value);
    }

    [Fact]
    public async Task Controle_AcimaDoLimiteDeRpm_FicaEm95PorCentoForaDaJanelaDoAlarme()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa);
        cenario.Controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = 10;

        await EsperarComando();
        await cenario.Mover();

        // The dose asks for 14.4 rpm against a limit of 10, and the motor is held at 9.5, 95 % of
        // the limit.
        Assert.Equal(9.5f, cenario.Rpm(0), 3);
    }

    [Fact]
    public async Task Peso_PararEnviaMenosUmEDepoisZero()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa, 0);

        await cenario.Host.Fabrica.ComandoControladorFertilPesoAlterado(cenario.Identidade, false, 1, 30, 10, EnumProduto.Produto1, default);

        // Stopping sends -1 and then 0, in that order, both to the motor of section 1.
        Assert.Equal([-1f, 0f], cenario.Recebidos<AlterarComandoControladorMotorEletrico>().Select(m => m.Comando.RotacoesPorMinuto));
        Assert.All(cenario.Recebidos<AlterarComandoControladorMotorEletrico>(), m => Assert.Equal(HostFertil.Motor(1), m.IdentidadeComponente));
    }

    [Fact]
    public async Task Parametros_SaoRecarregadosDoCadastroEACalibracaoAtualizada()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa);

        await cenario.AlterarCadastro(parametros => (parametros.CalibracaoProdutoUm, parametros.QuantidadePulsosPorVoltaP1) = (0.25f, 120));
        Assert.Equal(0.25f, cenario.Controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm);
        Assert.Equal(120, cenario.Host.MotoresEletricos.Obter(cenario.Dispositivo, HostFertil.Motor(1)).Configuracao.PulsosPorVolta);

        await EsperarComando();
        await cenario.Mover();
        // A calibration of 0.25 instead of 0.5 means each turn carries half as much, so the same
        // dose needs 14.4 × 0.5 / 0.25 = 28.8 rpm.
        Assert.Equal(28.8f, cenario.Rpm(0), 3);
    }
}

/// <summary>
/// Each run waits over 20 s by the wall clock.
/// </summary>
public class EletricoAlarmesTestes
{
    [Fact]
    public async Task Alarmes_CorrenteValvulaSujaBobinaEsteiraERpmMaximo()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa);
        await cenario.Mover();
        // The alarm windows run from the service's start, by the wall clock: the longest is 20 s.
        await Task.Delay(20_500);

        cenario.Controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = 10;
        await cenario.Mover();
        Assert.Equal(9.5f, cenario.Rpm(0), 3); // held at 95 % of the limit

        cenario.Controlador.Status = false;
        await cenario.Host.MotoresEletricos.Relatar(cenario.Dispositivo, HostFertil.Motor(0), 0, 5, new StatusSaidaTransistor(Ampere: 0.2f, Potencia: 0.5f));
        await Task.Delay(1100);
        await cenario.Host.MotoresEletricos.Relatar(cenario.Dispositivo, HostFertil.Motor(0), 0, 0, new StatusSaidaTransistor(Ampere: 0.2f, Potencia: 89));

        // The alarms are compared distinct and ordered by value, so repeats and the order they
        // were raised in do not matter.
        Assert.Equal([FabricaIdentidadeAlarmeFertil.VelocidadeMaxima, FabricaIdentidadeAlarmeFertil.EsteiraParada, FabricaIdentidadeAlarmeFertil.InstabilidadeNaCorrete,
            FabricaIdentidadeAlarmeFertil.ValvulaSuja, FabricaIdentidadeAlarmeFertil.BobinaMotorDesconectado], cenario.Alarmes.Distinct().OrderBy(a => a.Valor));
    }
}

public class EletricoTesteDeRpmTestes
{
    [Fact]
    public async Task TesteDeRpm_AMediaMedidaViraOLimiteMaximo_TempoCurtoERecusado()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa, 0);
        var fabrica = cenario.Host.Fabrica;

        // A test time of 10 s is refused with SemMudancas and 11 s is accepted, so the time must
        // exceed 10 s. Both leave the motor stopped.
        Assert.Equal(AlteracaoRealizada.SemMudancas, await fabrica.ComandoControladorRpmTestAlterado(cenario.Identidade, 0, true, 60, new Second(10), EnumProduto.Produto1, default));
        Assert.Equal(0, cenario.Rpm(0)); // stopped again

        Assert.Equal(AlteracaoRealizada.Corretamente, await fabrica.ComandoControladorRpmTestAlterado(cenario.Identidade, 0, true, 60, new Second(11), EnumProduto.Produto1, default));
        Assert.Equal(60, cenario.Controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1);
        Assert.Equal(0, cenario.Rpm(0)); // stopped at the end
    }
}

public class EletricoTanqueTestes
{
    [Fact]
    public async Task Tanque_CadaPassoDescontaSoOProdutoUsadoDesdeOAnterior()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa);
        // The 1000 is added to a new session's 0.
        await cenario.Host.Fabrica.ComandoFertilCapacidadeDoTanqueAlterado(cenario.Identidade, 1000, default);
        // The tank is first checked once the 20 s summary interval has passed, by the wall clock.
        await Task.Delay(20_500);

        // The first report, at 1000 turns, sets the base, and the second adds 200 turns, so 200 ×
        // 0.5 takes 100 from the 1000. The two moves that follow must not take it again.
        await cenario.Relatar(0, voltas: 1000);
        await Task.Delay(1100);
        await cenario.Relatar(0, voltas: 1200);
        await cenario.Mover();
        await cenario.Mover();

        Assert.Equal(900, cenario.Controlador.Indicador.QuantidadeProduto1); // 200 turns × 0.5, once
    }
}
