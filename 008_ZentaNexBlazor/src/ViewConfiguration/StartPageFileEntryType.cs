/*
 * Tells recent start page file entries apart from pinned ones.
 */
using Renbetra.Catalog.Domain.Entities;
using System.Text.Json.Serialization;

namespace ZentaNex.Blazor.ViewConfiguration
{
    public enum StartPageFileEntryType
    {
        Recent,
        Pinned
    }
}
