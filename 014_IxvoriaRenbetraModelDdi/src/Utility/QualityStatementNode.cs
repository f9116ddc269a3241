/*
 * Wraps the items of a quality statement as a bindable tree. GetHierarchy creates one node per
 * item and attaches a node as a child wherever its compliance concept lists another node's concept
 * as SubclassOf. It returns the nodes whose concept has no SubclassOf entries as roots.
 * IsMissingInformation is computed on each read from the node's item and its descendants. Item
 * property changes and child collection changes raise its change notification so bound views
 * refresh it.
 */
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.Model.Ddi.Utility;

public class QualityStatementNode : NotificationObject
{
    /// <summary>
    /// Notifies only when the new text differs by ordinal comparison.
    /// </summary>
    public string Header
    {
        get
        {
            return _header;
        }

        set
        {
            if (string.Equals(_header, value, StringComparison.Ordinal))
                return;

            _header = value;

            this.RaisePropertyChanged("Header");
        }
    }

    private string _header;

    /// <summary>
    /// Not stored: it is true when this node's item has no compliance description, or when any
    /// descendant's item has none, checked recursively through Children. A node with a null Item
    /// reflects only its children.
    /// </summary>
    public bool IsMissingInformation
    {
        get
        {
            if (this.Item != null && !this.Item.ComplianceDescription.HasValue)
            {
                return true;
            }

            if (Children.Any(x => x.IsMissingInformation) == true)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Plain view state flags; each setter notifies only on a real change.
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            return this.IsEnabledField;
        }

        set
        {
            if (this.IsEnabledField != value)
            {
                this.IsEnabledField = value;
                this.OnPropertyChanged("IsEnabled");
            }
        }
    }

    public bool IsSelected
    {
        get
        {
            return this.IsSelectedField;
        }

        set
        {
            if (this.IsSelectedField != value)
            {
                this.IsSelectedField = value;
                this.OnPropertyChanged("IsSelected");
            }
        }
    }

    public bool IsExpanded
    {
        get
        {
            return this.IsExpandedField;
        }

        set
        {
            if (this.IsExpandedField != value)
            {
                this.IsExpandedField = value;
                this.OnPropertyChanged("IsExpanded");
            }
        }
    }

    private bool IsEnabledField;

    private bool IsSelectedField;

    private bool IsExpandedField;

    /// <summary>
    /// Read by SortChildrenIfWeighted, where a null weight sorts as 0.
    /// </summary>
    public int? Weight
    {
        get
        {
            return this.WeightField;
        }

        set
        {
            if (Nullable.Equals(Weight, value))
            {
                return;
            }

            this.WeightField = value;
            this.OnPropertyChanged("Weight");
        }
    }

    private int? WeightField;

    /// <summary>
    /// Also raises IsMissingInformation, because that value depends on the item.
    /// </summary>
    public QualityStatementItem Item
    {
        get
        {
            return this.ItemField;
        }

        set
        {
            if (object.Equals(this.ItemField, value) != true)
            {
                this.ItemField = value;
                this.RaisePropertyChanged("IsMissingInformation");
                this.OnPropertyChanged("Item");
            }
        }
    }

    private QualityStatementItem ItemField;

    /// <summary>
    /// Assigned by GetChildren while the hierarchy is built.
    /// </summary>
    public QualityStatementNode Parent
    {
        get
        {
            return this.parentField;
        }

        internal set
        {
            if (object.Equals(this.parentField, value) != true)
            {
                this.parentField = value;
                this.RaisePropertyChanged("Parent");
            }
        }
    }

    private QualityStatementNode parentField;

    public System.Collections.ObjectModel.ObservableCollection<QualityStatementNode> Children
    {
        get
        {
            return this.ChildrenField;
        }
    }

    /// <summary>
    /// SortChildrenIfWeighted replaces this collection with a new sorted one rather than reordering
    /// it in place.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<QualityStatementNode> ChildrenField = new System.Collections.ObjectModel.ObservableCollection<QualityStatementNode>();

    /// <summary>
    /// Unless change tracking is globally disabled, any property change on the item re-raises
    /// IsMissingInformation on this node and on its direct parent only. Adding or removing children
    /// re-raises it on this node.
    /// </summary>
    public QualityStatementNode(QualityStatementItem item)
    {
        this.Item = item;

        if (this.Item != null && VersionableBase.DisableChangeTracking == false)
        {
            this.Item.PropertyChanged += (s, e) =>
            {
                this.OnPropertyChanged("IsMissingInformation");
                if (this.Parent != null)
                {
                    this.Parent.OnPropertyChanged("IsMissingInformation");
                }
            };
        }

        this.Children.CollectionChanged += (s, e) =>
        {
            this.OnPropertyChanged("IsMissingInformation");
        };
    }

    /// <summary>
    /// A null statement or one with no items gives an empty list. Every node is checked against
    /// every other one. Nodes whose concept is null are never roots or children. For example, with
    /// A having no SubclassOf and B a subclass of A, the result is [A], A.Children is [B] and
    /// B.Parent is A. A node whose concept subclasses two others appears under both, and its Parent
    /// is the last such parent in item order.
    /// </summary>
    public static List<QualityStatementNode> GetHierarchy(QualityStatement qualityStatement)
    {
        var root = new List<QualityStatementNode>();
        if (qualityStatement == null || qualityStatement.Items.Count == 0)
        {
            return root;
        }

        var nodes = qualityStatement.Items.Select(x => new QualityStatementNode(x)).ToList();
        foreach (var parent in nodes)
        {
            var children = GetChildren(parent, nodes);
            foreach (var child in children)
            {
                parent.Children.Add(child);
            }
        }

        // The only nodes that we should show are ones that are top level, not children of other things.
        foreach (var node in nodes.Where(x => x.Item.ComplianceConcept != null && x.Item.ComplianceConcept.SubclassOf.Count() == 0).ToList())
        {
            root.Add(node);
        }

        return root;
    }

    /// <summary>
    /// Runs only when at least one child has a weight. Children are ordered ascending by weight,
    /// with null treated as 0. OrderBy is stable, so weights 5, null, -1 become -1, null, 5, and
    /// ties keep their order. Grandchildren are not sorted.
    /// </summary>
    public void SortChildrenIfWeighted()
    {
        if (this.Children.Any(x => x.Weight != null) == true)
        {
            var sorted = this.Children.OrderBy(x => { if (x.Weight == null) { return 0; } else { return x.Weight.Value; } });
            ChildrenField = new System.Collections.ObjectModel.ObservableCollection<QualityStatementNode>(sorted);
        }
    }

    /// <summary>
    /// Matches children by CompositeId against the target's concept, and sets each match's Parent
    /// as a side effect.
    /// </summary>
    private static List<QualityStatementNode> GetChildren(QualityStatementNode targetNode, IEnumerable<QualityStatementNode> allNodes)
    {
        var children = new List<QualityStatementNode>();
        if (targetNode.Item.ComplianceConcept == null)
        {
            return children;
        }

        foreach (var n in allNodes)
        {
            if (n.Item.ComplianceConcept == null)
            {
                continue;
            }

            if (n.Item.ComplianceConcept.SubclassOf.Select(x => x.CompositeId).Contains(targetNode.Item.ComplianceConcept.CompositeId))
            {
                n.Parent = targetNode;
                children.Add(n);
            }
        }

        return children;
    }
}
