namespace Solribex.Maquina.Controladores.Modelo.Fertil;

/// <summary>
/// The operator's command for a fertilizer device: the target dose of each product and whether
/// the doses come from a variable-rate map, read from the map column chosen for each product.
/// </summary>
public sealed record ComandoFertil
{
    public enum TaxaVariadaColuna : byte
    {
        Coluna1,
        Coluna2,
        Coluna3,
        Coluna4,
        Coluna5,
        Coluna6,
    }

    public ComandoFertil(float doseProduto1, bool taxaVariada, TaxaVariadaColuna taxaVariadaColunaP1)
        : this(doseProduto1, 0, taxaVariada, taxaVariadaColunaP1, TaxaVariadaColuna.Coluna1) { }

    public ComandoFertil(float doseProduto1, float doseProduto2, bool taxaVariada, TaxaVariadaColuna taxaVariadaColunaP1, TaxaVariadaColuna taxaVariadaColunaP2)
    {
        DoseProduto1 = doseProduto1;
        DoseProduto2 = doseProduto2;
        TaxaVariada = taxaVariada;
        TaxaVariadaColunaP1 = taxaVariadaColunaP1;
        TaxaVariadaColunaP2 = taxaVariadaColunaP2;
    }

    public float DoseProduto1 { get; init; }
    public float DoseProduto2 { get; init; }
    public float DoseProduto3 { get; init; }
    /// <summary>Set when a variable-rate map is loaded for the device.</summary>
    public bool TaxaVariada { get; set; }
    public TaxaVariadaColuna TaxaVariadaColunaP1 { get; init; }
    public TaxaVariadaColuna TaxaVariadaColunaP2 { get; init; }
}
