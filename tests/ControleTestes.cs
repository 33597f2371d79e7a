/*
 * Checks the control loop mostly for non-electric types: moving the machine sends each section's
 * motor the rpm for the dose and speed, while switched-off or uncalibrated sections get 0. It also
 * checks that a command already matching the motor's reading is not resent and that another
 * device's events are ignored. Finally it checks that worked distance counts each step once and
 * leaves out distance driven with the controller off.
 */
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;

namespace Solribex.Maquina.Testes;

public class ControleTestes
{
    private const float Rpm = 14.4f; // 200 per ha × 2 m/s × 3 m × 60 / (0.5 × 10000)

    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum, 1)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico, 1)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, 2)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, 3)]
    [InlineData(IdentidadeTipoControladorFertil.SimuladoraOperacao, 1)]
    [InlineData(IdentidadeTipoControladorFertil.PlacaIsoBus, 1)]
    public async Task Controle_EnviaORpmDaDoseEVelocidade_SecaoDesligadaRecebeZero(IdentidadeTipoControladorFertil tipo, int produtos)
    {
        var cenario = await Cenario.Iniciar(tipo);

        await cenario.Mover();
        for (var produto = 1; produto <= produtos; produto++)
        {
            // The three-decimal tolerance absorbs the float rounding of 14.4.
            Assert.Equal(Rpm, cenario.Rpm(0, produto), 3);
            Assert.Equal(Rpm, cenario.Rpm(1, produto), 3);
            await cenario.Relatar(0, produto: produto);
        }
        cenario.Controlador.Secoes[1].Status = false;
        // The status change alone, without a new fix, is enough to send the changed commands.
        await cenario.Servico.TrocouStatus(cenario.Controlador, new LocalControlador(1), default);

        for (var produto = 1; produto <= produtos; produto++)
        {
            Assert.Equal(Rpm, cenario.Rpm(0, produto), 3);
            Assert.Equal(0, cenario.Rpm(1, produto));
        }

        // Section 0's motor reports the same rpm that section 1 needs again.
        cenario.Controlador.Secoes[1].Status = true;
        await cenario.Servico.TrocouStatus(cenario.Controlador, new LocalControlador(1), default);
        for (var produto = 1; produto <= produtos; produto++)
            Assert.Equal(Rpm, cenario.Rpm(1, produto), 3);
    }

    [Fact]
    public async Task Controle_SecaoSemCalibracao_ZeraTodasAsSecoesDoMotorHidraulico()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);
        await cenario.Mover();
        await cenario.Relatar(0);

        // Only section 1's own calibration is cleared, yet the next move sets both sections of the
        // hydraulic motor to 0.
        cenario.Controlador.DispositivoControlando.Secoes[1].Parametros.CalibracaoProdutoUm = null;
        await cenario.Mover();

        Assert.Equal(0, cenario.Rpm(0));
        Assert.Equal(0, cenario.Rpm(1));
    }

    [Fact]
    public async Task Controle_ComandoIgualALeituraDoMotor_NaoReenvia()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);
        await cenario.Mover();
        await cenario.Relatar(0);
        // Once both motors have reported the commanded rpm, the next move finds no difference and
        // sends nothing.
        await cenario.Relatar(1);
        var enviados = cenario.Recebidos<AlterarComandoControladorMotor>().Count;

        await cenario.Mover();

        Assert.Equal(enviados, cenario.Recebidos<AlterarComandoControladorMotor>().Count);
    }

    [Fact]
    public async Task Servico_OutroDispositivo_NaoEControlado()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulico);
        // A second device, numbered 2, moved at 7.2 (the 2 m/s of the dose) and given a command
        // change, must not make the scenario's controller send any motor command.
        var outro = cenario.Host.RegistrarDispositivo(IdentidadeTipoControladorFertil.MotorHidraulico, numero: 2);
        outro.StatusPosicao = Exemplo.HostFertil.Mover(outro, 7.2f, outro.StatusPosicao.Horario);
        var enviados = cenario.Recebidos<AlterarComandoControladorMotor>().Count;

        await cenario.Servico.TrocouPosicao(outro, default);
        await cenario.Servico.TrocouComando(outro, default);

        Assert.Equal(enviados, cenario.Recebidos<AlterarComandoControladorMotor>().Count);
    }

    [Fact]
    public async Task Controle_DoisProdutosSemCalibracaoDoProduto2_SoOProduto2Para()
    {
        var cenario = await Cenario.Iniciar(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos);
        var dispositivo = cenario.Controlador.DispositivoControlando;
        // With product 2 uncalibrated on the device and on every section, only its motor stops,
        // and product 1 keeps the full Rpm.
        dispositivo.Parametros.CalibracaoProdutoDois = null;
        dispositivo.Secoes.ForEach(secao => secao.Parametros.CalibracaoProdutoDois = null);

        await cenario.Mover();

        Assert.Equal(Rpm, cenario.Rpm(0), 3);
        Assert.Equal(0, cenario.Rpm(0, produto: 2));
    }

    /// <summary>
    /// Three fixes of 2 m, a command change, 20 m driven switched off and one more fix. The
    /// services that measure between two fixes count from the second fix on.
    /// </summary>
    [Theory]
    [InlineData(IdentidadeTipoControladorFertil.Nenhum, 8)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulico, 4)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom2Produtos, 8)]
    [InlineData(IdentidadeTipoControladorFertil.MotorHidraulicoCom3Produtos, 8)]
    [InlineData(IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa, 4)]
    [InlineData(IdentidadeTipoControladorFertil.SimuladoraOperacao, 8)]
    [InlineData(IdentidadeTipoControladorFertil.PlacaIsoBus, 8)]
    public async Task Posicao_CadaPassoTrabalhadoContaUmaVezEOTransladoNao(IdentidadeTipoControladorFertil tipo, double metros)
    {
        var cenario = await Cenario.Iniciar(tipo);
        for (var fixo = 0; fixo < 3; fixo++)
            await cenario.Mover();
        // A command change between fixes must not count a step a second time.
        await cenario.Servico.TrocouComando(cenario.Controlador, default);

        cenario.Controlador.Status = false;
        // 72, ten times the 7.2 of a normal fix, gives the 20 m, driven with the controller off.
        await cenario.Mover(72);
        cenario.Controlador.Status = true;
        await cenario.Mover();

        // The indicator holds kilometres, hence the division by 1000, compared to 4 decimals.
        Assert.Equal(metros / 1000, cenario.Controlador.Indicador.DistanciaTrabalhada!.Value.Value, 4);
    }
}
