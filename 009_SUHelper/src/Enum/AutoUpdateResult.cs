/*
 * Outcomes of a run; Program prints each value's number with its description.
 */
using System;

namespace SUHelper.Enum
{
    public enum AutoUpdateResult 
    {
        Success = 0,
        ErrorInParameters = 1,
        SUAddinIsBusy = 2,
        UnexpectedError = 3
    }
}
