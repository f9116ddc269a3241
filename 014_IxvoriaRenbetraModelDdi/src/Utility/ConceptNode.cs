using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Represents a node in a hierarchical Concept structure.
    /// </summary>
    public class ConceptNode : NotificationObject
    {
        /// <summary>
        /// Get or set if this node is selected.  
        /// </summary>
        bool IsSelectedField;
        /// <summary>
        /// Raises a change only when the value really changes.
        /// </summary>
        public bool IsSelected
        {
            get { return this.IsSelectedField; }
            set
            {
                if (this.IsSelectedField == value) { return; }
                this.IsSelectedField = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets or sets if this item is expanded.
        /// </summary>
        bool IsExpandedField;
        public bool IsExpanded
        {
            get { return this.IsExpandedField; }
            set
            {
                if (this.IsExpandedField == value) { return; }
                this.IsExpandedField = value;
                this.OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Gets or sets the concept this node represents.
        /// </summary>
        Concept ConceptField;
        public Concept Concept
        {
            get { return this.ConceptField; }
            set
            {
                if (object.Equals(this.ConceptField, value)) { return; }
                this.ConceptField = value;
                this.OnPropertyChanged("Concept");
                }
            }
        /// <summary>
        /// Gets or sets the parent node.
        /// </summary>

        ConceptNode ParentField;
        /// <summary>
        /// Left out of JSON so the child-to-parent back link does not make serialization loop
        /// through the tree.
        /// </summary>
        [JsonIgnore]
        public ConceptNode Parent
        {
            get { return this.ParentField; }
            set
            {
                if (object.Equals(this.ParentField, value)) { return; }
                this.ParentField = value;
                // This notification is swallowed by the override at the end of the class.
                this.RaisePropertyChanged("Parent");
            }
        }



        /// <summary>
        /// Gets the collection of ConceptNodes.
        /// </summary>
        public ObservableCollection<ConceptNode> Children
        {
            get { return this.ChildrenField; }
        }
        ObservableCollection<ConceptNode> ChildrenField = new ObservableCollection<ConceptNode>();

        public ConceptNode(Concept concept)
        {
            this.Concept = concept;
        }

        /// <summary>
        /// Gets the hierarchy of ConceptNodes for all concepts within the scheme.
        /// </summary>
        /// <param name="conceptScheme">The concept scheme.</param>
        /// <returns></returns>
        public static List<ConceptNode> GetHierarchy(ConceptScheme conceptScheme)
        {
            List<ConceptNode> result = new List<ConceptNode>();

            // A null scheme gives an empty list instead of an exception.
            if (conceptScheme == null || conceptScheme.Concepts.Count == 0)
            {
                return result;
            }

            var concepts = conceptScheme.Concepts;

            // First, create all of the nodes.
            var nodeLookup = new Dictionary<IdentifierTriple, ConceptNode>();
            // Every node is created before any linking, so a parent listed after its child can
            // still be found.
            foreach (var concept in concepts)
            {
                var node = new ConceptNode(concept);
                // When concepts share a composite id, only the first gets a node, and both later
                // map to that same node.
                if (nodeLookup.ContainsKey(concept.CompositeId) == false)
                {
                    nodeLookup.Add(concept.CompositeId, node);
                }
            }


            // Now, add the items to the tree
            foreach (var concept in concepts)
            {
                var node = nodeLookup[concept.CompositeId];
                // A concept with no superclass is a root.
                if (concept.SubclassOf.Any() == false)
                {
                    result.Add(node);
                    continue;
                }

                bool added = false;
                // A concept with several superclasses in the scheme is added under each of them,
                // while Parent keeps only the last one.
                foreach (var child in concept.SubclassOf)
                {
                    ConceptNode cn;
                    if (nodeLookup.TryGetValue(child.CompositeId, out cn) == true)
                    {
                        added = true;
                        node.Parent = cn;
                        cn.Children.Add(node);
                    }
                }

                // Superclasses outside this scheme do not count, so a concept whose superclasses
                // are all outside becomes a root.
                if (added == false)
                {
                    result.Add(node);
                }
            }

            return result;
        }

        protected override void RaisePropertyChanged(string propertyName)
        {
            // Parent changes raise no notification, though other properties still do.
            if (propertyName == "Parent") { return;}
            base.RaisePropertyChanged(propertyName);
        }
    }
}
