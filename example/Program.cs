// The start: does the host's part for one device of the given type and prints what the module did.
using System.Globalization;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.Fertil;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico;
using Solribex.Maquina.Exemplo;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.TimeDate;

// The invariant culture makes printed numbers use "." whatever the machine's settings are. The
// default applies to threads that start later, and CurrentCulture applies to this one.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

// There must be exactly three arguments. Enum.TryParse also accepts numeric strings, so IsDefined
// rejects a number that names no member, such as "99". Dose and speed must be written with ".", so
// "2.5" parses while "2,5" is rejected.
if (args.Length != 3 || !Enum.TryParse<IdentidadeTipoControladorFertil>(args[0], out var tipo) || !Enum.IsDefined(tipo)
    || !float.TryParse(args[1], CultureInfo.InvariantCulture, out var dose) || !float.TryParse(args[2], CultureInfo.InvariantCulture, out var velocidade))
{
    Console.Error.WriteLine("uso: dotnet run --project example -- <tipo> <dose> <velocidade km/h>");
    Console.Error.WriteLine("tipos: " + string.Join(", ", Enum.GetNames<IdentidadeTipoControladorFertil>()));
    // Exit code 2 marks wrong usage; a full run returns 0.
    return 2;
}

var maquina = new HostFertil();
// This registers device number 1 of the chosen type, with its motors, description and saved
// controller.
var controlador = maquina.RegistrarDispositivo(tipo);
var identidade = controlador.DispositivoControlando.Identidade;
var dispositivo = identidade.IdentidadeDispositivo;
// The null-forgiving operator assumes the factory has a service for every defined type. A null
// would only fail at the first call on servico.
var servico = maquina.Fabrica.Criar(identidade.IdentidadeTipoControlador)!;
// These counts record how many motor messages, alarms and summarized alarms have already been
// printed, so each Passo prints only the new ones.
var mensagensVistas = 0;
var alarmesVistos = 0;
var resumidosVistos = 0;

// The service is told the controller is initialized before any command or position reaches it.
await Passo("Inicializado", () => servico.Inicializado(controlador, default));

// All three products get the same dose, with no variable rate and column 1. The controller's
// command is changed first, and TrocouComando then passes it on to the service.
controlador.Comando.MudarComando(new ComandoFertil(dose, dose, false, ComandoFertil.TaxaVariadaColuna.Coluna1, ComandoFertil.TaxaVariadaColuna.Coluna1) { DoseProduto3 = dose });
await Passo($"comando: dose {dose}", () => servico.TrocouComando(controlador, default));

// Each fix is stamped with the current time after a 1 s delay, so the time between fixes matches
// the 1 s that Mover assumes by default.
for (var fixo = 1; fixo <= 3; fixo++)
{
    await Task.Delay(1000);
    controlador.StatusPosicao = HostFertil.Mover(controlador, velocidade, SolribexEpochDateTime.Now);
    await Passo($"posição {fixo}: {velocidade} km/h", () => servico.TrocouPosicao(controlador, default));
}

Esperar();
// Without an rpm argument, Relatar reports the rpm last commanded to motor 100 and 40 turns.
await Passo("status do motor da seção 0: 40 voltas", () => HostFertil.Eletrico(tipo)
    ? maquina.MotoresEletricos.Relatar(dispositivo, HostFertil.Motor(0), 40)
    : maquina.MotoresHidraulicos.Relatar(dispositivo, HostFertil.Motor(0), 40));
Esperar();
// The depth value is published on the bus as a device would send it, addressed to the depth
// sensor's number.
await Passo("profundidade 50", () => maquina.Bus.Publish(new StatusSensorProfundidadeAlterado(dispositivo, HostFertil.SensorProfundidade, new StatusSensorProfundidade(50))));
Esperar();
// This reports the section 0 tube sensor (101) as off.
await Passo("sensor de adubo da seção 0 desligado", () => maquina.Bus.Publish(new StatusSensorAduboAlterado(dispositivo, HostFertil.SensorAdubo(0), new StatusSensorAdubo(false))));

// Each Comando step calls the factory with the device's identity and prints the event it answers
// with.
await Comando("peso: seção 0, 30 rpm, 10 voltas", () => maquina.Fabrica.ComandoControladorFertilPesoAlterado(identidade, true, 0, 30, 10, EnumProduto.Produto1, default));
await MotorParado();
await Comando("volume: seção 0, peso 5, 30 rpm", () => maquina.Fabrica.ComandoControladorVolumeAlterado(identidade, true, 0, 5, 30, EnumProduto.Produto1, default));
await MotorParado();
await Comando("tanque: +200", () => maquina.Fabrica.ComandoFertilCapacidadeDoTanqueAlterado(identidade, 200, default));
await Comando("teste de rpm: 60 rpm por 11 s", () => maquina.Fabrica.ComandoControladorRpmTestAlterado(identidade, 0, true, 60, new Second(11), EnumProduto.Produto1, default));
// This prints the product 1 rpm limit as it stands in the device's parameters after the rpm test.
Console.WriteLine($"   limite de rpm: {controlador.DispositivoControlando.Parametros.RpmLimiteMaximoP1}");

// Finalizado comes last, after every command. The printouts below show the controller's state at
// the end.
await Passo("Finalizado", () => servico.Finalizado(controlador, default));

Console.WriteLine("indicadores: " + Valores(controlador.Indicador));
Console.WriteLine("sensores: " + Valores(controlador.Sensores));
for (var secao = 0; secao < controlador.Secoes.Count; secao++)
    Console.WriteLine($"sensores da seção {secao}: " + Valores(controlador.Secoes[secao].Sensores));
return 0;

// Position time moves 30 s on without a fix, as on a machine that has been working, so that the
// alarm windows (10 s and 20 s of position time) are open for the next event.
void Esperar() => controlador.StatusPosicao = controlador.StatusPosicao with { Horario = new SolribexEpochDateTime(controlador.StatusPosicao.Horario.Milissegundos + 30_000) };

// An electric service ends a dose test when the motor reports a stop more than 5 s after the test
// began, as the device does at the end of its turns; until then it refuses the next test.
async Task MotorParado()
{
    // Only the two electric motor types wait here. Hydraulic types and SimuladoraOperacao return
    // at once.
    if (tipo is not (IdentidadeTipoControladorFertil.MotorEletricoSemTaxaFixa or IdentidadeTipoControladorFertil.MotorEletricoComTaxaFixa)) return;
    // The wait is 5100 ms, just over the 5 s that must pass after the test began.
    await Task.Delay(5100);
    // The stop is reported as 10 turns at 0 rpm.
    await Passo("status do motor da seção 0: parado", () => maquina.MotoresEletricos.Relatar(dispositivo, HostFertil.Motor(0), 10, 0));
}

// Each step prints its heading, runs its action, and then prints only what the action added to the
// motor queues and the two alarm lists.
async Task Passo(string passo, Func<Task> acao)
{
    Console.WriteLine($"== {passo}");
    await acao();
    // The queues only grow, so skipping the printed count leaves just the messages that arrived
    // during this step.
    var mensagens = maquina.MotoresHidraulicos.Recebidos.Concat(maquina.MotoresEletricos.Recebidos).ToList();
    foreach (var mensagem in mensagens.Skip(mensagensVistas))
        Console.WriteLine("   dispositivo <- " + mensagem switch
        {
            AlterarComandoControladorMotor m => $"comando motor {m.IdentidadeComponente.Valor}: {m.Comando.RotacoesPorMinuto:0.###} rpm, {m.Comando.QuantidadeDeVoltas} voltas",
            AlterarComandoControladorMotorEletrico m => $"comando motor elétrico {m.IdentidadeComponente.Valor}: {m.Comando.RotacoesPorMinuto:0.###} rpm, {m.Comando.QuantidadeDeVoltas} voltas",
            ObterControladorMotor m => $"consulta motor {m.IdentidadeComponente.Valor}",
            ObterControladorMotorEletrico m => $"consulta motor elétrico {m.IdentidadeComponente.Valor}",
            ConfigurarControladorMotor m => $"configuração motor {m.IdentidadeComponente.Valor}",
            ConfigurarControladorMotorEletrico m => $"configuração motor elétrico {m.IdentidadeComponente.Valor}",
            _ => mensagem.ToString(),
        });
    // Summarized alarms are printed apart from per-section alarms, without a section.
    foreach (var alarme in maquina.Alarmes.Apontamentos.Skip(alarmesVistos))
        Console.WriteLine($"   alarme {Nome(alarme.Identidade)}: valor {alarme.Valor:0.###}, seção {alarme.Secao}");
    foreach (var alarme in maquina.AlarmesResumidos.Apontamentos.Skip(resumidosVistos))
        Console.WriteLine($"   alarme resumido {Nome(alarme.Identidade)}: valor {alarme.Valor:0.###}");
    (mensagensVistas, alarmesVistos, resumidosVistos) = (mensagens.Count, maquina.Alarmes.Apontamentos.Count, maquina.AlarmesResumidos.Apontamentos.Count);
}

// The event is captured inside the lambda, because Passo only takes an action that returns a plain
// Task. If acao throws, the exception leaves through Passo and nothing is printed.
async Task Comando(string comando, Func<Task<Solribex.Framework.Modelo.DomainEvent>> acao)
{
    Solribex.Framework.Modelo.DomainEvent? resultado = null;
    await Passo(comando, async () => resultado = await acao());
    Console.WriteLine($"   resultado: {resultado}");
}

// Searches the alarm factory's properties for the first one whose static value equals the
// identity. An identity that matches none prints through its ToString.
static string Nome(IdentidadeAlarme identidade) =>
    typeof(FabricaIdentidadeAlarmeFertil).GetProperties().FirstOrDefault(p => Equals(p.GetValue(null), identidade))?.Name ?? identidade.ToString();

// Lists every public property of the object's runtime type as "Name value", leaving out properties
// that are null.
static string Valores(object objeto) => string.Join(", ", objeto.GetType().GetProperties()
    .Select(p => (p.Name, Valor: p.GetValue(objeto))).Where(p => p.Valor is not null).Select(p => $"{p.Name} {p.Valor}"));
