// Stand-in for the machine program's job-planning and work-session contracts: the planning
// information of a job, its variable-rate polygons, and the work-session update message.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Mathematics.Infraestrutura.KDTree.Constrained.DoublePrecision;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados
{
    /// <summary>What the planner holds for a job; Code 6 is a variable-rate map.</summary>
    public sealed record InformacaoPlanejamento(int Code, string Data);
}

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos
{
    public enum AvisosTrabalho
    {
        Nenhum,
        TrabalhoNaoEncontrado,
    }

    public sealed record TrabalhoPorAplicacao(InformacaoPlanejamento InformacaoPlanejamento)
    {
        public static TrabalhoPorAplicacao Nenhum { get; } = new(new InformacaoPlanejamento(0, ""));
    }
}

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados
{
    /// <summary>A variable-rate zone: its polygon and the dose of each map column.</summary>
    public sealed class ShapePoligono(Poligono poligono, float coluna1, float coluna2 = 0, float coluna3 = 0, float coluna4 = 0, float coluna5 = 0) : IPoint2D
    {
        public Poligono Poligono { get; } = poligono;
        public float Coluna1 { get; } = coluna1;
        public float Coluna2 { get; } = coluna2;
        public float Coluna3 { get; } = coluna3;
        public float Coluna4 { get; } = coluna4;
        public float Coluna5 { get; } = coluna5;
        public Point2D Point => Poligono.Centro.Value;

        public ShapePoligono Clone() => new(Poligono, Coluna1, Coluna2, Coluna3, Coluna4, Coluna5);
    }

    public sealed class InformacaoShapePoligono(IEnumerable<ShapePoligono> poligonos)
    {
        public IReadOnlyList<ShapePoligono> Poligonos { get; } = [.. poligonos];

        public InformacaoShapePoligono Clone() => new(Poligonos.Select(p => p.Clone()));
    }
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos
{
    public sealed record ObterInformacaoTrabalho<TInformacao>(IdentidadeDispositivo IdentidadeDispositivo, InformacaoPlanejamento InformacaoPlanejamento)
        : IMessage<Result<TInformacao, AvisosTrabalho>>;
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho
{
    public sealed record SessaoDeTrabalho(object ValorIndicador);

    public sealed record AlterarSessaoDeTrabalho(IdentidadeDispositivo IdentidadeDispositivo, SessaoDeTrabalho SessaoDeTrabalho) : IMessage<AlteracaoRealizada>;
}
