// Stand-in for the embedded components' message contracts: hydraulic and electric motor
// controllers, the depth and fertiliser-tube sensors, and the simulated components.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados
{
    /// <summary>A motor controller's reply; 0 means the command was accepted.</summary>
    public enum AvisosControladorMotor
    {
        Nenhum = 0,
        Corretamente = 0,
        CorrecaoAplicada = 0,
        ComponenteNaoEncontrado = 1,
    }

    /// <summary>Run at RotacoesPorMinuto; QuantidadeDeVoltas 0 runs until the next command.</summary>
    public sealed record ComandoControladorMotor(float RotacoesPorMinuto, uint QuantidadeDeVoltas = 0);

    public sealed class StatusControladorMotor
    {
        public float RotacoesPorMinuto { get; set; }
        public uint TotalDeVoltas { get; set; }
    }

    public sealed class ConfiguracaoControladorMotor
    {
        public ushort PulsosPorVolta { get; set; }
        public float PotenciaInicial { get; set; }
        public float PotenciaMaxima { get; set; }
        public float Proporcional { get; set; }
        public ushort DitherHz { get; set; }
    }

    public sealed record ControladorMotor(StatusControladorMotor Status, ConfiguracaoControladorMotor Configuracao);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor
{
    public sealed record AlterarComandoControladorMotor(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        ComandoControladorMotor Comando) : IMessage<AvisosControladorMotor>;

    public sealed record ObterControladorMotor(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        bool ObterConfiguracao = false, bool Atualizar = false) : IMessage<Result<ControladorMotor, AvisosControladorMotor>>;

    public sealed record ConfigurarControladorMotor(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        ConfiguracaoControladorMotor Configuracao) : IMessage<AvisosControladorMotor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos
{
    public sealed record StatusControladorMotorAlterado(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        StatusControladorMotor StatusControladorMotor);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados
{
    /// <summary>An electric motor controller's reply; TODOSOSAVISOSDEUSUARIO means the command was accepted.</summary>
    public enum AvisosControladorMotorEletrico
    {
        TODOSOSAVISOSDEUSUARIO,
        ComponenteNaoEncontrado,
    }

    public sealed record ComandoControladorMotorEletrico(float RotacoesPorMinuto, uint QuantidadeDeVoltas = 0);

    public sealed record StatusSaidaTransistor(float Ampere, float Potencia);

    public sealed class StatusControladorMotorEletrico
    {
        public float RotacoesPorMinuto { get; set; }
        public uint TotalDeVoltas { get; set; }
        public StatusSaidaTransistor StatusSaidaTransistor { get; set; } = new(0, 0);
    }

    public sealed class ConfiguracaoControladorMotorEletrico
    {
        public ushort PulsosPorVolta { get; set; }
        public float? PotenciaInicial { get; set; }
        public float? PotenciaMinima { get; set; }
        public float? PotenciaMaxima { get; set; }
        public float Proporcional { get; set; }
    }

    public sealed record ControladorMotorEletrico(StatusControladorMotorEletrico Status, ConfiguracaoControladorMotorEletrico Configuracao);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico
{
    public sealed record AlterarComandoControladorMotorEletrico(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        ComandoControladorMotorEletrico Comando) : IMessage<AvisosControladorMotorEletrico>;

    public sealed record ObterControladorMotorEletrico(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        bool ObterConfiguracao = false, bool Atualizar = false) : IMessage<Result<ControladorMotorEletrico, AvisosControladorMotorEletrico>>;

    public sealed record ConfigurarControladorMotorEletrico(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        ConfiguracaoControladorMotorEletrico Configuracao) : IMessage<AvisosControladorMotorEletrico>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Eventos
{
    public sealed record StatusControladorMotorEletricoAlterado(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        StatusControladorMotorEletrico StatusControladorMotorEletrico);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos
{
    public sealed record StatusSensorProfundidade(float Valor);

    public sealed record StatusSensorProfundidadeAlterado(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        StatusSensorProfundidade StatusSensorProfundidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos
{
    public sealed record StatusSensorAdubo(bool EstaHabilitado);

    public sealed record StatusSensorAduboAlterado(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        StatusSensorAdubo StatusSensorAdubo);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado
{
    public static class FabricaIdentidadeComponente
    {
        /// <summary>The simulated motor controllers, numbered by component.</summary>
        public enum ControladorMotorSimulado : byte { }
    }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia
{
    public sealed record AlterarControladorMotorManual(IdentidadeDispositivo IdentidadeDispositivo, bool Manual,
        FabricaIdentidadeComponente.ControladorMotorSimulado ControladorMotorSimulado, StatusControladorMotor StatusControladorMotor)
        : IMessage<AvisosControladorMotor>;
}
