/*
 * Carries an access token and its expiry time, serialized under the names access_token and
 * expires.
 */
using System;
using System.Runtime.Serialization;

namespace Renbetra.Repository.Api.Requests.V1
{
    [DataContract]
    public class AccessTokenModel
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "expires")]
        public DateTime Expires { get; set; }
    }
}
