/*
 * One text entry of an item: its composite id and type, a numeric string kind, a culture and the
 * text.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;


namespace Ixvoria.Renbetra.Model.Repository;

public class ItemTextExtract
{
    public IdentifierTriple CompositeId { get; set; }
    public Guid ItemType { get; set; }
    public int StringType { get; set; }
    public string Culture { get; set; }
    public string Text { get; set; }
}
