// Stand-in for the mathematics library's nearest-neighbour tree: a 2-d tree whose leaves hold
// up to a bucket of points and split at the median of their wider axis. No served package does this.
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Mathematics.Infraestrutura.KDTree.Constrained.DoublePrecision
{
    /// <summary>An item that the tree places by its point.</summary>
    public interface IPoint2D
    {
        Point2D Point { get; }
    }

    public sealed class TreeNode2D<T>(int bucketSize) where T : IPoint2D
    {
        private List<T>? itens = [];
        private TreeNode2D<T>? menor, maior;
        private bool eixoY;
        private double corte;

        public void AddPoint(T item)
        {
            var no = this;
            while (no.itens is null)
                no = Coordenada(item.Point, no.eixoY) < no.corte ? no.menor! : no.maior!;
            no.itens.Add(item);
            if (no.itens.Count > bucketSize)
                no.Dividir();
        }

        /// <summary>
        /// Up to quantidadeMaxima items no farther than distanciaMaxima from the point, nearest first,
        /// each with its distance as the key.
        /// </summary>
        public IEnumerable<KeyValuePair<double, T>> NearestNeighbours(in Point2D ponto, int quantidadeMaxima, double distanciaMaxima = double.PositiveInfinity)
        {
            var melhores = new List<KeyValuePair<double, T>>();
            if (quantidadeMaxima > 0)
                Buscar(ponto, quantidadeMaxima, distanciaMaxima, melhores);
            return melhores;
        }

        private void Buscar(Point2D ponto, int quantidade, double distanciaMaxima, List<KeyValuePair<double, T>> melhores)
        {
            if (itens is not null)
            {
                foreach (var item in itens)
                {
                    var distancia = ponto.Distance(item.Point);
                    if (distancia > distanciaMaxima || (melhores.Count == quantidade && distancia >= melhores[^1].Key))
                        continue;
                    var posicao = melhores.FindIndex(m => m.Key > distancia);
                    melhores.Insert(posicao < 0 ? melhores.Count : posicao, new(distancia, item));
                    if (melhores.Count > quantidade)
                        melhores.RemoveAt(quantidade);
                }
                return;
            }

            var diferenca = Coordenada(ponto, eixoY) - corte;
            var (primeiro, segundo) = diferenca < 0 ? (menor!, maior!) : (maior!, menor!);
            primeiro.Buscar(ponto, quantidade, distanciaMaxima, melhores);
            var limite = melhores.Count < quantidade ? distanciaMaxima : Math.Min(distanciaMaxima, melhores[^1].Key);
            if (Math.Abs(diferenca) <= limite)
                segundo.Buscar(ponto, quantidade, distanciaMaxima, melhores);
        }

        private void Dividir()
        {
            var largura = itens!.Max(i => i.Point.X) - itens!.Min(i => i.Point.X);
            var altura = itens!.Max(i => i.Point.Y) - itens!.Min(i => i.Point.Y);
            var y = altura > largura;
            var ordenados = itens!.OrderBy(i => Coordenada(i.Point, y)).ToList();
            var mediana = Coordenada(ordenados[ordenados.Count / 2].Point, y);
            var menores = ordenados.FindIndex(i => Coordenada(i.Point, y) >= mediana);
            // Points that all share one coordinate cannot be split; the leaf just grows.
            if (menores == 0)
                return;
            (eixoY, corte) = (y, mediana);
            menor = new TreeNode2D<T>(bucketSize) { itens = ordenados[..menores] };
            maior = new TreeNode2D<T>(bucketSize) { itens = ordenados[menores..] };
            itens = null;
        }

        private static double Coordenada(Point2D ponto, bool y) => y ? ponto.Y : ponto.X;
    }
}

namespace Solribex.Mathematics.Infraestrutura.Extensions
{
    public static class FloatExtensions
    {
        public static bool ApproximatelyEquals(this float valor, float outro, float tolerancia) => Math.Abs(valor - outro) <= tolerancia;
    }
}
