/*
 * Registers the fertilizer controller services as singletons in an immutable dependency container,
 * and also makes each one resolvable through its abstractions via WithAbstractions.
 */
using System.Collections.Generic;
using Solribex.Infraestrutura.Dependency;

namespace Solribex.Maquina.Controladores.Modelo.Fertil.DependencyInversion
{
    public sealed class ControladorModeloFertil : ImmutableContainerBuilder
    {
        /// <summary>
        /// The registration list is built lazily by the iterator below and handed to the base
        /// builder once, at construction.
        /// </summary>
        public ControladorModeloFertil() : base(ObterRegistros().WithAbstractions()) { }

        /// <summary>
        /// Every entry is a singleton, so each service type resolves to one shared instance per
        /// container.
        /// </summary>
        private static IEnumerable<ContainerRegistration> ObterRegistros()
        {
            yield return CreateSingleton<ServicoControladorEspecificoFertilFabrica>();
            yield return CreateSingleton<ServicoControladorFertilNenhum>();
            yield return CreateSingleton<ServicoControladorFertilIsoBus>();
            yield return CreateSingleton<ServicoControladorFertilMotorEletrico>();
            yield return CreateSingleton<ServicoControladorFertilMotorEletricoTaxaFixa>();
            yield return CreateSingleton<ServicoControladorFertilMotorHidraulico>();
            yield return CreateSingleton<ServicoControladorFertilMotorHidraulicoDoisProdutos>();
            yield return CreateSingleton<ServicoControladorFertilMotorHidraulicoTresProdutos>();
            yield return CreateSingleton<ServicoControladorFertilSimulado>();
        }
    }
}
