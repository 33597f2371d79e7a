// Stand-in for the framework's argument checks (Solribex.Validation).
namespace Solribex.Validation;

public static class Requires
{
    public static void Argument(bool condicao, string nomeParametro)
    {
        if (!condicao)
            throw new ArgumentException("Argumento inválido.", nomeParametro);
    }
}

public static class ObjectExtensions
{
    public static bool IsNull(this object? valor) => valor is null;
}
