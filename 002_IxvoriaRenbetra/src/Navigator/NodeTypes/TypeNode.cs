/*
 * Node listing the items of one type with paging: Children holds every item, while
 * DisplayedChildren holds only the current page. Changing PageSize or CurrentPage raises
 * notifications for all derived paging values and rebuilds the page. Code that changes Children
 * must call UpdateDisplayedChildren itself, since nothing here watches that collection.
 */
using System;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.ViewModel.Navigator;
namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class TypeNode : Node
    {
        private int pageSize = 25;
        private int currentPage = 0;

        public int PageSize
        {
            get => pageSize;
            set
            {
                if (pageSize != value)
                {
                    pageSize = value;
                    RaisePropertyChanged(nameof(PageSize));
                    UpdatePaginationState();
                    UpdateDisplayedChildren();
                }
            }
        }

        public int CurrentPage
        {
            get => currentPage;
            set
            {
                if (currentPage != value)
                {
                    currentPage = value;
                    RaisePropertyChanged(nameof(CurrentPage));
                    UpdatePaginationState();
                    UpdateDisplayedChildren();
                }
            }
        }

        /// <summary>
        /// Rounds partial pages up: 60 children at 25 per page give 3 pages, and 0 children give 0
        /// pages.
        /// </summary>
        public int TotalPages =>
            Children.Count == 0
                ? 0
                : (int)Math.Ceiling(Children.Count / (double)PageSize);

        public bool HasPreviousPage => CurrentPage > 0;

        /// <summary>
        /// With no children TotalPages is 0, so this is false even on page 0.
        /// </summary>
        public bool HasNextPage => CurrentPage < TotalPages - 1;

        public string PageInfo
        {
            get
            {
                if (Children.Count == 0)
                {
                    return string.Empty;
                }

                // Shows a one-based range: on page 1, with 25 per page and 60 children, this
                // yields 26-50 of 60, and page 2 yields 51-60 of 60.
                var startIndex = (CurrentPage * PageSize) + 1;
                var endIndex = Math.Min((CurrentPage + 1) * PageSize, Children.Count);
                return $"{startIndex}-{endIndex} of {Children.Count}";
            }
        }

        public bool ShouldShowPagerControls => TotalPages > 1;

        private System.Collections.ObjectModel.ObservableCollection<Node> displayedChildren = new System.Collections.ObjectModel.ObservableCollection<Node>();

        public System.Collections.ObjectModel.ObservableCollection<Node> DisplayedChildren
        {
            get => displayedChildren;
            private set
            {
                if (!ReferenceEquals(displayedChildren, value))
                {
                    // A null assignment becomes a new empty collection, so DisplayedChildren is
                    // never null.
                    displayedChildren = value ?? new System.Collections.ObjectModel.ObservableCollection<Node>();
                    RaisePropertyChanged(nameof(DisplayedChildren));
                }
            }
        }


        public TypeNode(Guid type, Node parent, bool addPlaceholder = true)
        {
            this.Identifier = type.ToString();
            this.Parent = parent;
            this.ItemType = type;
            this.AreChildrenRemote = true;

            // Children and DisplayedChildren each get their own placeholder instance, so the one
            // shown is not the same object as the one in Children.
            if (addPlaceholder)
            {
                this.Children.Add(new PlaceholderNode(this));
                this.DisplayedChildren.Add(new PlaceholderNode(this));
            }

            this.Header = DdiItemType.GetPluralLabelForItemType(this.ItemType);
        }

        public void PreviousPage()
        {
            if (HasPreviousPage)
            {
                CurrentPage--;
            }
        }

        public void NextPage()
        {
            if (HasNextPage)
            {
                CurrentPage++;
            }
        }

        public void UpdateDisplayedChildren()
        {
            DisplayedChildren.Clear();

            if (Children.Count == 0)
            {
                UpdatePaginationState();
                return;
            }

            // Clamps the page after Children has shrunk: at CurrentPage 2 with 30 children,
            // TotalPages is 2 and the page drops to 1. The backing field is written directly
            // because the CurrentPage setter would call this method again in the middle of the
            // rebuild.
            var maxPage = Math.Max(0, TotalPages - 1);
            if (currentPage > maxPage)
            {
                currentPage = maxPage;
                RaisePropertyChanged(nameof(CurrentPage));
            }

            UpdatePaginationState();

            var start = CurrentPage * PageSize;
            var end = Math.Min(start + PageSize, Children.Count);

            for (var i = start; i < end; i++)
            {
                DisplayedChildren.Add(Children[i]);
            }
        }

        /// <summary>
        /// Only raises notifications; the values themselves are computed on read from Children,
        /// PageSize and CurrentPage.
        /// </summary>
        private void UpdatePaginationState()
        {
            RaisePropertyChanged(nameof(TotalPages));
            RaisePropertyChanged(nameof(HasPreviousPage));
            RaisePropertyChanged(nameof(HasNextPage));
            RaisePropertyChanged(nameof(PageInfo));
            RaisePropertyChanged(nameof(ShouldShowPagerControls));
        }
    }
}
