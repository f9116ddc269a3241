/*
 * Contract that, given a parent item, an item-type Guid, a repository client and configuration,
 * says whether an item can be created and supplies editors, approvers and initial change requests.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using Renbetra.Designer.Grains.Dto;

namespace Renbetra.Designer.Interfaces
{
    public interface IItemGrainInitializer
    {
        ItemGrainInitializerResult GetInitializationInformation(IVersionable parentItem, Guid itemType, RepositoryClientBase client, IConfiguration configuration);
    }

    public class ItemGrainInitializerResult
    {
        public bool CanCreate { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// These are get-only and start empty, so they are never null; initializers fill them in
        /// place.
        /// </summary>
        public List<string> Editors { get; } = new List<string>();
        public List<string> Approvers { get; } = new List<string>();
        public List<ChangeRequest> ChangeRequests { get; } = new List<ChangeRequest>();
    }
}
