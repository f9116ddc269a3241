/*
 * Data-contract record of a stored file: id, deposit location, original name, content type,
 * storage path, two hash strings, user and deposit time.
 */
using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class FileInformation
{
    [DataMember] public Guid Id { get; set; }

    [DataMember] public string DepositUri { get; set; }

    [DataMember] public string OriginalFilename { get; set; }

    [DataMember] public string ContentType { get; set; }

    [DataMember] public string StoragePath { get; set; }

    /// <summary>
    /// Stored as a plain string; nothing here computes or checks it.
    /// </summary>
    [DataMember] public string Sha256 { get; set; }

    [DataMember] public string Md5 { get; set; }

    [DataMember] public string Username { get; set; }

    [DataMember] public DateTime DepositTime { get; set; }
}
