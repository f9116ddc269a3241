/*
 * Describes one step of a limited navigation route: nodes whose item type equals ParentType get
 * their children from the GetChildren delegate, and TargetType names the type this step adds to
 * the mode's included types.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Navigator.Modes
{
    public class LimitedPath
    {
        public Guid ParentType { get; set; }

        public Guid TargetType { get; set; }

        public Func<Node, Collection<Node>> GetChildren { get; set; }

        public LimitedPath(Guid parentType, Guid targetType, Func<Node, Collection<Node>> getChildren)
        {
            ParentType = parentType;
            TargetType = targetType;
            GetChildren = getChildren;
        }
    }
}
