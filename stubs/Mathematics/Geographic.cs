// Stand-in for the mathematics library's geography: WGS84 positions, their UTM projection
// (handed on to ProjNET) and geographic polygons (handed on to NetTopologySuite).
using System.Collections.Concurrent;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Mathematics.Model.Geometry.DoublePrecision
{
    public readonly record struct Point2D(double X, double Y)
    {
        public double Distance(Point2D outro) => Math.Sqrt((X - outro.X) * (X - outro.X) + (Y - outro.Y) * (Y - outro.Y));
    }
}

namespace Solribex.Mathematics.Model.Geographic
{
    /// <summary>A WGS84 position; Value holds longitude as X and latitude as Y, in degrees.</summary>
    public readonly struct Position2D(double longitude, double latitude)
    {
        public readonly Point2D Value = new(longitude, latitude);

        public UtmPosition ToUtm() => UtmZone.Of(this).ConvertGeoToUtm(this);
    }

    /// <summary>A position projected on a UTM zone, in metres.</summary>
    public readonly record struct UtmPosition(UtmZone Zona, Point2D Metros)
    {
        public Point2D ToMetrePoint() => Metros;
    }

    public sealed record UtmZone(int Numero, bool Norte)
    {
        private static readonly ConcurrentDictionary<UtmZone, MathTransform> projecoes = new();

        public static UtmZone Of(Position2D posicao) =>
            new(Math.Clamp((int)Math.Floor((posicao.Value.X + 180) / 6) + 1, 1, 60), posicao.Value.Y >= 0);

        public UtmPosition ConvertGeoToUtm(Position2D posicao)
        {
            var projecao = projecoes.GetOrAdd(this, zona => new CoordinateTransformationFactory()
                .CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84, ProjectedCoordinateSystem.WGS84_UTM(zona.Numero, zona.Norte))
                .MathTransform);
            var (x, y) = projecao.Transform(posicao.Value.X, posicao.Value.Y);
            return new UtmPosition(this, new Point2D(x, y));
        }
    }

    /// <summary>A polygon of WGS84 vertices.</summary>
    public sealed class Poligono
    {
        private readonly Polygon poligono;

        public Poligono(IEnumerable<Position2D> vertices)
        {
            var coordenadas = vertices.Select(v => new Coordinate(v.Value.X, v.Value.Y)).ToList();
            coordenadas.Add(coordenadas[0]);
            poligono = new GeometryFactory().CreatePolygon([.. coordenadas]);
            var centro = poligono.Centroid;
            Centro = new Position2D(centro.X, centro.Y);
        }

        public Position2D Centro { get; }

        /// <summary>True when the position lies inside the polygon or on its border.</summary>
        public bool IsAt(Position2D posicao) => poligono.Covers(new Point(posicao.Value.X, posicao.Value.Y));
    }
}

namespace Solribex.Mathematics.Model.TimeDate
{
    using Solribex.Mathematics.Model.Dimensions.Time;

    /// <summary>An instant, in milliseconds since the Unix epoch.</summary>
    public readonly record struct SolribexEpochDateTime(long Milissegundos)
    {
        public SolribexEpochDateTime(DateTime instante) : this(new DateTimeOffset(instante.ToUniversalTime()).ToUnixTimeMilliseconds()) { }

        public static SolribexEpochDateTime Now => new(DateTime.UtcNow);

        public SolribexEpochTimeSpan Subtract(SolribexEpochDateTime outro) => new(new Second((Milissegundos - outro.Milissegundos) / 1000d));
    }

    public readonly record struct SolribexEpochTimeSpan(Second TotalSeconds);
}
