// Stand-ins for the hydraulic and the electric motor controllers of the devices: one state per
// component; a command sets the status rpm to the commanded rpm, a configure command replaces the
// configuration, a query returns both. A component they do not hold is refused. They keep every
// message they received, and report a component's status on the bus when asked.
using System.Collections.Concurrent;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.Maquina.Host;

public abstract class Motores<TMotor, TAviso>(Bus bus, TAviso aceito, TAviso recusado)
{
    private readonly ConcurrentDictionary<(IdentidadeDispositivo, IdentidadeComponente), TMotor> motores = new();
    private readonly ConcurrentQueue<object> recebidos = new();

    protected Bus Bus { get; } = bus;

    public IReadOnlyCollection<object> Recebidos => recebidos;

    public TMotor Obter(IdentidadeDispositivo dispositivo, IdentidadeComponente componente) => motores[(dispositivo, componente)];

    protected void Guardar(IdentidadeDispositivo dispositivo, IdentidadeComponente componente, TMotor motor) => motores[(dispositivo, componente)] = motor;

    /// <summary>Keeps the message; applies it to the component's state, or refuses it for a component not held.</summary>
    protected TAviso Receber(object mensagem, IdentidadeDispositivo dispositivo, IdentidadeComponente componente, Func<TMotor, TMotor> aplicar)
    {
        recebidos.Enqueue(mensagem);
        if (!motores.TryGetValue((dispositivo, componente), out var motor))
            return recusado;
        motores[(dispositivo, componente)] = aplicar(motor);
        return aceito;
    }

    protected Result<TMotor, TAviso> Consultar(object mensagem, IdentidadeDispositivo dispositivo, IdentidadeComponente componente) =>
        Equals(Receber(mensagem, dispositivo, componente, motor => motor), aceito)
            ? Result<TMotor, TAviso>.Sucesso(Obter(dispositivo, componente))
            : Result<TMotor, TAviso>.Falha(recusado);
}

public sealed class MotoresHidraulicos : Motores<ControladorMotor, AvisosControladorMotor>
{
    public MotoresHidraulicos(Bus bus) : base(bus, AvisosControladorMotor.Corretamente, AvisosControladorMotor.ComponenteNaoEncontrado)
    {
        bus.RegisterCommandHandler<AlterarComandoControladorMotor, AvisosControladorMotor>((m, _) => Task.FromResult(
            Receber(m, m.IdentidadeDispositivo, m.IdentidadeComponente, motor => { motor.Status.RotacoesPorMinuto = m.Comando.RotacoesPorMinuto; return motor; })));
        bus.RegisterCommandHandler<ConfigurarControladorMotor, AvisosControladorMotor>((m, _) => Task.FromResult(
            Receber(m, m.IdentidadeDispositivo, m.IdentidadeComponente, motor => motor with { Configuracao = m.Configuracao })));
        bus.RegisterCommandHandler<ObterControladorMotor, Result<ControladorMotor, AvisosControladorMotor>>((m, _) => Task.FromResult(
            Consultar(m, m.IdentidadeDispositivo, m.IdentidadeComponente)));
    }

    public void Adicionar(IdentidadeDispositivo dispositivo, IdentidadeComponente componente, ConfiguracaoControladorMotor configuracao) =>
        Guardar(dispositivo, componente, new ControladorMotor(new StatusControladorMotor(), configuracao));

    /// <summary>Publishes the status with the turns counted since the last report; rpm is the measured one, by default the commanded one.</summary>
    public Task Relatar(IdentidadeDispositivo dispositivo, IdentidadeComponente componente, uint totalDeVoltas, float? rotacoesPorMinuto = null,
        CancellationToken cancellationToken = default) =>
        Bus.Publish(new StatusControladorMotorAlterado(dispositivo, componente, new StatusControladorMotor
        {
            RotacoesPorMinuto = rotacoesPorMinuto ?? Obter(dispositivo, componente).Status.RotacoesPorMinuto,
            TotalDeVoltas = totalDeVoltas,
        }), cancellationToken);
}

public sealed class MotoresEletricos : Motores<ControladorMotorEletrico, AvisosControladorMotorEletrico>
{
    public MotoresEletricos(Bus bus) : base(bus, AvisosControladorMotorEletrico.TODOSOSAVISOSDEUSUARIO, AvisosControladorMotorEletrico.ComponenteNaoEncontrado)
    {
        bus.RegisterCommandHandler<AlterarComandoControladorMotorEletrico, AvisosControladorMotorEletrico>((m, _) => Task.FromResult(
            Receber(m, m.IdentidadeDispositivo, m.IdentidadeComponente, motor => { motor.Status.RotacoesPorMinuto = m.Comando.RotacoesPorMinuto; return motor; })));
        bus.RegisterCommandHandler<ConfigurarControladorMotorEletrico, AvisosControladorMotorEletrico>((m, _) => Task.FromResult(
            Receber(m, m.IdentidadeDispositivo, m.IdentidadeComponente, motor => motor with { Configuracao = m.Configuracao })));
        bus.RegisterCommandHandler<ObterControladorMotorEletrico, Result<ControladorMotorEletrico, AvisosControladorMotorEletrico>>((m, _) => Task.FromResult(
            Consultar(m, m.IdentidadeDispositivo, m.IdentidadeComponente)));
    }

    public void Adicionar(IdentidadeDispositivo dispositivo, IdentidadeComponente componente, ConfiguracaoControladorMotorEletrico configuracao) =>
        Guardar(dispositivo, componente, new ControladorMotorEletrico(new StatusControladorMotorEletrico(), configuracao));

    /// <summary>Publishes the status: turns counted, measured rpm (by default the commanded one) and the output stage.</summary>
    public Task Relatar(IdentidadeDispositivo dispositivo, IdentidadeComponente componente, uint totalDeVoltas, float? rotacoesPorMinuto = null,
        StatusSaidaTransistor? saida = null, CancellationToken cancellationToken = default) =>
        Bus.Publish(new StatusControladorMotorEletricoAlterado(dispositivo, componente, new StatusControladorMotorEletrico
        {
            RotacoesPorMinuto = rotacoesPorMinuto ?? Obter(dispositivo, componente).Status.RotacoesPorMinuto,
            TotalDeVoltas = totalDeVoltas,
            StatusSaidaTransistor = saida ?? new StatusSaidaTransistor(0, 0),
        }), cancellationToken);
}
