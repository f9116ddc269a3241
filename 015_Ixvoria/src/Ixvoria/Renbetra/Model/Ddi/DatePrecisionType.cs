/*
 * Names four levels of date precision; DateAndTime is just another name for DateTime.
 */
using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
#pragma warning disable CA1008
    public enum DatePrecisionType
    {
        DateTime,
        Date,
        YearMonth,
        Year,

        DateAndTime = DateTime
    }
#pragma warning restore CA1008
}
