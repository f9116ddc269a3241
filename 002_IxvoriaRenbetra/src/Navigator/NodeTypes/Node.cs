using System;
using System.Collections.ObjectModel;
using System.Text;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.AppModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    /// <summary>
    /// A node in the tree.
    /// </summary>
    public abstract class Node : NotificationObject
    {
        /// <summary>
        /// Each node owns its child collection; the property exposes it read-only, so callers
        /// mutate it in place rather than replacing it.
        /// </summary>
        private ObservableCollection<Node> ChildField = new ObservableCollection<Node>();

        /// <summary>
        /// Gets the Type of the item.
        /// </summary>
        /// <value>
        /// The Type of the item.
        /// </value>
        public Guid ItemType { get; set; }

        /// <summary>
        /// Gets the identifier for this node.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Identifier { get; protected set; }

        private string HeaderField;

        /// <summary>
        /// Gets or sets the header text for this node.
        /// </summary>
        /// <value>
        /// The header text.
        /// </value>
        public string Header { 
            get { return this.HeaderField; }
            set {
                this.HeaderField = value; OnPropertyChanged("Header"); } }

        private string ToolTipField;

        /// <summary>
        /// Gets or sets the tool tip text.
        /// </summary>
        /// <value>
        /// The tool tip text.
        /// </value>
        public string ToolTip
        {
            get { return this.ToolTipField; }
            set { this.ToolTipField = value; OnPropertyChanged("ToolTip"); }
        }

        /// <summary>
        /// Return the full "path" to this node in the tree. This is based on the unique IDs of provided items.
        /// We do not use Header because Header might change.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path
        {
            // Walks from this node up to the root, so the path is written leaf-first with a
            // trailing slash. For a node "B" under "A" the result is "B/A/".
            get
            {
                StringBuilder pathBuilder = new StringBuilder();

                Node current = this;

                while (current != null)
                {
                    string id = current.Identifier;

                    IdentifierTriple triple;

                    // Identifiers that parse as a triple drop their version, so a node keeps the
                    // same path when a newer version replaces it.
                    if (IdentifierTriple.TryParse(id, out triple))
                    {
                        id = string.Format("{0}:{1}", triple.AgencyId, triple.Identifier);
                    }

                    pathBuilder.Append(id);

                    pathBuilder.Append("/");
                    current = current.Parent;
                }

                return pathBuilder.ToString();
            }
        }

        /// <summary>
        /// Gets a list of child nodes.
        /// </summary>
        /// <value>
        /// The children.
        /// </value>
        public ObservableCollection<Node> Children
        {
            get
            {
                return this.ChildField;
            }
        }

        private bool areChildrenEditable = true;

        /// <summary>
        /// Gets or sets a value that indicates whether children are editable.
        /// <para>This value is just informational, and does not actually determine whether the children
        /// are really editable.</para>
        /// </summary>
        /// <value>
        /// True if editable; otherwise, false;
        /// </value>
        public bool AreChildrenEditable { get { return areChildrenEditable; } set { areChildrenEditable = value; } }

        /// <summary>
        /// Gets or sets a value that indicates whether children are loaded asynchronously from a remote location.
        /// </summary>
        /// <value>
        /// True if remote; otherwise, false;
        /// </value>
        public bool AreChildrenRemote { get; protected set; }

        private bool autoExpandChildren = true;

        /// <summary>
        /// Gets or sets a value that indicates whether children should automatically be expanded.
        /// </summary>
        /// <value>
        /// True if automatically expanded; otherwise, false;
        /// </value>
        public bool AutoExpandChildren { get { return autoExpandChildren; } set { autoExpandChildren = value; } }

        /// <summary>
        /// Gets or sets the parent node.
        /// </summary>
        /// <value>
        /// The parent node.
        /// </value>
        public Node Parent { get; set; }

        private bool IsExpandedField;

        /// <summary>
        /// Gets or sets a value indicating whether item is expanded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if expanded; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpanded
        {
            get
            {
                return this.IsExpandedField;
            }

            // Returns early when the value is unchanged, so no change notification is raised for a
            // no-op set.
            set
            {
                // Only allow updates to the IsExpanded value if it has changed. Repesond synchronously, so that
                // asychronous updates to property don't cause loss of focus.
                // https://stackoverflow.com/questions/62167792/item-collapses-after-editing
                if (this.IsExpandedField == value)
                {
                    return;
                }

                this.IsExpandedField = value;
                OnPropertyChanged(nameof(this.IsExpanded));
            }
        }

        private bool IsSelectedField;

        /// <summary>
        /// Gets or sets a value indicating whether this item is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get
            {
                return this.IsSelectedField;
            }

            set
            {
                this.IsSelectedField = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets or sets an external link to a website that displays additional information about the Object.
        /// </summary>
        /// <value>
        /// The URL link.
        /// </value>
        public Uri ExternalLink { get; set; }

        private bool IsLocalUpdateAvailableField;

        /// <summary>
        /// Gets or sets a value indicating whether this item has a update available in the local repository.
        /// </summary>
        /// <value>
        /// <c>true</c> if [an update is available]; otherwise, <c>false</c>.
        /// </value>
        public bool IsLocalUpdateAvailable
        {
            get { return this.IsLocalUpdateAvailableField; }
            // Raises IsUpdateAvailable too, because that property is computed from this flag.
            set
            {
                this.IsLocalUpdateAvailableField = value;
                OnPropertyChanged("IsLocalUpdateAvailable");
                OnPropertyChanged(nameof(IsUpdateAvailable));
            }
        }

        private bool IsRemoteUpdateAvailableField;

        /// <summary>
        /// Gets or sets a value indicating whether this item has a update available in a remote repository.
        /// </summary>
        /// <value>
        /// <c>true</c> if [an update is available]; otherwise, <c>false</c>.
        /// </value>
        public bool IsRemoteUpdateAvailable
        {
            get { return this.IsRemoteUpdateAvailableField; }
            // Raises IsUpdateAvailable too, because that property is computed from this flag.
            set
            {
                this.IsRemoteUpdateAvailableField = value;
                OnPropertyChanged("IsRemoteUpdateAvailable");
                OnPropertyChanged(nameof(IsUpdateAvailable));
            }
        }

        private bool IsUpdateAvailableField;

        /// <summary>
        /// Gets a value indicating whether this item has a update available in either a remote or a local repository.
        /// </summary>
        /// <value>
        /// <c>true</c> if [an update is available]; otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdateAvailable 
        { 
            // The getter is computed from the local and remote flags, so a value stored through
            // the setter never affects what it returns.
            get => this.IsRemoteUpdateAvailable || this.IsLocalUpdateAvailable;
            set
            {
                this.IsUpdateAvailableField = value;
                OnPropertyChanged("IsUpdateAvailable");
            }
        }

        private bool IsLocallyModifiedField;

        /// <summary>
        /// Gets or sets a value indicating whether this item has been modified locally.
        /// </summary>
        /// <value>
        ///   <c>true</c> if modified; otherwise, <c>false</c>.
        /// </value>
        public bool IsLocallyModified
        {
            get { return this.IsLocallyModifiedField; }
            set
            {
                this.IsLocallyModifiedField = value;
                OnPropertyChanged("IsLocallyModified");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this item is "rare" and can be hidden to save space.
        /// </summary>
        /// <value>
        /// <c>true</c> if the item is rare; otherwise, <c>false</c>.
        /// </value>
        public bool IsRare { get; set; }

        private bool IsDeprecatedField;

        /// <summary>
        /// Gets or sets a value indicating whether this item is deprecated.
        /// </summary>
        /// <value>
        /// <c>true</c> if the item is deprecated; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeprecated
        {
            get { return this.IsDeprecatedField; }
            set
            {
                this.IsDeprecatedField = value;
                OnPropertyChanged("IsDeprecated");
            }
        }

        private bool IsReadOnlyField;

        /// <summary>
        /// Gets or sets a value indicating whether this item is read-only.
        /// </summary>
        /// <value>
        /// <c>true</c> if the item is read-only; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadOnly
        {
            get { return this.IsReadOnlyField; }
            set
            {
                this.IsReadOnlyField = value;
                OnPropertyChanged("IsReadOnly");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current node is a child of an item that is locked, because the item has a update available from either a remote or local repository.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is child of locked item; otherwise, <c>false</c>.
        /// </value>
        public bool IsChildOfLockedItem
        {
            // Starts at the parent, so a node whose own update is pending is not counted as a
            // child of a locked item.
            get
            {
                Node parent = this.Parent;
                while (parent != null)
                {
                    if (parent.IsUpdateAvailable)
                    {
                        return true;
                    }

                    parent = parent.Parent;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the RepositoryClient associated with this node, by traversing up the hierarchy
        /// until a repository node is found.
        /// </summary>
        /// <returns></returns>
        public RepositoryClientBase GetClient()
        {
            // Starts at this node itself, so a node that has a client returns its own client.
            // Returns null when no ancestor has a client.
            Node node = this;

            while (node != null)
            {
                // If this is a repository, return the client.
                var iHC = node as IHaveClient;
                if (iHC != null)
                {
                    return iHC.Client;
                }

                node = node.Parent;
            }

            // No client was found.
            return null;
        }

        /// <summary>
        /// Determines whether this item is at any level under a given type of node, by traversing up the hierarchy
        /// until a matching node is found.
        /// </summary>
        /// <returns></returns>
        public bool IsItemUnderType<T>() where T : Node
        {
            return GetParentOfType<T>() != null;
        }

        /// <summary>
        /// Returns the closest parent node of a given type, by traversing up the hierarchy
        /// until a matching node is found, or return the original node if it matches the given type.
        /// </summary>
        /// <returns></returns>
        public T GetParentOfType<T>() where T : Node
        {
            // Starts at this node itself, so a node of type T returns itself rather than an
            // ancestor.
            Node node = this;

            while (node != null)
            {
                // If this is the desired type, return it.
                if (node is T item)
                {
                    return item;
                }

                node = node.Parent;
            }

            return null;
        }

        /// <summary>
        /// Returns the Versionable associated with this node, by traversing up the hierarchy
        /// until a Versionable is found.
        /// </summary>
        /// <returns></returns>
        public Node GetParentNodeWithVersionable()
        {
            Node node = this;

            while (node != null)
            {
                // Returns the node that provides the versionable, not the versionable; no
                // repository fetch happens here.
                if (node is IVersionableProvider iVP)
                {
                    return node;
                }

                node = node.Parent;
            }

            // No Versionable was found.
            return null;
        }

        /// <summary>
        /// Gets a value indicating whether the item, or its parents are editable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the item is editable; otherwise, <c>false</c>.
        /// </value>
        public bool IsUnderEditableParent
        {
            get
            {
                // Any node on the chain, including this one, with AreChildrenEditable false makes
                // the result false.
                Node node = this;

                while (node != null)
                {
                    if (!node.AreChildrenEditable)
                    {
                        return false;
                    }

                    node = node.Parent;
                }

                return true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the node is a static display-only node that the user
        /// should not be able to change.
        /// </summary>
        /// <value>
        /// <c>true</c> if the node is a static display-only node; otherwise, <c>false</c>.
        /// </value>
        public bool IsStatic { get; set; }


        /// <summary>
        /// Copies the display and state flags from a node that matches this one. Parent, children,
        /// selection and expansion are left unchanged.
        /// </summary>
        public virtual void CopyPropertiesIfNodeIsMatch(Node node)
        {
            ItemType = node.ItemType;
            Identifier = node.Identifier;
            Header = node.Header;
            ToolTip = node.ToolTip;
            AreChildrenEditable = node.AreChildrenEditable;
            AreChildrenRemote = node.AreChildrenRemote;
            AutoExpandChildren = node.AutoExpandChildren;
            IsStatic = node.IsStatic;
            IsLocalUpdateAvailable = node.IsLocalUpdateAvailable;
            IsRemoteUpdateAvailable = node.IsRemoteUpdateAvailable;
            IsUpdateAvailable = node.IsUpdateAvailable;
            IsLocallyModified = node.IsLocallyModified;
            IsDeprecated = node.IsDeprecated;
            IsReadOnly = node.IsReadOnly;
        }

        /// <summary>
        /// Appends this node and then its descendants depth-first in pre-order, to a collection the
        /// caller supplies.
        /// </summary>
        public void GetFlattenedChildren(Collection<Node> nodes)
        {
            nodes.Add(this);
            foreach (var node in Children)
            {
                node.GetFlattenedChildren(nodes);
            }
        }

    }
}
