// Stand-ins for the other services on the bus: the registration of controlled devices, the job
// planning (variable-rate polygons per planning information) and the work sessions.
using System.Collections.Concurrent;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;

namespace Solribex.Maquina.Host;

/// <summary>Keeps the registered device per identity; a change is stored and published as DispositivoControlandoAlterado.</summary>
public sealed class CadastroDispositivosControlando
{
    private readonly ConcurrentDictionary<IdentidadeDispositivoControlando, DispositivoControlando<ParametroTipoAplicacaoFertil>> dispositivos = new();

    public CadastroDispositivosControlando(Bus bus)
    {
        bus.RegisterCommandHandler<ObterDispositivoControlando<ParametroTipoAplicacaoFertil>, Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>>((m, _) =>
            Task.FromResult(dispositivos.TryGetValue(m.Identidade, out var dispositivo)
                ? Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>.Sucesso(dispositivo)
                : Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>.Falha(AvisosDispositivoControlando.DispositivoNaoEncontrado)));
        bus.RegisterCommandHandler<AlterarDispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>(async (m, ct) =>
        {
            if (!dispositivos.ContainsKey(m.DispositivoControlando.Identidade))
                return AvisosDispositivoControlando.DispositivoNaoEncontrado;
            Registrar(m.DispositivoControlando);
            await bus.Publish(new DispositivoControlandoAlterado(m.DispositivoControlando), ct).ConfigureAwait(false);
            return AvisosDispositivoControlando.TODOSOSAVISOSDEUSUARIO;
        });
    }

    public void Registrar(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivo) => dispositivos[dispositivo.Identidade] = dispositivo;
}

/// <summary>Answers a job's variable-rate polygons by its planning information; none registered is a refusal.</summary>
public sealed class PlanejamentoTrabalhos
{
    private readonly ConcurrentDictionary<InformacaoPlanejamento, InformacaoShapePoligono> trabalhos = new();

    public PlanejamentoTrabalhos(Bus bus) =>
        bus.RegisterCommandHandler<ObterInformacaoTrabalho<InformacaoShapePoligono>, Result<InformacaoShapePoligono, AvisosTrabalho>>((m, _) =>
            Task.FromResult(trabalhos.TryGetValue(m.InformacaoPlanejamento, out var trabalho) && trabalho.Poligonos.Count > 0
                ? Result<InformacaoShapePoligono, AvisosTrabalho>.Sucesso(trabalho)
                : Result<InformacaoShapePoligono, AvisosTrabalho>.Falha(AvisosTrabalho.TrabalhoNaoEncontrado)));

    public void Registrar(InformacaoPlanejamento informacao, IEnumerable<ShapePoligono> poligonos) => trabalhos[informacao] = new InformacaoShapePoligono(poligonos);
}

/// <summary>Keeps each device's last work session.</summary>
public sealed class SessoesDeTrabalho
{
    private readonly ConcurrentDictionary<IdentidadeDispositivo, SessaoDeTrabalho> sessoes = new();

    public SessoesDeTrabalho(Bus bus) =>
        bus.RegisterCommandHandler<AlterarSessaoDeTrabalho, AlteracaoRealizada>((m, _) =>
        {
            sessoes[m.IdentidadeDispositivo] = m.SessaoDeTrabalho;
            return Task.FromResult(AlteracaoRealizada.Corretamente);
        });

    public SessaoDeTrabalho? Obter(IdentidadeDispositivo dispositivo) => sessoes.GetValueOrDefault(dispositivo);
}
