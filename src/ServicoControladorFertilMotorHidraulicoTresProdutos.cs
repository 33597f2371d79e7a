using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Solribex.Framework.Aplicacao;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;

namespace Solribex.Maquina.Controladores.Modelo.Fertil
{
    public class ServicoControladorFertilMotorHidraulicoTresProdutos : ServicoControladorEspecificoFertilBase
    {
        readonly Bus bus;
        readonly ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador;
        DisposableContainer disposable;
        private Position2D? lastPosition;
        private UtmZone zone;

        public ServicoControladorFertilMotorHidraulicoTresProdutos(Bus bus, 
            ServicoControlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoControlador,
            ServicoApontamentoAlarme<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarme,
            ServicoApontamentoAlarmeResumido<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> servicoApontamentoAlarmeResumido) : 
            base(bus, new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, (byte)EnumFertilTipoControlador.MotorHidraulicoCom3Produtos), servicoControlador.Repositorio, servicoApontamentoAlarme, servicoApontamentoAlarmeResumido)
        {
            this.bus = bus;
            this.servicoControlador = servicoControlador;
        }

        public override void Dispose()
        {
            disposable?.Dispose();

            base.Dispose();
        }

        public override async Task Inicializado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            await base.Inicializado(ctrl, cancellationToken).NoSync();
            DisposableContainer disposable = new DisposableContainer();

            disposable.Add(bus.RegisterEventHandler(new TransientEventMessageHandler<StatusControladorMotorAlterado>(EventoStatusControladorMotorAlterado)));
            disposable.Add(bus.RegisterEventHandler(new TransientEventMessageHandler<StatusSensorProfundidadeAlterado>(EventoStatusSensorProfundidadeAlterado)));
            disposable.Add(bus.RegisterEventHandler(new TransientEventMessageHandler<StatusSensorAduboAlterado>(EventoStatusSensorAduboAlterado)));

            this.disposable?.Dispose();
            this.disposable = disposable;
        }

        public override async Task Finalizado(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoUm(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoDois(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoTres(ctrl, cancellationToken).NoSync();
            Dispose();
        }

        public override async Task TrocouPosicao(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            if (Identidade != ctrl.DispositivoControlando.Identidade)
                return;

            await base.TrocouPosicao(ctrl, cancellationToken).NoSync();

            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return;

            if (controlador.Zona != null && zone != controlador.Zona)
                zone = controlador.Zona;

            if (controlador.Status)
                lastPosition = controlador.StatusPosicao.Posicao;

            await Controlando(controlador, cancellationToken).NoSync();
            await CalibrarProdutoUm(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoDois(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoTres(ctrl, cancellationToken).NoSync();

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        }

        public override async Task TrocouStatus(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, LocalControlador secao, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoUm(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoDois(ctrl, cancellationToken).NoSync();
            await CalibrarProdutoTres(ctrl, cancellationToken).NoSync();
        }

        public override async Task TrocouComando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> ctrl, CancellationToken cancellationToken)
        {
            bool doseUm = ctrl.Sensores.DoseRealUm != ctrl.Comando.Comando.DoseProduto1;
            bool doseDois = ctrl.Sensores.DoseRealDois != ctrl.Comando.Comando.DoseProduto2;
            bool doseTres = ctrl.Sensores.DoseRealTres != ctrl.Comando.Comando.DoseProduto3;

            await Controlando(ctrl, cancellationToken).NoSync();

            if (doseUm)
                await CalibrarProdutoUm(ctrl, cancellationToken).NoSync();

            if (doseDois)
                await CalibrarProdutoDois(ctrl, cancellationToken).NoSync();

            if (doseTres)
                await CalibrarProdutoTres(ctrl, cancellationToken).NoSync();
        }

        #region ServicoComando    
        public async Task<DomainEvent> ComandoControladorFertilPesoAlterado(int secao, float rpm, int quantidadeDeVoltas, EnumProduto enumProduto, CancellationToken cancellationToken)
        {
            if (Identidade == null)
                return AlteracaoRealizada.SemMudancas;

            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return new ControladorDesligado(Identidade);

            if (secao >= 0 && secao < controlador.DispositivoControlando.Secoes.Count)
            {
                IdentidadeComponente identidadeComponente;

                if (enumProduto == EnumProduto.Produto1)
                {
                    identidadeComponente = controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente.Clone();
                }
                else if (enumProduto == EnumProduto.Produto2)
                {
                    identidadeComponente = controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico2.IdentidadeComponente.Clone();
                }
                else if (enumProduto == EnumProduto.Produto3)
                {
                    identidadeComponente = controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico4.IdentidadeComponente.Clone();
                }
                else
                {
                    identidadeComponente = controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente.Clone();
                }

                AvisosControladorMotor aviso = await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    identidadeComponente,
                    new ComandoControladorMotor(rpm, (uint)quantidadeDeVoltas)), cancellationToken).NoSync();

                if (aviso == AvisosControladorMotor.Corretamente)
                    return AlteracaoRealizada.Corretamente;
            }

            return AlteracaoRealizada.SemMudancas;
        }

        public async Task<DomainEvent> ComandoControladorRpmTestAlterado(float rpmMaximo, bool inicializarTeste, EnumProduto enumProduto, CancellationToken cancellationToken)
        {
            if (Identidade == null)
                return AlteracaoRealizada.SemMudancas;

            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return new ControladorDesligado(Identidade);

            if(inicializarTeste)
            {
                for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                {
                    if (enumProduto == EnumProduto.Produto1)
                    {
                        var aviso = await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, rpmMaximo, cancellationToken).NoSync();
                        if (aviso != AvisosControladorMotor.Corretamente)
                            return AlteracaoRealizada.SemMudancas;
                    }
                    else if (enumProduto == EnumProduto.Produto2)
                    {
                        var aviso = await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente, rpmMaximo, cancellationToken).NoSync();
                        if (aviso != AvisosControladorMotor.Corretamente)
                            return AlteracaoRealizada.SemMudancas;
                    }
                    else if (enumProduto == EnumProduto.Produto3)
                    {
                        var aviso = await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico4.IdentidadeComponente, rpmMaximo, cancellationToken).NoSync();
                        if (aviso != AvisosControladorMotor.Corretamente)
                            return AlteracaoRealizada.SemMudancas;
                    }
                    else
                    {
                        var aviso = await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, rpmMaximo, cancellationToken).NoSync();
                        if (aviso != AvisosControladorMotor.Corretamente)
                            return AlteracaoRealizada.SemMudancas;
                    }
                }

                // Gives the motors three seconds to reach speed before their rpm is read.
                await Task.Delay(3000, cancellationToken).NoSync();

                float somaTotalRpm = 0;
                int secoesLidas = 0;
                if(enumProduto == EnumProduto.Produto1)
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        var valorRpm = await this.Bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, false, false), cancellationToken).NoSync();
                        if (valorRpm.TryGetValue(out var controladorMotor, out _))
                        {
                            float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;

                            somaTotalRpm += rpmAtual;
                            secoesLidas++;
                        }
                    }

                    var mediaRpm = somaTotalRpm / secoesLidas;

                    controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;
                }
                else if(enumProduto == EnumProduto.Produto2)
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        var valorRpm = await this.Bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente, false, false), cancellationToken).NoSync();
                        if (valorRpm.TryGetValue(out var controladorMotor, out _))
                        {
                            float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;

                            somaTotalRpm += rpmAtual;
                            secoesLidas++;
                        }
                    }

                    var mediaRpm = somaTotalRpm / secoesLidas;

                    controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP2 = mediaRpm;
                }
                else if (enumProduto == EnumProduto.Produto3)
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        var valorRpm = await this.Bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico4.IdentidadeComponente, false, false), cancellationToken).NoSync();
                        if (valorRpm.TryGetValue(out var controladorMotor, out _))
                        {
                            float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;

                            somaTotalRpm += rpmAtual;
                            secoesLidas++;
                        }
                    }

                    var mediaRpm = somaTotalRpm / secoesLidas;

                    controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP3 = mediaRpm;
                }
                else
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        var valorRpm = await this.Bus.Send(new ObterControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, false, false), cancellationToken).NoSync();
                        if (valorRpm.TryGetValue(out var controladorMotor, out _))
                        {
                            float rpmAtual = controladorMotor.Status.RotacoesPorMinuto;

                            somaTotalRpm += rpmAtual;
                            secoesLidas++;
                        }
                    }

                    var mediaRpm = somaTotalRpm / secoesLidas;

                    controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1 = mediaRpm;
                }
            }
            else
            {
                if (enumProduto == EnumProduto.Produto1 || enumProduto == EnumProduto.Nenhum)
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente, 0, cancellationToken, 0).NoSync();
                    }
                }
                else if (enumProduto == EnumProduto.Produto2)
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente, 0, cancellationToken, 0).NoSync();
                    }
                }
                else if (enumProduto == EnumProduto.Produto3)
                {
                    for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
                    {
                        await ComandoParaMotorTempo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.Secoes[i].ComponenteTeorico4.IdentidadeComponente, 0, cancellationToken, 0).NoSync();
                    }
                }
            }

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
            return AlteracaoRealizada.Corretamente;
        }

        public async Task<DomainEvent> ComandoControladorVolumeAlterado(int secao, bool inicializarTeste, float peso, float rpmTeste, EnumProduto enumProduto, CancellationToken cancellationToken)
        {
            if (Identidade == null)
                return AlteracaoRealizada.SemMudancas;

            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return new ControladorDesligado(Identidade);

            float? voltas = 0;
            float rpm = 0;
            if (inicializarTeste)
            {
                switch (enumProduto)
                {
                    case EnumProduto.Produto1:
                        voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;
                        break;
                    case EnumProduto.Produto2:
                        voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois;
                        break;
                    case EnumProduto.Produto3:
                        voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres;
                        break;
                    case EnumProduto.Nenhum:
                        voltas = peso / controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm;
                        break;
                    default:
                        break;
                }
                rpm = rpmTeste;
            }
            if (voltas.HasValue && float.IsFinite(voltas.Value) && secao >= 0 && secao < controlador.DispositivoControlando.Secoes.Count)
            {
                if (enumProduto == EnumProduto.Produto1 || enumProduto == EnumProduto.Nenhum)
                {
                    var aviso = await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente.Clone(),
                        new ComandoControladorMotor(rpm, (uint)voltas.Value)), cancellationToken).NoSync();

                    if (aviso == AvisosControladorMotor.Corretamente)
                        return AlteracaoRealizada.Corretamente;
                }

                if (enumProduto == EnumProduto.Produto2)
                {
                    var aviso = await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico2.IdentidadeComponente.Clone(),
                        new ComandoControladorMotor(rpm, (uint)voltas.Value)), cancellationToken).NoSync();

                    if (aviso == AvisosControladorMotor.Corretamente)
                        return AlteracaoRealizada.Corretamente;
                }

                if (enumProduto == EnumProduto.Produto3)
                {
                    var aviso = await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.Secoes[secao].ComponenteTeorico4.IdentidadeComponente.Clone(),
                        new ComandoControladorMotor(rpm, (uint)voltas.Value)), cancellationToken).NoSync();

                    if (aviso == AvisosControladorMotor.Corretamente)
                        return AlteracaoRealizada.Corretamente;
                }

                return AlteracaoRealizada.SemMudancas;
            }

            return AlteracaoRealizada.SemMudancas;
        }
        #endregion ServicoComando

        protected override async Task Controlando(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {
            if (Identidade != controlador.DispositivoControlando.Identidade)
                return;

            await base.Controlando(controlador, cancellationToken).NoSync();
        }

        protected override async Task CalibrarProdutoUm(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {
            var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
            var doseTeorica = controlador.Sensores.DoseTeoricaUm ?? 0;
            var setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoUm == null || x.Parametros.CalibracaoProdutoUm == 0)
                            && (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == 0);

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                float rpm;


                if (!controlador.Secoes[i].Status || setRpmToZero)
                {
                    rpm = 0;
                }
                else
                {
                    var calibracao = controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm == 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm.Value;
                    var largura = (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value;

                    rpm = doseTeorica * velocidade * largura * 60 / (calibracao * 10000);
                }

                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != null)
                    await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente,
                        new ComandoControladorMotor(rpm)), cancellationToken).NoSync();
            }
        }

        protected override async Task CalibrarProdutoDois(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {
            var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
            var doseTeorica = controlador.Sensores.DoseTeoricaDois ?? 0;
            var setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoDois == null || x.Parametros.CalibracaoProdutoDois == 0)
                            && (controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois == 0);

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                float rpm;

                if (!controlador.Secoes[i].Status || setRpmToZero)
                {
                    rpm = 0;
                }
                else
                {
                    var calibracao = controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois == 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoDois.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois.Value;
                    var largura = (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value;

                    rpm = doseTeorica * velocidade * largura * 60 / (calibracao * 10000);
                }

                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente != null)
                    await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente,
                        new ComandoControladorMotor(rpm)), cancellationToken).NoSync();
            }
        }

        protected override async Task CalibrarProdutoTres(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, CancellationToken cancellationToken)
        {
            var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
            var doseTeorica = controlador.Sensores.DoseTeoricaTres ?? 0;
            var setRpmToZero = controlador.DispositivoControlando.Secoes.Any(x => x.Parametros.CalibracaoProdutoTres == null || x.Parametros.CalibracaoProdutoTres == 0)
                            && (controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres == 0);

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];
                float rpm;

                if (!controlador.Secoes[i].Status || setRpmToZero)
                {
                    rpm = 0;
                }
                else
                {
                    var calibracao = controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres == null || controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres == 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoTres.Value : controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres.Value;
                    var largura = (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value;

                    rpm = doseTeorica * velocidade * largura * 60 / (calibracao * 10000);
                }

                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico4.IdentidadeComponente != null)
                    await this.Bus.Send(new AlterarComandoControladorMotor(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.Secoes[i].ComponenteTeorico4.IdentidadeComponente,
                        new ComandoControladorMotor(rpm)), cancellationToken).NoSync();
            }
        }

        #region Eventos
        private async Task EventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null)
                return;

            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return;

            if (notification.StatusControladorMotor.RotacoesPorMinuto > 1000)
            {
                await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.RPMMaximoAlcancado, notification.StatusControladorMotor.RotacoesPorMinuto, 0, controlador, false, cancellationToken).NoSync();
            }

            // The reporting motor's product: ComponenteTeorico0, 2 or 4 of a section drive products
            // 1, 2 and 3. Only that product's readings and quantities change.
            var produto = controlador.DispositivoControlando.Secoes.Any(x => x.ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente) ? 1
                : controlador.DispositivoControlando.Secoes.Any(x => x.ComponenteTeorico2.IdentidadeComponente == notification.IdentidadeComponente) ? 2
                : controlador.DispositivoControlando.Secoes.Any(x => x.ComponenteTeorico4.IdentidadeComponente == notification.IdentidadeComponente) ? 3 : 0;

            if (produto == 1)
            {
                controlador.Sensores.RpmRealUm = notification.StatusControladorMotor.RotacoesPorMinuto;

                var quantidadeDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;
                controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 = controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProduto1 + (quantidadeDeVoltas * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm);

                // The product left is the tank level; without a level reading there is nothing to
                // compare.
                float? capacidadeTanque = controlador.Sensores.NivelAtualDoTanqueP1?.Value;

                if (capacidadeTanque < controlador.DispositivoControlando.Parametros.CapacidadeDoTanqueP1.Value.Value * 0.10f)
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, capacidadeTanque.Value, 0, controlador, false, cancellationToken).NoSync();
                }
            }

            controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade;
            controlador.Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;
            controlador.Sensores.DoseTeoricaDois = controlador.Comando.Comando.DoseProduto2;
            controlador.Sensores.DoseTeoricaTres = controlador.Comando.Comando.DoseProduto3;

            // The real dose and error of the reporting product only, from its own motor's rpm.
            if (produto == 1)
            {
                controlador.Sensores.DoseRealUm = 0;
                controlador.Sensores.ErroDaDoseUm = 100;
            }
            else if (produto == 2)
            {
                controlador.Sensores.DoseRealDois = 0;
                controlador.Sensores.ErroDaDoseDois = 100;
            }
            else if (produto == 3)
            {
                controlador.Sensores.DoseRealTres = 0;
                controlador.Sensores.ErroDaDoseTres = 100;
            }

            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {
                if (produto == 1)
                {
                    controlador.Sensores.DoseRealUm = notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60);
                    controlador.Sensores.ErroDaDoseUm = (controlador.Sensores.DoseRealUm - controlador.Sensores.DoseTeoricaUm) / controlador.Sensores.DoseTeoricaUm * 100;
                }
                else if (produto == 2)
                {
                    controlador.Sensores.DoseRealDois = notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60);
                    controlador.Sensores.ErroDaDoseDois = (controlador.Sensores.DoseRealDois - controlador.Sensores.DoseTeoricaDois) / controlador.Sensores.DoseTeoricaDois * 100;
                }
                else if (produto == 3)
                {
                    controlador.Sensores.DoseRealTres = notification.StatusControladorMotor.RotacoesPorMinuto * controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.Largura.Value * 60);
                    controlador.Sensores.ErroDaDoseTres = (controlador.Sensores.DoseRealTres - controlador.Sensores.DoseTeoricaTres) / controlador.Sensores.DoseTeoricaTres * 100;
                }
            }

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                var dispositivoControlandoSecoes = controlador.DispositivoControlando.Secoes[i];

                if (dispositivoControlandoSecoes.ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    await CalibracaoMotorAlteracaoSecoesProduto1(controlador, dispositivoControlandoSecoes, i, notification.StatusControladorMotor.RotacoesPorMinuto, cancellationToken).NoSync();
                    break;
                }

                if (dispositivoControlandoSecoes.ComponenteTeorico2.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    await CalibracaoMotorAlteracaoSecoesProduto2(controlador, dispositivoControlandoSecoes, i, notification.StatusControladorMotor.RotacoesPorMinuto, cancellationToken).NoSync();
                    break;
                }

                if (dispositivoControlandoSecoes.ComponenteTeorico4.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    await CalibracaoMotorAlteracaoSecoesProduto3(controlador, dispositivoControlandoSecoes, i, notification.StatusControladorMotor.RotacoesPorMinuto, cancellationToken).NoSync();
                    break;
                }
            }

            await this.Bus.Send(new AlterarSessaoDeTrabalho(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.SessaoDeTrabalho.CriarSessaoDeTrabalho()), cancellationToken).NoSync();
            
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        }

        private async Task CalibracaoMotorAlteracaoSecoesProduto3(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, DispositivoControlandoSecao<ParametroTipoAplicacaoFertil> dispositivoControlandoSecoes, int i, float rotacoesPorMinuto, CancellationToken cancellationToken)
        {
            controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;

            controlador.Secoes[i].Sensores.DoseTeoricaTres = controlador.Comando.Comando.DoseProduto3;

            controlador.Secoes[i].Sensores.DoseRealTres = 0;
            controlador.Secoes[i].Sensores.ErroDaDoseTres = 100;

            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {
                controlador.Secoes[i].Sensores.DoseRealTres = rotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres is null or 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoTres : controlador.DispositivoControlando.Parametros.CalibracaoProdutoTres) * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);
                controlador.Secoes[i].Sensores.ErroDaDoseTres = (controlador.Secoes[i].Sensores.DoseRealTres - controlador.Secoes[i].Sensores.DoseTeoricaTres) / controlador.Secoes[i].Sensores.DoseTeoricaTres * 100;

                if (!controlador.Secoes[i].Sensores.ErroDaDoseTres.Equals(float.NaN) &&
                    (controlador.Secoes[i].Sensores.ErroDaDoseTres > controlador.DispositivoAplicando.MetasSensor.ErroDaDoseTres?.Desvio ||
                    controlador.Secoes[i].Sensores.ErroDaDoseTres < -controlador.DispositivoAplicando.MetasSensor.ErroDaDoseTres?.Desvio))
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.DoseRealAcimadoErrodaDose, controlador.Secoes[i].Sensores.DoseRealTres.Value, (byte)i, controlador, false, cancellationToken).NoSync();
                }

                if (controlador.Secoes[i].Status && rotacoesPorMinuto == 0)
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, rotacoesPorMinuto, (byte)i, controlador, false, cancellationToken).NoSync();
                }
            }
        }

        private async Task CalibracaoMotorAlteracaoSecoesProduto2(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, DispositivoControlandoSecao<ParametroTipoAplicacaoFertil> dispositivoControlandoSecoes, int i, float rotacoesPorMinuto, CancellationToken cancellationToken)
        {
            controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;

            controlador.Secoes[i].Sensores.DoseTeoricaDois = controlador.Comando.Comando.DoseProduto2;

            controlador.Secoes[i].Sensores.DoseRealDois = 0;
            controlador.Secoes[i].Sensores.ErroDaDoseDois = 100;

            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {
                controlador.Secoes[i].Sensores.DoseRealDois = rotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois is null or 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoDois : controlador.DispositivoControlando.Parametros.CalibracaoProdutoDois) * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);
                controlador.Secoes[i].Sensores.ErroDaDoseDois = (controlador.Secoes[i].Sensores.DoseRealDois - controlador.Secoes[i].Sensores.DoseTeoricaDois) / controlador.Secoes[i].Sensores.DoseTeoricaDois * 100;

                if (!controlador.Secoes[i].Sensores.ErroDaDoseDois.Equals(float.NaN) &&
                    (controlador.Secoes[i].Sensores.ErroDaDoseDois > controlador.DispositivoAplicando.MetasSensor.ErroDaDoseDois?.Desvio ||
                    controlador.Secoes[i].Sensores.ErroDaDoseDois < -controlador.DispositivoAplicando.MetasSensor.ErroDaDoseDois?.Desvio))
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.DoseRealAcimadoErrodaDose, controlador.Secoes[i].Sensores.DoseRealDois.Value, (byte)i, controlador, false, cancellationToken).NoSync();
                }

                if (controlador.Secoes[i].Status && rotacoesPorMinuto == 0)
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, rotacoesPorMinuto, (byte)i, controlador, false, cancellationToken).NoSync();
                }
            }
        }

        private async Task CalibracaoMotorAlteracaoSecoesProduto1(Controlador<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil, ComandoFertil> controlador, DispositivoControlandoSecao<ParametroTipoAplicacaoFertil> dispositivoControlandoSecoes, int i, float rotacoesPorMinuto, CancellationToken cancellationToken)
        {
            controlador.Secoes[i].Sensores.Velocidade = controlador.StatusPosicao.Velocidade;

            controlador.Secoes[i].Sensores.DoseTeoricaUm = controlador.Comando.Comando.DoseProduto1;

            controlador.Secoes[i].Sensores.DoseRealUm = 0;
            controlador.Secoes[i].Sensores.ErroDaDoseUm = 100;

            if (controlador.StatusPosicao.Velocidade != KilometrePerHour.Zero)
            {
                controlador.Secoes[i].Sensores.DoseRealUm = rotacoesPorMinuto * (controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm is null or 0 ? dispositivoControlandoSecoes.Parametros.CalibracaoProdutoUm : controlador.DispositivoControlando.Parametros.CalibracaoProdutoUm) * 10000 / (controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value * (float)controlador.SessaoDeTrabalho.Secoes[i].Largura.Value * 60);
                controlador.Secoes[i].Sensores.ErroDaDoseUm = (controlador.Secoes[i].Sensores.DoseRealUm - controlador.Secoes[i].Sensores.DoseTeoricaUm) / controlador.Secoes[i].Sensores.DoseTeoricaUm * 100;

                if (!controlador.Secoes[i].Sensores.ErroDaDoseUm.Equals(float.NaN) && 
                    (controlador.Secoes[i].Sensores.ErroDaDoseUm > controlador.DispositivoAplicando.MetasSensor.ErroDaDoseUm?.Desvio ||
                    controlador.Secoes[i].Sensores.ErroDaDoseUm < -controlador.DispositivoAplicando.MetasSensor.ErroDaDoseUm?.Desvio))
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.DoseRealAcimadoErrodaDose, controlador.Secoes[i].Sensores.DoseRealUm.Value, (byte)i, controlador, false, cancellationToken).NoSync();
                }

                if (controlador.Secoes[i].Status && rotacoesPorMinuto == 0)
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.EsteiraParada, rotacoesPorMinuto, (byte)i, controlador, false, cancellationToken).NoSync();
                }
            }
        }

        private async Task<AvisosControladorMotor> ComandoParaMotorTempo(IdentidadeDispositivo identidadeDispositivo, IdentidadeComponente identidadeComponente, float rpmMaximo, CancellationToken cancellationToken, uint quantidadeDeVoltas = 6000)
        {
            return await this.Bus.Send(new AlterarComandoControladorMotor(identidadeDispositivo,
                               identidadeComponente,
                               new ComandoControladorMotor(rpmMaximo, quantidadeDeVoltas)), cancellationToken).NoSync();
        }

        private async Task EventoStatusSensorProfundidadeAlterado(StatusSensorProfundidadeAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null)
                return;

            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return;

            if (notification.IdentidadeComponente == controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            {
                if (notification.StatusSensorProfundidade.Valor > controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Maximo + controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMaximaAlcancada, notification.StatusSensorProfundidade.Valor, 0, controlador, true, cancellationToken).NoSync();
                }
                else if (notification.StatusSensorProfundidade.Valor < controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Minimo - controlador.DispositivoAplicando.MetasSensor.SensorProfundidade.Desvio)
                {
                    await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.ProfundidadeMinimaAlcancada, notification.StatusSensorProfundidade.Valor, 0, controlador, true, cancellationToken).NoSync();
                }
            }
        }

        private async Task EventoStatusSensorAduboAlterado(StatusSensorAduboAlterado notification, CancellationToken cancellationToken)
        {
            if (Identidade == null)
                return;

            var controlador = await servicoControlador.Repositorio.Restaurar(Identidade, cancellationToken).NoSync();

            if (controlador == null)
                return;

            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {

                var dispositivoControlandoSecoe = controlador.DispositivoControlando.Secoes[i];

                if (dispositivoControlandoSecoe.ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    if (controlador.Secoes[i].Status && !notification.StatusSensorAdubo.EstaHabilitado)
                    {
                        await this.ServicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmeFertil.TuboDeAduboNaoAtivo, notification.StatusSensorAdubo.EstaHabilitado ? 1 : 0, (byte)(i + 1), controlador, true, cancellationToken).NoSync();
                    }

                    break;
                }
            }
        }
        #endregion Eventos

#if DEBUG
        private async Task ControladorDeMotorStatusSimulado(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando, float rpm, int sessao, int delayMillisecond = 500)
        {
            Result<ControladorMotor, AvisosControladorMotor> obter = await this.Bus.Send(new ObterControladorMotor(dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando.Secoes[sessao].ComponenteTeorico0.IdentidadeComponente, false, false), default).NoSync();

            if (obter.TryGetValue(out var controladorMotor, out _))
            {
                await AlterarStatusControladorMotor(rpm,
                    dispositivoControlando.Identidade.IdentidadeDispositivo,
                    controladorMotor.Status,
                    sessao,
                    delayMillisecond).NoSync();
            }
        }

        private async Task AlterarStatusControladorMotor(float rotacoesPorMinuto, IdentidadeDispositivo identidadeDispositivo, StatusControladorMotor status, int sessao, int delayMillisecond = 500)
        {
            int ident = sessao + 52;

            status.RotacoesPorMinuto = rotacoesPorMinuto;
            
            var alterar = new AlterarControladorMotorManual(identidadeDispositivo,
            true,
            (FabricaIdentidadeComponente.ControladorMotorSimulado)(byte)ident,
            status);

            await this.Bus.Send(alterar, default).NoSync();

            await Task.Delay(delayMillisecond).NoSync();
        }
#endif
    }
}
