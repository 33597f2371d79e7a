// Stand-in for the machine program's identity contracts: application types, controller types,
// devices, components and alarms. They are records, so they compare by value.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;

namespace Solribex.Dominio.Mensagens.ModuloCapacidade.Dados
{
    public sealed record IdentidadeDispositivo(int Valor);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao
{
    public sealed record IdentidadeTipoAplicacao(byte Valor);

    public static class FabricaIdentidadeTipoAplicacao
    {
        public static IdentidadeTipoAplicacao Fertil { get; } = new(3);
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados
{
    public sealed record IdentidadeTipoControlador(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, byte Valor);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados
{
    public sealed record IdentidadeDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador);
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados
{
    public sealed record IdentidadeComponente(int Valor);

    public static class IdentidadeComponenteExtensions
    {
        public static IdentidadeComponente Clone(this IdentidadeComponente identidade) => identidade with { };
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados
{
    public sealed record IdentidadeAlarme(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, byte Valor);
}
