namespace Solribex.Maquina.Controladores.Modelo.Fertil
{
    public enum EnumProduto : byte
    {
        Nenhum,
        Produto1,
        Produto2,
        Produto3,
        Produto4,
        Todos,
    }
}
