// Stand-in for the machine program's registration contracts: controlled devices with their
// sections and theoretical components, application parameters, and the Fertil application's
// parameters, goals, sensors, indicators, alarm identities and controller types.
using System.Reflection;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Mass;
using Solribex.Mathematics.Model.Dimensions.Ratio;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico
{
    /// <summary>A slot of a device or section; IdentidadeComponente is null when nothing is fitted.</summary>
    public sealed record ComponenteTeorico(IdentidadeComponente? IdentidadeComponente = null);

    public sealed record LocalControlador(byte Secao);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao
{
    public sealed record ValorParametro(string Nome, object? Valor);

    /// <summary>An application's parameters, listed and replaced by name.</summary>
    public abstract class ParametroTipoAplicacao
    {
        private IEnumerable<PropertyInfo> Propriedades => GetType().GetProperties().Where(p => p.CanWrite);

        public IEnumerable<ValorParametro> ListarParametros() => Propriedades.Select(p => new ValorParametro(p.Name, p.GetValue(this)));

        public void SubstituirValores(IEnumerable<ValorParametro> valores)
        {
            foreach (var valor in valores)
                Propriedades.FirstOrDefault(p => p.Name == valor.Nome)?.SetValue(this, valor.Valor);
        }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando
{
    public abstract class DispositivoControlando(IdentidadeDispositivoControlando identidade)
    {
        public IdentidadeDispositivoControlando Identidade { get; } = identidade;
        public abstract IReadOnlyList<ValorParametro> ColecaoParametros { get; }
    }

    public sealed class DispositivoControlando<TParametro>(IdentidadeDispositivoControlando identidade, TParametro parametros,
        IEnumerable<DispositivoControlandoSecao<TParametro>> secoes) : DispositivoControlando(identidade)
    {
        public TParametro Parametros { get; } = parametros;
        public List<DispositivoControlandoSecao<TParametro>> Secoes { get; } = [.. secoes];
        /// <summary>The device's own sensor slot (the depth sensor).</summary>
        public ComponenteTeorico ComponenteTeorico1 { get; init; } = new();

        public override IReadOnlyList<ValorParametro> ColecaoParametros =>
            Parametros is ParametroTipoAplicacao parametros ? [.. parametros.ListarParametros()] : [];
    }

    /// <summary>A section's parameters and slots: 0, 2 and 4 hold product 1, 2 and 3 motors, 1 and 3 their tube sensors.</summary>
    public sealed class DispositivoControlandoSecao<TParametro>(TParametro parametros)
    {
        public TParametro Parametros { get; } = parametros;
        public ComponenteTeorico ComponenteTeorico0 { get; init; } = new();
        public ComponenteTeorico ComponenteTeorico1 { get; init; } = new();
        public ComponenteTeorico ComponenteTeorico2 { get; init; } = new();
        public ComponenteTeorico ComponenteTeorico3 { get; init; } = new();
        public ComponenteTeorico ComponenteTeorico4 { get; init; } = new();
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados
{
    public sealed record MetaSensor(float Minimo, float Maximo, float Desvio);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao
{
    public sealed class ParametroTipoAplicacaoFertil : ParametroTipoAplicacao
    {
        public float? CalibracaoProdutoUm { get; set; }
        public float? CalibracaoProdutoDois { get; set; }
        public float? CalibracaoProdutoTres { get; set; }
        public Kilogram? CapacidadeDoTanqueP1 { get; set; }
        public Kilogram? CapacidadeDoTanqueP2 { get; set; }
        public Kilogram? CapacidadeDoTanqueP3 { get; set; }
        public KilometrePerHour? VelocidadeMinima { get; set; }
        public KilometrePerHour? VelocidadeMaxima { get; set; }
        public float? RpmLimiteMinimoP1 { get; set; }
        public float? RpmLimiteMaximoP1 { get; set; }
        public float? RpmLimiteMaximoP2 { get; set; }
        public float? RpmLimiteMaximoP3 { get; set; }
        public ushort? QuantidadePulsosPorVoltaP1 { get; set; }
        public float? AberturaInicialValvulaP1 { get; set; }
        public float? AberturaMaximaDaValvulaP1 { get; set; }
        public Percentage? NivelSensibilidadeValvulaP1 { get; set; }
        public float? FrequanciaPwmP1 { get; set; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores
{
    public sealed class MetasSensorFertil
    {
        public MetaSensor? SensorProfundidade { get; set; }
        public MetaSensor? Amper { get; set; }
        public MetaSensor? ErroDaDoseUm { get; set; }
        public MetaSensor? ErroDaDoseDois { get; set; }
        public MetaSensor? ErroDaDoseTres { get; set; }
    }

    public sealed class SensoresFertil
    {
        public float? RpmRealUm { get; set; }
        public float? RpmRealDois { get; set; }
        public float? RpmRealTres { get; set; }
        public float? DoseTeoricaUm { get; set; }
        public float? DoseTeoricaDois { get; set; }
        public float? DoseTeoricaTres { get; set; }
        public float? DoseRealUm { get; set; }
        public float? DoseRealDois { get; set; }
        public float? DoseRealTres { get; set; }
        public float? ErroDaDoseUm { get; set; }
        public float? ErroDaDoseDois { get; set; }
        public float? ErroDaDoseTres { get; set; }
        public float? SensorProfundidade { get; set; }
        public KilometrePerHour? Velocidade { get; set; }
        public float? Heading { get; set; }
        public float? Amper { get; set; }
        public Kilogram? NivelAtualDoTanqueP1 { get; set; }
        public Kilogram? NivelAtualDoTanqueP2 { get; set; }

        public SensoresFertil Clone() => (SensoresFertil)MemberwiseClone();
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores
{
    public sealed class MetasIndicadorFertil;

    public sealed class IndicadoresFertil
    {
        public float? QuantidadeProduto1 { get; set; }
        public float? QuantidadeProduto2 { get; set; }
        public float? QuantidadeProduto3 { get; set; }
        public Hectare? AreaTrabalhada { get; set; }
        public Hectare? AreaSemPecorrer { get; set; }
        public Kilometre? DistanciaTrabalhada { get; set; }
        public KilometrePerHour? VelocidadeMaxima { get; set; }
        public float? AmperMaximo { get; set; }
        public Second? TempoProdutivo { get; set; }
        public Second? TempoImprodutivo { get; set; }
        public Second? TempoEmTranslado { get; set; }
        public float? Rendimento { get; set; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes
{
    public sealed class MetasAlarmeFertil;

    public static class FabricaIdentidadeAlarmeFertil
    {
        public static IdentidadeAlarme CapacidadeDoTanqueP1 { get; } = Criar(1);
        public static IdentidadeAlarme CapacidadeDoTanqueP2 { get; } = Criar(2);
        public static IdentidadeAlarme RPMMaximoAlcancado { get; } = Criar(3);
        public static IdentidadeAlarme ProfundidadeMaximaAlcancada { get; } = Criar(4);
        public static IdentidadeAlarme ProfundidadeMinimaAlcancada { get; } = Criar(5);
        public static IdentidadeAlarme VelocidadeMaxima { get; } = Criar(6);
        public static IdentidadeAlarme VelocidadeMinima { get; } = Criar(7);
        public static IdentidadeAlarme EsteiraParada { get; } = Criar(8);
        public static IdentidadeAlarme PerdaSinalGPS { get; } = Criar(9);
        public static IdentidadeAlarme TuboDeAduboNaoAtivo { get; } = Criar(10);
        public static IdentidadeAlarme DoseRealAcimadoErrodaDose { get; } = Criar(11);
        public static IdentidadeAlarme InstabilidadeNaCorrete { get; } = Criar(12);
        public static IdentidadeAlarme ValvulaSuja { get; } = Criar(13);
        public static IdentidadeAlarme BobinaMotorDesconectado { get; } = Criar(14);

        private static IdentidadeAlarme Criar(byte valor) => new(FabricaIdentidadeTipoAplicacao.Fertil, valor);
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador
{
    public enum IdentidadeTipoControladorFertil : byte
    {
        Nenhum = 0,
        MotorHidraulico = 1,
        MotorHidraulicoCom2Produtos = 2,
        MotorHidraulicoCom3Produtos = 3,
        MotorEletricoSemTaxaFixa = 4,
        MotorEletricoComTaxaFixa = 5,
        SimuladoraOperacao = 6,
        PlacaIsoBus = 7,
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando
{
    public enum AvisosDispositivoControlando
    {
        TODOSOSAVISOSDEUSUARIO,
        DispositivoNaoEncontrado,
    }

    public sealed record ObterDispositivoControlando<TParametro>(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeDispositivoControlando Identidade)
        : IMessage<Result<DispositivoControlando<TParametro>, AvisosDispositivoControlando>>;

    public sealed record AlterarDispositivoControlando<TParametro>(IdentidadeDispositivo IdentidadeDispositivo, DispositivoControlando<TParametro> DispositivoControlando)
        : IMessage<AvisosDispositivoControlando>;
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos
{
    public sealed record DispositivoControlandoAlterado(DispositivoControlando DispositivoControlando);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil
{
    /// <summary>Reads and changes a Fertil device's registration through the bus.</summary>
    public static class RepositorioDispositivoControlandoFertil
    {
        public static Task<Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>> Obter(Bus bus,
            IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken) =>
            bus.Send(new ObterDispositivoControlando<ParametroTipoAplicacaoFertil>(identidadeDispositivo, identidade), cancellationToken);

        public static Task<AvisosDispositivoControlando> Alterar(Bus bus, IdentidadeDispositivo identidadeDispositivo,
            DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando, CancellationToken cancellationToken) =>
            bus.Send(new AlterarDispositivoControlando<ParametroTipoAplicacaoFertil>(identidadeDispositivo, dispositivoControlando), cancellationToken);
    }
}
