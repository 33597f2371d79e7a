namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// Electric-motor controller with a fixed rate: it works as the electric-motor controller, but its
/// control pass always applies the command's dose, never a variable-rate map's dose.
/// </summary>
public class ServicoControladorFertilMotorEletricoTaxaFixa : ServicoControladorFertilMotorEletrico
{
    public ServicoControladorFertilMotorEletricoTaxaFixa(Bus bus, Maquina.Controladores.Modelo.AgregadoControladores.ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador, ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme, ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido) : base(bus, servicoControlador, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido, (byte)EnumFertilTipoControlador.MotorEletricoComTaxaFixa)
    {
    }

    protected override Task Controlando(Maquina.Controladores.Modelo.AgregadoControladores.Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
    {
        // A loaded map switches the command to variable rate; a fixed-rate controller switches it
        // back, so the base pass takes the command's dose.
        if (Identidade == controlador.DispositivoControlando.Identidade)
            controlador.Comando.Comando.TaxaVariada = false;

        return base.Controlando(controlador, cancellationToken);
    }
}
