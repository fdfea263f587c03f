/*
 * Print mode choice of delta, full or ConfigDefault, which is zero and so an unset value.
 */
namespace SolsaRex.Service.Printing;

public enum PrintModePreference
{
    ConfigDefault = 0,
    Delta = 1,
    Full = 2
}
