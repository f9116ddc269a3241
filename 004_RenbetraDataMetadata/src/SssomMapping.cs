namespace Renbetra.Data.Metadata;

/// <summary>
/// One mapping from a mapping set, with its identities already in normalized form
/// </summary>
public sealed record SssomMapping(string SubjectId, string PredicateId, string ObjectId, string MappingJustification)
{
	/// <summary>
	/// True when the two terms are behavioural equivalents, rather than
	/// relations that merely narrow or broaden one another
	/// </summary>
	public bool IsEquivalence => Sssom.IsEquivalencePredicate(this.PredicateId);
}
