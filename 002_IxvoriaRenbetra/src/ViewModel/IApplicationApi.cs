using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// Exposes some core application functions to external classes. 
    /// They will generally have the the MEF attribute added to 
    /// them so they can be found by the composition container.
    /// </summary>
    public interface IApplicationApi
    {
        /// <summary>
        /// Import a set of items.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="provisional">True to change the status of the items to Draft.</param>
        void Import(Collection<IVersionable> items, bool provisional);

        /// <summary>
        /// Imports a set all of the children of a parent recursively from a remote repository.
        /// </summary>
        /// <param name="setRoot"></param>
        /// <param name="remoteClient"></param>
        void ImportFromRemote(IdentifierTriple setRoot, RepositoryClientBase remoteClient);

        int Save(Collection<IVersionable> items, Node node);
        int Save(IVersionable item, Node node);
        void OpenItem(IVersionable item, Node contextNode);
        void CloseItem();
        void OpenTab(System.ComponentModel.INotifyPropertyChanged doc);
        void RefreshItemStates(IEnumerable<IStatefulItem> items);
        void AddTask(ReportingTask task);
        /// <summary>
        /// The optional callback runs after the tree refresh.
        /// </summary>
        void RefreshNavigation(Action afterRefresh = null);

        /// <summary>
        /// The current navigation tree.
        /// </summary>
        ObservableCollection<Node> RootNavigationItems{get;}
        /// <summary>
        /// SetBusy and SetNotBusy are meant to be called as a pair around long work.
        /// </summary>
        void SetBusy(string reason = null);
        void SetNotBusy();
        /// <summary>
        /// Details are optional and may be null.
        /// </summary>
        void ShowMessage(string title, string message, string messageDetails = null);
        ApplicationEvents Events { get; }
    }
}
