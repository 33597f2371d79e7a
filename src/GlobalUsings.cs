// ServicoControladorFertilMotorEletrico has no using directives: the names it uses come from here.
global using Solribex.Framework.Aplicacao.Messaging;
global using Solribex.Framework.Modelo;
global using Solribex.Validation;
global using Solribex.Mathematics.Infraestrutura.Extensions;
global using Solribex.Mathematics.Model.Dimensions.Area;
global using Solribex.Mathematics.Model.Dimensions.Length;
global using Solribex.Mathematics.Model.Dimensions.Speed;
global using Solribex.Mathematics.Model.Dimensions.Time;
global using Solribex.Mathematics.Model.Geographic;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
global using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
global using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
global using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
global using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorEletrico;
global using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
// One enum under the two names the files use for it.
global using EnumFertilTipoControlador = Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;
// The factory names the application types through their namespace.
global using TiposAplicacao = Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
