/*
 * Drives a two-product fertilizer applicator in two directions. In one, it turns doses, speed,
 * width and calibration into rpm commands for each section's product-1 motor (ComponenteTeorico0)
 * and product-2 motor (ComponenteTeorico2). In the other, it turns motor, depth and
 * fertilizer-tube status events back into real doses, accumulated quantities and alarms.
 * TrocouPosicao, TrocouStatus, TrocouComando and Finalizado each call Controlando, which
 * recomputes and sends the rpm for every section. Inicializado subscribes three bus event
 * handlers, kept in a container that Dispose releases. Public Comando methods send one-off motor
 * commands for weighing, rpm tests and volume checks, and lastPosition and zone carry position
 * state between calls.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Mathematics.Infraestrutura.KDTree.Constrained.DoublePrecision;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;

namespace Solribex.Maquina.Controladores.Modelo.Fertil
{
    /// <summary>
    /// Specialises the fertilizer base service for the two-product motor controller type; all its
    /// work goes through the bus and through the controller repository held by servicoControlador.
    /// </summary>
    public class ServicoControladorFertilMotorHidraulicoDoisProdutos : ServicoControladorEspecificoFertilBase
    {
        /// <summary>
        /// Used here only to register the event handlers in Inicializado; commands are sent through
        /// the inherited Bus property.
        /// </summary>
        private readonly Bus bus;
        /// <summary>
        /// Position time of the last simulated alarm; it starts at construction time, so the first
        /// one needs 40 seconds of position time after that.
        /// </summary>
        private SolribexEpochDateTime alarmeSimulado = SolribexEpochDateTime.Now;
        /// <summary>
        /// Position time of the last simulated summary alarm, compared against a 25-second interval
        /// in GerarAlarmeResumidoSimulado.
        /// </summary>
        private SolribexEpochDateTime alarmeResumidoSimulado = SolribexEpochDateTime.Now;
        /// <summary>
        /// Gives access to the controller repository: ObterParaSalvar or Restaurar load the
        /// controller and Salvar persists it.
        /// </summary>
        private readonly ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador;
        /// <summary>
        /// Holds the current event subscriptions; it is null until Inicializado runs and is
        /// replaced on each later run.
        /// </summary>
        private DisposableContainer disposable;
        /// <summary>
        /// Previous GPS position kept across TrocouPosicao calls, used to measure the distance
        /// travelled between two updates.
        /// </summary>
        Position2D? lastPosition;
        /// <summary>
        /// UTM zone copied from the controller in TrocouPosicao when it is set and differs;
        /// TaskTaxaVariada uses it to convert a geographic position to metres.
        /// </summary>
        UtmZone zone;
        /// <summary>
        /// Builds the controller identity from the fertilizer application type and the two-product
        /// motor controller type, and hands the shared repository and both alarm services to the
        /// base.
        /// </summary>
        public ServicoControladorFertilMotorHidraulicoDoisProdutos(Bus bus, ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador, ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme, ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido) : base(bus, new(FabricaIdentidadeTipoAplicacao.Fertil, (byte)EnumFertilTipoControlador.MotorHidraulicoCom2Produtos), servicoControlador.Repositorio, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido)
        {
            this.bus = bus;
            this.servicoControlador = servicoControlador;
        }


        /// <summary>
        /// Libera assinaturas de eventos e outros recursos previamente mantidos pela instância.
        /// </summary>
        public override void Dispose()
        {
            // The event subscriptions are released before the base resources; the null-conditional
            // call covers a Dispose that runs before Inicializado has created the container.
            disposable?.Dispose();
            base.Dispose();
        }
        public override async Task Inicializado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            // The base initialisation completes before any handler is registered.
            await base.Inicializado(ctrl, cancellationToken).NoSync();
            // New subscriptions are gathered in a fresh container, so a repeated Inicializado call
            // replaces the earlier subscriptions rather than adding to them.
            var container = new DisposableContainer();
            // Motor status reports drive real rpm, real dose, accumulated quantity, and the rpm,
            // tank, dose-error and stopped-conveyor alarms.
            container.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(
                new TransientEventMessageHandler<StatusControladorMotorAlterado>(EventoStatusControladorMotorAlterado)));
            // Depth sensor reports are checked against the depth targets and can raise the maximum
            // or minimum depth alarm.
            container.Add(bus.RegisterEventHandler<StatusSensorProfundidadeAlterado>(
                new TransientEventMessageHandler<StatusSensorProfundidadeAlterado>(EventoStatusSensorProfundidadeAlterado)));
            // Fertilizer sensor reports can raise the inactive-tube alarm for a running section.
            container.Add(bus.RegisterEventHandler<StatusSensorAduboAlterado>(
                new TransientEventMessageHandler<StatusSensorAduboAlterado>(EventoStatusSensorAduboAlterado)));

            // The old container is disposed only after the new one is complete, and then the new
            // one is swapped in.
            disposable?.Dispose();
            disposable = container;
        }

        public override async Task Finalizado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            // Sends a last round of rpm commands from the current state, then drops the
            // subscriptions and the base resources.
            await Controlando(ctrl, cancellationToken);
            Dispose();
        }

        public override async Task TrocouPosicao(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            // Position updates for other devices are ignored.
            if (Identidade != ctrl.DispositivoControlando.Identidade) return;
            await base.TrocouPosicao(ctrl, cancellationToken);

            // Loads the controller in its saving form, since it is modified here and saved at the
            // end.
            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken);
            if (controlador == null) return;
            // condição identifica o zone atual, caso seja diferente do atual, ele atribui o novo zone
            if (controlador.Zona is not null && zone != controlador.Zona) zone = controlador.Zona;

            var trocaCalibre = false;

            // aplicado somente em serviços que utilizam GPS
            if (controlador.Status)
            {
                if (lastPosition.HasValue && trocaCalibre)
                {
                    // Adding to a null distance would leave it null, so the distance starts at
                    // zero first.
                    if (controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada is null)
                    {
                        controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = Kilometre.Zero;
                    }

                    // Both positions are turned into UTM metre points and the straight-line
                    // distance in metres is divided by 1000; for example, 250 m adds 0.25 km.
                    var distancia = lastPosition.Value.ToUtm().ToMetrePoint().Distance(controlador.StatusPosicao.Posicao.ToUtm().ToMetrePoint());
                    controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada += new Kilometre(distancia / 1000);
                }
                // The last position is stored only while the controller status is on, so distance
                // restarts from the first position after it turns back on.
                lastPosition = controlador.StatusPosicao.Posicao;
            }
            // The rpm commands are recomputed for the new speed, and then the controller, with its
            // zone and distance, is saved.
            await Controlando(controlador, cancellationToken);
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
        }

        /// <summary>
        /// A status change of any section recomputes and resends the rpm of every section.
        /// </summary>
        public override async Task TrocouStatus(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, LocalControlador secao, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken);
        }

        /// <summary>
        /// A changed command, which carries the doses, recomputes the rpm of all sections.
        /// </summary>
        public override async Task TrocouComando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken);
        }

        /// <summary>
        /// Permite alterar do item de comando peso
        /// </summary>
        /// <param name="sessao">índice da seção cujo motor recebe o comando</param>
        /// <param name="rpm">rotação desejada do motor</param>
        /// <param name="quantidadeDeVoltas">quantidade de voltas a executar</param>
        /// <param name="enumProduto">produto cujo motor recebe o comando</param>
        /// <param name="cancellationToken">token de cancelamento</param>
        /// <returns>retorna a mudança efetiva ou o motivo de não ser</returns>
        public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(int sessao, float rpm, int quantidadeDeVoltas, EnumProduto enumProduto, CancellationToken cancellationToken)
        {
            // Without an identity there is no controller to look up, so nothing changes.
            if (Identidade == null) return AlteracaoRealizada.SemMudancas;
            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken);
            // A missing controller is reported as switched off rather than as no change.
            if (controlador == null) return new ControladorDesligado(Identidade);

            // Product 1 goes to the section's ComponenteTeorico0 motor and product 2 to its
            // ComponenteTeorico2 motor; any other product sends nothing and returns no change.
            if (enumProduto == EnumProduto.Produto1)
            {
                // Sends the requested rpm and turn count to the one section indexed by sessao; the
                // reply is a motor warning value.
                var aviso = await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpm, (uint)quantidadeDeVoltas)), cancellationToken);
                // A reply with no warning means the motor accepted the command; any other reply
                // returns no change.
                if (aviso == AvisosControladorMotor.Nenhum) return AlteracaoRealizada.Corretamente;
            }
            else if (enumProduto == EnumProduto.Produto2)
            {
                var aviso = await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[sessao].ComponenteTeorico2.IdentidadeComponente, new ComandoControladorMotor(rpm, (uint)quantidadeDeVoltas)), cancellationToken);
                if (aviso == AvisosControladorMotor.Nenhum) return AlteracaoRealizada.Corretamente;
            }

            return AlteracaoRealizada.SemMudancas;
        }


        /// <summary>
        /// Altera valor rpm para, normalmente, para realizar um teste na calibração dos produtos
        /// </summary>
        public async Task<DomainEvent> ComandoControladorRpmTestAlterado(float rpmMaximo, bool inicializarTeste, EnumProduto enumProduto, CancellationToken cancellationToken)
        {
            // Runs every section's motor of the chosen product at rpmMaximo for 6000 turns, waits,
            // reads back the rpm reached and stores the average as that product's maximum rpm
            // limit, which the motor handler uses for RPMMaximoAlcancado. Any other product value
            // does nothing and still returns Corretamente.
            if (Identidade == null) return AlteracaoRealizada.SemMudancas;
            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken);
            if (controlador == null) return new ControladorDesligado(Identidade);

            if (enumProduto == EnumProduto.Produto1)
            {
                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    // The first motor that replies with a warning stops the test and returns no
                    // change; earlier sections have already been sent the test command.
                    var aviso = await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmMaximo, 6000)), cancellationToken);
                    if (aviso != AvisosControladorMotor.Nenhum) return AlteracaoRealizada.SemMudancas;
                }

                // The reading follows a 3-second wait after the commands; a cancelled token ends
                // the wait with an exception.
                await Task.Delay(3000, cancellationToken);

                // Variável para armazenar a soma total dos rpm
                float somaTotalRpm = 0;
                // Only sections whose status could be read count toward the average.
                int secoesLidas = 0;
                // Loop através de cada seção para calcular a soma dos rpm
                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    // The rpm read back is the last one the motor reported, after the wait, not a
                    // refreshed reading.
                    var valorRpm = await Bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, Atualizar: false), cancellationToken);
                    // TryGetValue fails for a motor that has no status, and that section is then
                    // left out of both the sum and the count.
                    if (valorRpm.TryGetValue(out var controladorMotor, out _))
                    {
                        float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;
                        somaTotalRpm += rpmAtual;
                        secoesLidas++;
                    }
                }
                // Calcula a média dos rpm das seções lidas
                float mediaRpm = somaTotalRpm / secoesLidas;
                // For example, readings of 100, 110 and 120 give 330 / 3 = 110 as the product-1
                // limit, which is then saved to the repository.
                controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;
                await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
            }
            else if (enumProduto == EnumProduto.Produto2)
            {
                // Mirrors the product-1 branch, using ComponenteTeorico2 and storing
                // RpmLimiteMaximoP2.
                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    var aviso = await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente, new ComandoControladorMotor(rpmMaximo, 6000)), cancellationToken);
                    if (aviso != AvisosControladorMotor.Nenhum) return AlteracaoRealizada.SemMudancas;
                }

                await Task.Delay(3000, cancellationToken);

                // Variável para armazenar a soma total dos rpm
                float somaTotalRpm = 0;
                int secoesLidas = 0;
                // Loop através de cada seção para calcular a soma dos rpm
                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    var valorRpm = await Bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente, Atualizar: false), cancellationToken);
                    if (valorRpm.TryGetValue(out var controladorMotor, out _))
                    {
                        float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;
                        somaTotalRpm += rpmAtual;
                        secoesLidas++;
                    }
                }
                // Calcula a média dos rpm das seções lidas
                float mediaRpm = somaTotalRpm / secoesLidas;
                controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP2 = mediaRpm;
                await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
            }
            return AlteracaoRealizada.Corretamente;
        }

        /// <summary>
        /// Altera valor na database comando em base do item de comando Volume/hectare
        /// </summary>
        /// <param name="peso">valor digitado do item comando da página</param>
        /// <param name="cancellationToken">token de cancelamento</param>
        /// <returns>retorna a mudança efetiva ou o motivo de não ser</returns>
        public async Task<DomainEvent> ComandoControladorVolumeAlterado(int secao, float peso, float rpmTeste, EnumProduto enumProduto, CancellationToken cancellationToken)
        {
            // Applies the same identity and controller guards as the other commands.
            if (Identidade == null) return AlteracaoRealizada.SemMudancas;
            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken);
            if (controlador == null) return new ControladorDesligado(Identidade);

            // Turns = entered quantity / device calibration of the product; e.g. 10 / 0.5 = 20
            // turns. A null or zero calibration sends nothing.
            var voltas = peso / (enumProduto == EnumProduto.Produto2 ? controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm);

            if (enumProduto == EnumProduto.Produto1)
            {
                if (voltas != null && float.IsFinite(voltas.Value))
                {
                    // Only the device-wide calibration is used here, not the per-section ones. The
                    // uint cast truncates the turn count, so 10 / 0.3 = 33.33 sends 33 turns at
                    // rpmTeste.
                    var aviso = await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmTeste, (uint)voltas.Value)), cancellationToken);
                    if (aviso == AvisosControladorMotor.Nenhum) return AlteracaoRealizada.Corretamente;
                }
            }
            else if (enumProduto == EnumProduto.Produto2)
            {
                if (voltas != null && float.IsFinite(voltas.Value))
                {
                    var aviso = await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico2.IdentidadeComponente, new ComandoControladorMotor(rpmTeste, (uint)voltas.Value)), cancellationToken);
                    if (aviso == AvisosControladorMotor.Nenhum) return AlteracaoRealizada.Corretamente;
                }
            }
            // Reached when the product is unmatched, when the calibration gives no finite turn
            // count, or when the motor replies with a warning.
            return AlteracaoRealizada.SemMudancas;
        }
        
        /// <summary>
        /// Turns the theoretical doses into an rpm for each section's two motors and sends them; a
        /// switched-off section or an uncalibrated product gets 0.
        /// </summary>
        protected override async Task Controlando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {

            // Controllers of other devices are ignored, as in TrocouPosicao.
            if (Identidade != controlador.DispositivoControlando.Identidade) return;
            await base.Controlando(controlador, cancellationToken);

            // The speed in metres per second feeds the rpm formula below.
            var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
            // The doses used below are the ones stored before this call, and a null dose counts as
            // 0, giving 0 rpm. The next two statements copy the command doses into the sensors, so
            // a new command dose first drives rpm on the following call.
            var doseTeoricaP1 = controlador.Sensores.DoseTeoricaUm ?? 0;
            var doseTeoricaP2 = controlador.Sensores.DoseTeoricaDois ?? 0;

            // Stores the command doses as the theoretical doses; the next round reads them, and
            // the motor handler compares real doses against them.
            controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;
            controlador.Sensores.DoseTeoricaDois = controlador.Comando.Comando.DoseProduto2;

            // Zero rpm is forced when no device-wide calibration for product 1 exists and at least
            // one section also lacks it.
            bool setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoUm is null or 0) && (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0);
            // The same rule for product 2 alone: its motors are sent 0 while product 1 runs.
            bool setRpmToZeroP2 = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoDois is null or 0) && (controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois is null or 0);

            // Section i of the device, of the controller and of the work session are read together
            // by the same index.
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                // A section that is switched off, or the zero-calibration case, is sent 0.
                float rpmMotorP1 = 0;
                float rpmMotorP2 = 0;
                // When setRpmToZero is false, either the device calibration is set or every
                // section has a non-null, non-zero one, so the .Value reads below have a value.
                if (controlador.Secoes[i].Status && !setRpmToZero)
                {
                    // The device-wide calibration is used when it is set; otherwise the section's
                    // own calibration is used.
                    float calibracaoP1 = (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0) ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm.Value;
                    float calibracaoP2 = setRpmToZeroP2 ? 0 : (controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois is null or 0) ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoDois.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois.Value;
                    float largura = (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value;

                    // rpm = dose × speed × width × 60 / (calibration × 10000). For example, dose
                    // 200 at 2 m/s with width 5 m and calibration 0.5 gives 200 × 2 × 5 × 60 =
                    // 120000 divided by 5000, which is 24 rpm.
                    rpmMotorP1 = doseTeoricaP1 * velocidade * largura * 60 / (calibracaoP1 * 10000);
                    // setRpmToZeroP2 zeroes only product 2, so product 1 keeps its computed rpm.
                    rpmMotorP2 = setRpmToZeroP2 ? 0 : doseTeoricaP2 * velocidade * largura * 60 / (calibracaoP2 * 10000);
                }

                // A command is sent only for a slot that has a component identity, so a section
                // without that motor is skipped; every section with one is sent a value, including
                // 0.
                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
                {
                    await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, new ComandoControladorMotor(rpmMotorP1)), cancellationToken);
                }
                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente != null)
                {
                    await Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente, new ComandoControladorMotor(rpmMotorP2)), cancellationToken);
                }
            }
        }

        /// <summary>
        /// Handles a motor status report. It finds whether the reporting component is a product-1
        /// or a product-2 motor, updates real rpm, accumulated quantity, real doses and dose
        /// errors, and raises alarms. It then sends the work session and saves the controller. A
        /// component that matches neither slot only causes the send and the save.
        /// </summary>
        private async Task EventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null) return;
            // Loads the controller in its saving form, since it is saved at the end.
            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken);
            if (controlador == null) return;
            // Each lookup takes the first section whose slot holds the reporting component; a
            // component found in the product-1 slot is handled as product 1 only.
            var identidadeComponenteP1 = controlador.DispositivoControlando.Secoes.Where(x => x.ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente).FirstOrDefault();
            var identidadeComponenteP2 = controlador.DispositivoControlando.Secoes.Where(x => x.ComponenteTeorico2.IdentidadeComponente == notification.IdentidadeComponente).FirstOrDefault();
            if (identidadeComponenteP1 != null)
            {
                // Compared with the limit stored by the rpm test; the alarm is reported against
                // section 0.
                if (notification.StatusControladorMotor.RotacoesPorMinuto > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, notification.StatusControladorMotor.RotacoesPorMinuto, 0, controlador, false, cancellationToken);
                }
                // The reported rpm is stored as the real product-1 rpm before the dose
                // calculations.
                controlador.Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;

                var quantidadeDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;
                // Adds the reported turn count times the device-wide product-1 calibration; for
                // example, 20 turns × 0.5 adds 10.
                controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 += quantidadeDeVoltas * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;

                // The value compared is the product left, the current tank level; the alarm fires
                // when it falls below 10% of capacity, e.g. capacity 1000 and level 50 gives 50 <
                // 100. Without a level reading there is nothing to compare.
                var capacidadeTanque = controlador.Sensores.NivelAtualDoTanqueP1?.Value;
                if (capacidadeTanque < controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value * 0.1f)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, capacidadeTanque.Value, 0, controlador, false, cancellationToken);
                }

                controlador.Sensores.DoseRealUm = 0;
                // At zero speed the device real dose stays 0 and its error is left as it was, so
                // no division by a zero speed happens.
                if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
                {
                    // Inverts the rpm formula of Controlando over the whole controller width: 24
                    // rpm × 0.5 × 10000 / (2 m/s × 5 m × 60) = 120000 / 600 = 200.
                    controlador.Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60);
                    // Gives the error as a percentage of the theoretical dose: a real dose of 210
                    // against 200 gives 5.
                    controlador.Sensores.ErroDaDoseUm = ((controlador.Sensores.DoseRealUm - controlador.Sensores.DoseTeoricaUm) / controlador.Sensores.DoseTeoricaUm) * 100;
                }

                // Finds the one section driven by the reporting motor; the loop ends after that
                // section.
                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                    if (dispositivoControlandoSecoes.ComponenteTeorico0.IdentidadeComponente != notification.IdentidadeComponente) continue;

                    controlador.Secoes[i].Sensores.DoseRealUm = 0;
                    // At zero speed the section dose is left at 0 and neither the dose alarm nor
                    // the stopped-conveyor alarm is checked.
                    if (controlador.StatusPosicao.Velocidade == KilometrePerHour.Zero) break;

                    // Per-section real dose uses the calibration the rpm was computed with, the
                    // device one unless it is missing, and that section's own width.
                    controlador.Secoes[i].Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm) * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);
                    // Section error as a percentage; for example, 190 against 200 gives -5. With
                    // no deviation configured, both lifted comparisons in the check below are
                    // false and no alarm follows.
                    controlador.Secoes[i].Sensores.ErroDaDoseUm = ((controlador.Secoes[i].Sensores.DoseRealUm - controlador.Secoes[i].Sensores.DoseTeoricaUm) / controlador.Secoes[i].Sensores.DoseTeoricaUm) * 100;

                    // A NaN error, for example from a theoretical dose of 0 giving 0/0, raises no
                    // alarm; an error beyond the configured deviation in either direction does.
                    if (controlador.Secoes[i].Sensores.ErroDaDoseUm is not (float.NaN) && (controlador.Secoes[i].Sensores.ErroDaDoseUm > controlador.DispositivoAplicando.MetasSensor.ErroDaDoseUm?.Desvio || controlador.Secoes[i].Sensores.ErroDaDoseUm < -controlador.DispositivoAplicando.MetasSensor.ErroDaDoseUm?.Desvio))
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.DoseRealAcimadoErrodaDose, controlador.Secoes[i].Sensores.DoseRealUm.Value, (byte)i, controlador, false, cancellationToken);
                    }
                    // A running section whose motor reports 0 rpm raises the stopped-conveyor
                    // alarm, reported with the section index.
                    if (controlador.Secoes[i].Status && notification.StatusControladorMotor.RotacoesPorMinuto == 0)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, notification.StatusControladorMotor.RotacoesPorMinuto, (byte)i, controlador, false, cancellationToken);
                    }
                    break;
                }
            }
            else if (identidadeComponenteP2 != null)
            {
                // The product-2 branch repeats the product-1 steps with ComponenteTeorico2,
                // calibration two, RpmLimiteMaximoP2, tank P2 and the Dois sensors.
                if (notification.StatusControladorMotor.RotacoesPorMinuto > controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP2)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, notification.StatusControladorMotor.RotacoesPorMinuto, 0, controlador, false, cancellationToken);
                }
                controlador.Sensores.RpmRealDois = notification.StatusControladorMotor.RotacoesPorMinuto;

                var quantidadeDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;
                controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto2 += quantidadeDeVoltas * controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois;

                // Applies the same 10% tank-level rule as product 1, against CapacidadeDoTanqueP2.
                var capacidadeTanque = controlador.Sensores.NivelAtualDoTanqueP2?.Value;
                if (capacidadeTanque < controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP2.Value.Value * 0.1f)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP2, capacidadeTanque.Value, 0, controlador, false, cancellationToken);
                }

                controlador.Sensores.DoseRealDois = 0;
                if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
                {
                    // Applies the same inverse formula for product 2 over the whole width.
                    controlador.Sensores.DoseRealDois = notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60);
                    controlador.Sensores.ErroDaDoseDois = ((controlador.Sensores.DoseRealDois - controlador.Sensores.DoseTeoricaDois) / controlador.Sensores.DoseTeoricaDois) * 100;
                }

                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                    if (dispositivoControlandoSecoes.ComponenteTeorico2.IdentidadeComponente != notification.IdentidadeComponente) continue;

                    controlador.Secoes[i].Sensores.DoseRealDois = 0;
                    if (controlador.StatusPosicao.Velocidade == KilometrePerHour.Zero) break;

                    // The section calibration falls back from device to section exactly as it does
                    // for product 1.
                    controlador.Secoes[i].Sensores.DoseRealDois = notification.StatusControladorMotor.RotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois is null or 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoDois : controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois) * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);
                    controlador.Secoes[i].Sensores.ErroDaDoseDois = ((controlador.Secoes[i].Sensores.DoseRealDois - controlador.Secoes[i].Sensores.DoseTeoricaDois) / controlador.Secoes[i].Sensores.DoseTeoricaDois) * 100;

                    if (controlador.Secoes[i].Sensores.ErroDaDoseDois is not (float.NaN) && (controlador.Secoes[i].Sensores.ErroDaDoseDois > controlador.DispositivoAplicando.MetasSensor.ErroDaDoseDois?.Desvio || controlador.Secoes[i].Sensores.ErroDaDoseDois < -controlador.DispositivoAplicando.MetasSensor.ErroDaDoseDois?.Desvio))
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.DoseRealAcimadoErrodaDose, controlador.Secoes[i].Sensores.DoseRealDois.Value, (byte)i, controlador, false, cancellationToken);
                    }
                    if (controlador.Secoes[i].Status && notification.StatusControladorMotor.RotacoesPorMinuto == 0)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, notification.StatusControladorMotor.RotacoesPorMinuto, (byte)i, controlador, false, cancellationToken);
                    }
                    break;
                }
            }

            // The work session, now holding the updated quantities, is sent to the device before
            // the controller is saved.
            await Bus.Send(new AlterarSessaoDeTrabalho(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.SessaoDeTrabalho.CriarSessaoDeTrabalho()), cancellationToken);

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
        }

        /// <summary>
        /// Checks a depth reading and raises at most one alarm, against section 0; the controller
        /// is only read here, not saved.
        /// </summary>
        private async Task EventoStatusSensorProfundidadeAlterado(StatusSensorProfundidadeAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null) return;
            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken);
            if (controlador == null) return;
            // Only the device-level depth sensor, ComponenteTeorico1 of the device rather than of
            // a section, is checked.
            if (notification.IdentidadeComponente == controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            {
                // The deviation widens both limits: the alarm fires above maximum plus deviation
                // or below minimum minus deviation.
                if (notification.StatusSensorProfundidade.Valor > controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Maximo + controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    // For example, a maximum of 30 with deviation 2 raises the alarm only above
                    // 32, and a minimum of 20 only below 18.
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada, notification.StatusSensorProfundidade.Valor, 0, controlador, true, cancellationToken);
                }
                else if (notification.StatusSensorProfundidade.Valor < controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Minimo - controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada, notification.StatusSensorProfundidade.Valor, 0, controlador, true, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Checks each section's two fertilizer sensors, ComponenteTeorico1 and ComponenteTeorico3;
        /// a running section whose sensor reports disabled raises TuboDeAduboNaoAtivo. The
        /// controller is only read, not saved.
        /// </summary>
        private async Task EventoStatusSensorAduboAlterado(StatusSensorAduboAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null) return;
            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken);
            if (controlador == null) return;
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoe = controlador.DispositivoControlando.Secoes[i];
                if (dispositivoControlandoSecoe.ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    if (controlador.Secoes[i].Status == true && notification.StatusSensorAdubo.EstaHabilitado == false)
                    {
                        // The value passed is always 0 here, since this branch requires
                        // EstaHabilitado to be false, and the section is reported as i + 1. The
                        // loop stops after the first alarm, while a matching sensor that raises
                        // none lets the loop continue.
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo, (notification.StatusSensorAdubo.EstaHabilitado == true ? 1 : 0), (byte)(i + 1), controlador, true, cancellationToken);
                        break;
                    }
                }
                else if (dispositivoControlandoSecoe.ComponenteTeorico3.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    if (controlador.Secoes[i].Status == true && notification.StatusSensorAdubo.EstaHabilitado == false)
                    {
                        await ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo, (notification.StatusSensorAdubo.EstaHabilitado == true ? 1 : 0), (byte)(i + 1), controlador, true, cancellationToken);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Método só é usado exclusivamente em simulador.
        /// </summary>
        private async Task ControladorDeMotorStatusSimulado(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando, float rpm, int sessao, int delayMillisecond = 500)
        {
            // Reads the last known status of the section's product-1 motor without refreshing it,
            // then resends it with the new rpm; a motor with no status causes nothing to be sent.
            var obter = await Bus.Send(new ObterControladorMotor(dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, Atualizar: false));
            if (obter.TryGetValue(out var controladorMotor, out _))
            {
                await AlterarStatusControladorMotor(rpm, dispositivoControlando.Identidade.IdentidadeDispositivo, controladorMotor.Status, sessao, delayMillisecond);
            }

        }
        /// <summary>
        /// Método só é usado exclusivamente em simulador.
        /// </summary>
        private async Task AlterarStatusControladorMotor(float rotacoesPorMinuto, IdentidadeDispositivo identidadeDispositivo, StatusControladorMotor status, int sessao, int delayMillisecond = 500)
        {
            // The status object passed in is changed in place before being sent.
            status.RotacoesPorMinuto = rotacoesPorMinuto;
            // The simulated component is the section index offset by 52, cast to the simulated
            // motor component enum.
            int componente = sessao + 52;
            var alterarStatus = new AlterarControladorMotorManual(identidadeDispositivo, true, (FabricaIdentidadeComponente.ControladorMotorSimulado)componente, status);
            await Bus.Send(alterarStatus).NoSync(); 
            // Waits delayMillisecond after each send, 500 ms by default, and takes no cancellation
            // token.
            await Task.Delay(delayMillisecond).NoSync();
        }
        private async Task GerarAlarmeSimulado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {
            // Fires only when more than 40 seconds of position time have passed since the last
            // simulated alarm; for example, 41 s raises one and resets the mark.
            if (controlador.StatusPosicao.Horario.Subtract(alarmeSimulado).TotalSeconds.Value > 40)
            {
                Random random = new Random();
                // Random.Next excludes its upper bound, so the alarm code runs from 8 to 15; the
                // value reported is the speed plus that code, on section 1.
                int valor = random.Next(8, 16);
                await ServicoApontamentoAlarme.Criar(new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte)valor), controlador.StatusPosicao.Velocidade.Value + valor, 1, controlador, false, cancellationToken);
                alarmeSimulado = controlador.StatusPosicao.Horario;
            }
        }
        private async Task GerarAlarmeResumidoSimulado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {
            // Follows the same pattern every 25 seconds of position time, with codes 1 to 7 sent
            // to the summary alarm service.
            if (controlador.StatusPosicao.Horario.Subtract(alarmeResumidoSimulado).TotalSeconds.Value > 25)
            {
                Random random = new Random();
                int valor = random.Next(1, 8);
                await ServicoApontamentoAlarmeResumido.Criar(new IdentidadeAlarme(FabricaIdentidadeTipoAplicacao.Fertil, (byte)valor), controlador.StatusPosicao.Velocidade.Value + valor, controlador, false, cancellationToken);
                alarmeResumidoSimulado = controlador.StatusPosicao.Horario;
            }
        }

        /// <summary>
        /// Método para verificar se o posição do trator está dentro de alguma área de taxa variada
        /// </summary>
        private Task<ComandoFertil> TaskTaxaVariada(Position2D posicao, ComandoFertil comando)
        {
            // Returns a changed command when the position lies in a variable-rate polygon whose
            // doses differ, and null otherwise; it needs both the polygon index and a command.
            if (PolygonosListKdTree != null && comando is not null)
            {
                // Fetches up to 5 nearest polygons from the index, using the position converted to
                // UTM metres in the zone set by TrocouPosicao; only these polygons are tested for
                // containment.
                var neighbours = PolygonosListKdTree.NearestNeighbours(zone.ConvertGeoToUtm(posicao).ToMetrePoint(), 5).ToList();
                if (neighbours.Count > 0)
                {
                    foreach (var item in neighbours)
                    {
                        // The first candidate polygon that contains the position decides the
                        // result, and later candidates are not checked.
                        if (item.Value.Poligono.IsAt(posicao))
                        {

                            float doseProduto1 = 0;
                            // The selected column of each product picks one of the polygon's
                            // values; a column with no case leaves the dose at 0.
                            switch (comando.TaxaVariadaColunaP1)
                            {
                                case ComandoFertil.TaxaVariadaColuna.Coluna1:
                                    doseProduto1 = item.Value.Coluna1;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna2:
                                    doseProduto1 = item.Value.Coluna1;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna3:
                                    doseProduto1 = item.Value.Coluna2;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna4:
                                    doseProduto1 = item.Value.Coluna3;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna5:
                                    doseProduto1 = item.Value.Coluna4;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna6:
                                    doseProduto1 = item.Value.Coluna5;
                                    break;
                            }

                            float doseProduto2 = 0;
                            switch (comando.TaxaVariadaColunaP2)
                            {
                                case ComandoFertil.TaxaVariadaColuna.Coluna1:
                                    doseProduto2 = item.Value.Coluna1;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna2:
                                    doseProduto2 = item.Value.Coluna1;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna3:
                                    doseProduto2 = item.Value.Coluna2;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna4:
                                    doseProduto2 = item.Value.Coluna3;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna5:
                                    doseProduto2 = item.Value.Coluna4;
                                    break;

                                case ComandoFertil.TaxaVariadaColuna.Coluna6:
                                    doseProduto2 = item.Value.Coluna5;
                                    break;
                            }

                            // For example, map doses 150 and 0 with current doses 120 and 80 give
                            // a new command of 150 and 80; map doses equal to the current ones, or
                            // both 0, give null.
                            if ((doseProduto1 != 0 && doseProduto1 != comando.DoseProduto1) || (doseProduto2 != 0 && doseProduto2 != comando.DoseProduto2))
                            {
                                // A zero dose from the map keeps the current dose of that product.
                                return Task.FromResult(new ComandoFertil(doseProduto1 != 0 ? doseProduto1 : comando.DoseProduto1, doseProduto2 != 0 ? doseProduto2 : comando.DoseProduto2, comando.TaxaVariada, comando.TaxaVariadaColunaP1, comando.TaxaVariadaColunaP2));
                            }

                            // A containing polygon that brings no change ends the search with
                            // null.
                            break;
                        }
                    }
                }
            }

            // null means no polygon applies or nothing changes.
            return Task.FromResult<ComandoFertil>(null);
        }
    }
}
