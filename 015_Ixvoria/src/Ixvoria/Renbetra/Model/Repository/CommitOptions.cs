/*
 * Options sent with a commit: a rationale text, a list of named option strings and a target set
 * name.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class CommitOptions
{
	[DataMember(Name = "VersionRationale")] public MultilingualString VersionRationale { get; set; } = new MultilingualString();

	[DataMember(Name = "NamedOptions")] public Collection<string> NamedOptions { get; set; } = new Collection<string>();

	public CommitOptions()
	{
		// DataContractSerializer skips constructors, so a deserialized instance keeps whatever
		// SetName the payload holds.
		SetName = "HEAD";
	}

	[DataMember] public string SetName { get; set; }
}
