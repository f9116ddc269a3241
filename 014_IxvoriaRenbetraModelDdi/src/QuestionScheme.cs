/*
 * Holds four ordered lists of question-related items (questions, grids, blocks and groups) and
 * makes them available to the generic child operations of the base type. GetChildren appends the
 * four lists after whatever the base returns, always in the same order. AddChild checks the item
 * type, then routes the item into the list that matches its runtime class. RemoveChild and
 * ReplaceChild add the base count to the per-list counts so the caller gets one total.
 * WatchProperties registers each list for change tracking before the base registration, unless
 * tracking is disabled.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    using System;
    using System.Collections.ObjectModel;
    using Newtonsoft.Json;
    using Ixvoria.Renbetra.Model.Utility;

    public class QuestionScheme : DescribableBase, IVisitable
    {
        public override Guid ItemType { get { return DdiItemType.QuestionScheme; } }

        /// <summary>
        /// Gets the <see cref="Question"/> associated with the scheme.
        /// </summary>
        public ObservableCollection<Question> Questions
        {
            get { return questions; }
        }
        /// <summary>
        /// The list is created once and has no setter, so callers edit it in place. That keeps the
        /// instance registered by WatchProperties the one that actually changes.
        /// </summary>
        private ObservableCollection<Question> questions = new ObservableCollection<Question>();

        /// <summary>
        /// Gets the <see cref="QuestionGrid"/> associated with the scheme.
        /// </summary>
        public ObservableCollection<QuestionGrid> QuestionGrids
        {
            get { return questionGrids; }
        }
        private ObservableCollection<QuestionGrid> questionGrids = new ObservableCollection<QuestionGrid>();

        /// <summary>
        /// Gets the <see cref="QuestionBlock"/> associated with the scheme.
        /// </summary>
        public ObservableCollection<QuestionBlock> QuestionBlocks
        {
            get { return questionBlocks; }
        }
        private ObservableCollection<QuestionBlock> questionBlocks = new ObservableCollection<QuestionBlock>();

        /// <summary>
        /// Gets the <see cref="QuestionGroup"/> associated with the scheme.
        /// </summary>
        public ObservableCollection<QuestionGroup> QuestionGroups
        {
            get { return questionGroups; }
        }
        private ObservableCollection<QuestionGroup> questionGroups = new ObservableCollection<QuestionGroup>();

        /// <summary>
        /// Gets the child items of this instance.
        /// </summary>
        /// <returns>A collection of <see cref="IVersionable"/> items included by this instance.</returns>
        public override ChildItemCollection GetChildren()
        {
            // Base children come first, then questions, grids, blocks and groups. For example,
            // with nothing from the base, two questions and one group, the result has three items
            // and the questions come first.
            var children = base.GetChildren();

            foreach (Question item in Questions)
                children.Add(item);

            foreach (QuestionGrid item in QuestionGrids)
                children.Add(item);

            foreach (QuestionBlock item in QuestionBlocks)
                children.Add(item);

            foreach (QuestionGroup item in QuestionGroups)
                children.Add(item);

            return children;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The type check runs before the casts below. An item whose ItemType is accepted but
            // whose class is none of the four below passes the check and is simply not added, with
            // no exception.
            if (!ChildTypesAccepted.Contains(child.ItemType))
                throw new InvalidOperationException("Unsupported child accept type");

            // Each cast is tested on its own rather than in an else chain, so an object is added
            // to every list whose type it matches.
            Question question = child as Question;
            if (question != null)
                Questions.Add(question);

            QuestionGrid grid = child as QuestionGrid;
            if (grid != null)
                QuestionGrids.Add(grid);

            QuestionBlock block = child as QuestionBlock;
            if (block != null)
                QuestionBlocks.Add(block);

            QuestionGroup group = child as QuestionGroup;
            if (group != null)
                QuestionGroups.Add(group);
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The total counts matches found by the base plus matches in all four lists. Zero
            // means the identifier matched nothing here.
            int itemsFound = base.RemoveChild(child);

            // Remove
            itemsFound += RemoveChildHelper(child, Questions, QuestionGrids, QuestionBlocks, QuestionGroups);

            return itemsFound;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            // The list is chosen from the child's ItemType. Questions are keyed on QuestionItem,
            // the same id that ChildTypesAccepted lists for them.
            if (child.ItemType == DdiItemType.QuestionItem)
                replaced += Questions.ReplaceChild<Question>(toReplace, child);

            if (child.ItemType == DdiItemType.QuestionGrid)
                replaced += QuestionGrids.ReplaceChild<QuestionGrid>(toReplace, child);

            if (child.ItemType == DdiItemType.QuestionBlock)
                replaced += QuestionBlocks.ReplaceChild<QuestionBlock>(toReplace, child);

            if (child.ItemType == DdiItemType.QuestionGroup)
                replaced += QuestionGroups.ReplaceChild<QuestionGroup>(toReplace, child);

            return replaced;
        }

        /// <summary>
        /// This collection is static and is returned as-is by ChildTypesAccepted. Editing the
        /// returned collection therefore changes what every QuestionScheme instance accepts.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
            {
                DdiItemType.QuestionItem,
                DdiItemType.QuestionGrid,
                DdiItemType.QuestionBlock,
                DdiItemType.QuestionGroup
            };

        /// <summary>
        /// Represents a collection of child type accepted by this instance for accept operation.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted { get { return childTypesAccepted; } }

        protected override void WatchProperties()
        {
            // Returning here also skips base.WatchProperties, so with tracking disabled neither
            // the lists nor the base properties are registered.
            if (DisableChangeTracking)
                return;

            WatchCollection(Questions, "Questions");
            WatchCollection(QuestionGrids, "QuestionGrids");
            WatchCollection(QuestionBlocks, "QuestionBlocks");
            WatchCollection(QuestionGroups, "QuestionGroups");

            base.WatchProperties();
        }
    }
}
