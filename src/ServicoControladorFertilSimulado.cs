/*
 * Simulates a fertilizer controller. On each control pass it turns the commanded dose of product
 * one, ground speed, section width and a calibration factor into a motor RPM for each section,
 * then sends it over the bus to that section's electric motor component. Inicializado runs the
 * base initialization first and then subscribes to depth-sensor and fertilizer-tube sensor status
 * events. Those handlers restore the controller from the repository and raise alarms through the
 * alarm-report service. The subscriptions live in one field that each Inicializado call replaces
 * and Dispose releases.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;

namespace Solribex.Maquina.Controladores.Modelo.Fertil
{
    /// <summary>
    /// The base receives a fixed controller type identity: the Fertil application combined with
    /// EnumFertilTipoControlador.SimuladoraOperacao.
    /// </summary>
    public class ServicoControladorFertilSimulado : ServicoControladorEspecificoFertilBase
    {
        /// <summary>
        /// Holds the two event subscriptions made by the latest Inicializado call; null until that
        /// first runs.
        /// </summary>
        private DisposableContainer disposable;

        /// <summary>
        /// No state of its own is set here; the event subscriptions only exist once Inicializado
        /// has run.
        /// </summary>
        public ServicoControladorFertilSimulado(Framework.Aplicacao.Messaging.Bus bus,
                                                Controladores.Modelo.AgregadoControladores.RepositorioControlador<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
                                                                                                                   Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
                                                                                                                   Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
                                                                                                                   Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil,
                                                                                                                   Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil,
                                                                                                                   Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.SensoresFertil,
                                                                                                                   ComandoFertil> repositorioControlador,
                                                Controladores.Modelo.AgregadoApontamentosAlarme.ServicoApontamentoAlarme<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
                                                                                                                         Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
                                                                                                                         Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
                                                                                                                         Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil,
                                                                                                                         Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil,
                                                                                                                         Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.SensoresFertil,
                                                                                                                         ComandoFertil> servicoApontamentoAlarme,
                                                Controladores.Modelo.AgregadoApontamentosAlarmeResumido.ServicoApontamentoAlarmeResumido<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
                                                                                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
                                                                                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
                                                                                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil,
                                                                                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil,
                                                                                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.SensoresFertil,
                                                                                                                             ComandoFertil> servicoApontamentoAlarmeResumido) : base(bus,
                  new Maquina.Mensagens.ModuloControlador.TiposControlador.Dados.IdentidadeTipoControlador(Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil,
                                                                                                            (byte)EnumFertilTipoControlador.SimuladoraOperacao),
                                                                                          repositorioControlador,
                                                                                          servicoApontamentoAlarme,
                                                                                          servicoApontamentoAlarmeResumido)
        {
        }

        public override void Dispose()
        {
            // The base is disposed before the subscriptions; the null-conditional call covers a
            // service that was never initialized.
            base.Dispose();
            disposable?.Dispose();
        }

        public override async Task Inicializado(Controlador<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
                                                            Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
                                                            Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
                                                            Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil,
                                                            Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil,
                                                            Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.SensoresFertil,
                                                            ComandoFertil> ctrl,
                                                CancellationToken cancellationToken)
        {
            await base.Inicializado(ctrl, cancellationToken).NoSync();
            // Releases subscriptions from an earlier call before registering new ones, so
            // initializing twice does not leave two sets of handlers attached.
            disposable?.Dispose();
            // Both registrations are collected in a new container, and only then is it published
            // to the field.
            DisposableContainer disposableContainer = new();
            disposableContainer.Add(Bus.RegisterEventHandler<Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos.StatusSensorProfundidadeAlterado>(EventoStatusSensorProfundidadeAlterado));
            disposableContainer.Add(Bus.RegisterEventHandler<Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos.StatusSensorAduboAlterado>(EventoStatusSensorAduboAlterado));
            disposable = disposableContainer;
        }

        protected override async Task Controlando(Controlador<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil,
                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil,
                                                             Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.SensoresFertil,
                                                             ComandoFertil> controlador,
                                                  CancellationToken cancellationToken)
        {
            // Acts only when this service's identity matches the device being controlled and no
            // cancellation is pending; otherwise it returns without even running the base pass.
            if (Identidade != controlador.DispositivoControlando.Identidade || cancellationToken.IsCancellationRequested) return;
            await base.Controlando(controlador, cancellationToken).NoSync();

            // Ground speed is converted to metres per second before it enters the RPM formula.
            float velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
            // Only product one's dose is used; every section's motor is driven from this single
            // value.
            float doseTeorica = controlador.Comando.Comando.DoseProduto1;
            // True only when at least one section lacks a product-one calibration (null or zero)
            // and the device-level calibration is also missing; every section then gets 0 RPM. As
            // a result, a section's own calibration is read below only when every section has a
            // nonzero one.
            bool setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoUm == null || x.Parametros.CalibracaoProdutoUm == 0) &&
                                    (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == 0);
            // The index i is used in parallel across controlador.Secoes, SessaoDeTrabalho.Secoes
            // and DispositivoControlando.Secoes. Each of those lists must therefore hold at least
            // as many entries as the device's section list.
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                // A switched-off section gets 0. Otherwise the RPM is dose × speed × width × 60 /
                // (calibration × 10000). The device calibration wins whenever it is nonzero, and
                // the section's own value is the fallback. Example: dose 200, speed 2, width 0.5
                // and calibration 5 give 12000 / 50000 = 0.24.
                float rpm = !controlador.Secoes[i].Status || setRpmToZero ? 0 :
                                doseTeorica *
                                velocidade *
                                (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value *
                                60 / ((controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm.Value) * 10000);
                // A section with no motor component identity gets no command, even though its RPM
                // was computed.
                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
                {
                    // Commands are sent one section at a time, each awaited before the next;
                    // cancellation stops the remaining sends.
                    await Bus.Send(new Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.AlterarComandoControladorMotorEletrico(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                                                                                                                                                       controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente,
                                                                                                                                                       new(rpm)), cancellationToken).NoSync();
                }
            }
        }

        /// <summary>
        /// Ignores events until this service has an identity.
        /// </summary>
        private async Task EventoStatusSensorProfundidadeAlterado(Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos.StatusSensorProfundidadeAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null) return;

            // The controller is reloaded from the repository on each event, so checks use its
            // current stored state; a missing controller ends the handler.
            var controlador = await RepositorioControlador.Restaurar(Identidade, cancellationToken).NoSync();
            if (controlador == null) return;
            // Only the device-level depth sensor, ComponenteTeorico1 of the controlling device, is
            // checked. Its limits come from the applying device's sensor goals. Example: with
            // Maximo 10, Minimo 5 and Desvio 1, a reading of 11.5 raises the maximum alarm and 3.9
            // raises the minimum one. A reading of 11 or 4 raises nothing, because both
            // comparisons are strict.
            if (notification.IdentidadeComponente == controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            {
                // The deviation widens both limits, so a reading must go past maximum + deviation
                // before it counts as too deep, or below minimum - deviation before it counts as
                // too shallow.
                if (notification.StatusSensorProfundidade.Valor > controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Maximo + controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    // The reading itself is reported as the alarm value. Here 0 goes in the slot
                    // where the tube handler passes a one-based section number.
                    await ServicoApontamentoAlarme.Criar(Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada,
                                                         notification.StatusSensorProfundidade.Valor,
                                                         0,
                                                         controlador,
                                                         true,
                                                         cancellationToken).NoSync();
                }
                else if (notification.StatusSensorProfundidade.Valor < controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Minimo - controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    // Mirrors the maximum case, with the same value and slot arguments.
                    await ServicoApontamentoAlarme.Criar(Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada,
                                                         notification.StatusSensorProfundidade.Valor,
                                                         0,
                                                         controlador,
                                                         true,
                                                         cancellationToken).NoSync();
                }
            }
        }

        /// <summary>
        /// Reloads the controller, then checks every section whose tube sensor, ComponenteTeorico1,
        /// is the notifying component. There is no break, so several matching sections each raise
        /// their own alarm.
        /// </summary>
        private async Task EventoStatusSensorAduboAlterado(Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos.StatusSensorAduboAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null) return;

            var controlador = await RepositorioControlador.Restaurar(Identidade, cancellationToken).NoSync();
            if (controlador == null) return;
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoe = controlador.DispositivoControlando.Secoes[i];
                if (dispositivoControlandoSecoe.ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    // Alarms only when the section is switched on while its sensor reports not
                    // enabled; a disabled sensor on a switched-off section is ignored.
                    if (controlador.Secoes[i].Status && !notification.StatusSensorAdubo.EstaHabilitado)
                    {
                        // Inside this branch EstaHabilitado is false, so the reported value is
                        // always 0. The section number is one-based: index 2 is reported as 3.
                        await ServicoApontamentoAlarme.Criar(Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo,
                                                             notification.StatusSensorAdubo.EstaHabilitado ? 1 : 0,
                                                             (byte)(i + 1),
                                                             controlador,
                                                             true,
                                                             cancellationToken).NoSync();
                    }
                }
            }
        }
    }
}
