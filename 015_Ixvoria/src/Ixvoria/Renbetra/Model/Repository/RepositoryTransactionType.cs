/*
 * Data-contract enum of repository transaction kinds. Apart from Unknown (0), each name pairs
 * copy-commit, commit-as-latest or an update step with optional latest-children and
 * version-propagation steps. Values follow declaration order, so inserting a member renumbers
 * every member after it.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum RepositoryTransactionType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        CopyCommit,
        [EnumMember]
        CommitAsLatestWithLatestChildrenAndPropagateVersions,
        [EnumMember]
        CommitAsLatestAndPropagateVersions,
        [EnumMember]
        CommitAsLatestWithLatestChildren,
        [EnumMember]
        CommitAsLatest,
        [EnumMember]
        UpdateRepositorySetLatestChildrenOnLatestItemsAndPropagateVersions,
        [EnumMember]
        CopyCommitWithRootParentPropagateVersions
    }
}
