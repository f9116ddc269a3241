/*
 * Contract for pluggable commands that run against a versionable item with configuration. Each
 * command reports its outcome, message parts and any change requests to apply.
 */
using Ixvoria.Renbetra.Model;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Renbetra.Designer.Grains.Dto;

namespace Renbetra.Designer.Interfaces
{
    public interface IItemGrainEditorCommand
    {
        string Name { get; }
        string Category { get; }
        int Weight { get; }
        Collection<Guid> SupportedTypes { get; }
        bool CanEverExecute(IVersionable item, IConfiguration configuration);
        ItemGrainEditorCommandResult Execute(IVersionable item, IConfiguration configuration);

    }

    public class ItemGrainEditorCommandResult
    {
        public bool IsSuccessful { get; set; }
        public string MessageTitle { get; set; }
        public string MessageText { get; set; }
        public string MessageDetails { get; set; }
        /// <summary>
        /// This is get-only and starts empty, so it is never null; commands add to it rather than
        /// replace it.
        /// </summary>
        public List<ChangeRequest> ChangeRequests { get; } = new List<ChangeRequest>();

    }
}
