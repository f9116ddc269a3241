/*
 * Five states of a profile slug check, from `Unchecked` to an outcome.
 */
using Renbetra.Data.Metadata;

namespace ZentaNex.Blazor.Services;

public enum ProfileSlugAvailability { Unchecked, Checking, Available, Taken, Unavailable }
