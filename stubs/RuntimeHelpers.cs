// Stand-in for RuntimeHelpers.GetSubArray, which array[a..b] compiles to and net48 lacks.
// Compiled into the licence part (internal there), not into the stubs project.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (inicio, largo) = range.GetOffsetAndLength(array.Length);
        var copia = new T[largo];
        Array.Copy(array, inicio, copia, 0, largo);
        return copia;
    }
}
