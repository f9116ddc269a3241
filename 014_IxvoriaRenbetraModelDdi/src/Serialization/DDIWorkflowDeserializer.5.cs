using Ixvoria.Renbetra.Model.Exceptions;
using Ixvoria.Renbetra.Model.QualityStatement;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.Xml;
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Looks the scheme up by its identifier first. A scheme already filled in is returned as
        /// is, so reading the same node twice never adds its constructs twice.
        /// </summary>
        public ControlConstructScheme GetControlConstructScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            ControlConstructScheme scheme = GetControlConstructScheme(triple);
            if (scheme.IsPopulated)
            {
                return scheme;
            }
            PopulateControlConstructScheme(node, scheme, itemNotes);
            return scheme;
        }
        /// <summary>
        /// Adds children in document order. Inline children are read in full. References only fetch
        /// or create a cached placeholder, which a later read of the referenced node fills in
        /// place. Element names not listed here are skipped.
        /// </summary>
        public void PopulateControlConstructScheme(XmlNode node, ControlConstructScheme scheme, Collection<Note> itemNotes)
        {
            // node is a ddi:ControlConstructScheme
            AddVersionInfo(scheme, node);
            PopulateMultilingualString(node, "ControlConstructSchemeName", scheme.ItemName);
            PopulateMultilingualString(node, "Description", scheme.Description);
            PopulateMultilingualString(node, "Label", scheme.Label);
            foreach (XmlNode childNode in node)
            {
                if (childNode.LocalName == "ComputationItem")
                {
                    ActionActivity activity = GetActionActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "ComputationItemReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    ActionActivity activity = GetActionActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "IfThenElse")
                {
                    CustomIfElseActivity activity = GetIfElseActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "IfThenElseReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomIfElseActivity activity = GetIfElseActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "Loop")
                {
                    CustomLoopActivity activity = GetCustomLoopActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "LoopReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomLoopActivity activity = GetCustomLoopActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "QuestionConstruct")
                {
                    QuestionActivity activity = GetQuestionActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "QuestionConstructReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    QuestionActivity activity = GetQuestionActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatUntil")
                {
                    CustomUntilActivity activity = GetCustomUntilActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatUntilReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomUntilActivity activity = GetCustomUntilActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatWhile")
                {
                    CustomWhileActivity activity = GetCustomWhileActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatWhileReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomWhileActivity activity = GetCustomWhileActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "Sequence")
                {
                    CustomSequenceActivity activity = GetSequenceActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "SequenceReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomSequenceActivity activity = GetCustomSequenceActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "StatementItem")
                {
                    StatementActivity activity = GetStatementActivity(childNode, itemNotes);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "StatementItemReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    StatementActivity activity = GetStatementActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
            }
            // The scheme is marked populated only after all children are added. If a child throws,
            // the scheme stays unpopulated and a later call reads it again.
            scheme.IsPopulated = true;
        }
        /// <summary>
        /// Finds the item in the cache or creates an unpopulated placeholder. The placeholder goes
        /// into both ItemCache and activities, so control constructs read later can link to it even
        /// before its own node is read.
        /// </summary>
        private StatementActivity GetStatementActivity(IdentifierTriple triple)
        {
            StatementActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new StatementActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private StatementActivity GetStatementActivity(XmlNode node)
        {
            return GetStatementActivity(node, this.notes);
        }
        public StatementActivity GetStatementActivity(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            StatementActivity activity = GetStatementActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }

            PopulateStatementActivity(node, activity, itemNotes);
            return activity;
        }
        public void PopulateStatementActivity(XmlNode node, StatementActivity activity, Collection<Note> itemNotes)
        {
            AddVersionInfo(activity, node);
            // ddi:StatementItem

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            PopulateMultilingualString(node, "DisplayText", activity.StatementText, true);

            // Interviewer instructions come from notes whose ObjectId matches this statement and
            // whose predicate is the statement-instruction extension. Each match is loaded in
            // turn.
            foreach (var note in itemNotes)
            {
                if (note.ObjectId != null && note.ObjectId.Equals(activity.CompositeId) &&
                    note.Predicate == "extension:StatementInstruction")
                {
                    activity.InterviewerInstructions.FromString31Serialization(note.Value);
                }
            }
            activity.IsPopulated = true;
        }
        public CustomWhileActivity GetCustomWhileActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            CustomWhileActivity activity = GetCustomWhileActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateCustomWhileActivity(node, activity);
            return activity;
        }
        public void PopulateCustomWhileActivity(XmlNode node, CustomWhileActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:RepeatWhile
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            // The condition is optional. Without it, the condition keeps whatever source code it
            // already held.
            XmlNode conditionNode = node["WhileCondition", NamespaceDataCollection];
            if (conditionNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(conditionNode);
                activity.Condition.SourceCodeExpressions = code;
            }
            XmlNode whileReferenceNode = node["WhileConstructReference", NamespaceDataCollection];
            // A repeat-while must name the construct it repeats, so a node without a
            // WhileConstructReference stops the read with an exception.
            if (whileReferenceNode == null)
            {
                throw new InvalidOperationException();
            }
            IdentifierTriple triple = GetReferenceType(whileReferenceNode);
            activity.ItemReference = triple;
            // A target that is already known is used directly when it is a sequence. Any other
            // activity is wrapped in a new one-item sequence so the child is always a sequence.
            if (activities.ContainsKey(triple))
            {
                var activityObject = activities[triple];
                if (activityObject is CustomSequenceActivity)
                {
                    activity.ChildSequence = (CustomSequenceActivity)activityObject;
                }
                else
                {
                    var sequence = new CustomSequenceActivity()
                    {
                        AgencyId = activity.AgencyId
                    };
                    sequence.Activities.Add(activityObject);
                    activity.ChildSequence = sequence;
                }
            }
            else if (activity.ChildSequence != null)
            {
                activity.ChildSequence.CompositeId = triple;
                activities[triple] = activity.ChildSequence;
            }
            else
            {
                // When nothing is known yet, a bare sequence holding only the referenced
                // identifier stands in for the child.
                var sequence = new CustomSequenceActivity();
                sequence.CompositeId = triple;
                activity.ChildSequence = sequence;
            }
            activity.IsPopulated = true;
        }
        private CustomWhileActivity GetCustomWhileActivity(IdentifierTriple triple)
        {
            CustomWhileActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomWhileActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        public CustomUntilActivity GetCustomUntilActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetCustomUntilActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateCustomUntilActivity(node, activity);
            return activity;
        }
        public void PopulateCustomUntilActivity(XmlNode node, CustomUntilActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:RepeatUntil
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            XmlNode conditionNode = node["UntilCondition", NamespaceDataCollection];
            if (conditionNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(conditionNode);
                activity.Condition.SourceCodeExpressions = code;
            }
            XmlNode whileReferenceNode = node["UntilConstructReference", NamespaceDataCollection];
            if (whileReferenceNode == null)
            {
                throw new InvalidOperationException();
            }
            IdentifierTriple triple = GetReferenceType(whileReferenceNode);
            activity.ItemReference = triple;
            if (activities.ContainsKey(triple))
            {
                var activityObject = activities[triple];
                if (activityObject is CustomSequenceActivity)
                {
                    activity.ChildSequence = (CustomSequenceActivity)activityObject;
                }
                else
                {
                    var sequence = new CustomSequenceActivity()
                    {
                        AgencyId = activity.AgencyId
                    };
                    sequence.Activities.Add(activityObject);
                    activity.ChildSequence = sequence;
                }
            }
            else
            {
                // An unresolved target is flagged through ChildrenDereferenced. Unlike
                // repeat-while, no placeholder sequence is created when there is no child sequence
                // yet.
                activity.ChildrenDereferenced = false;
                if (activity.ChildSequence != null)
                {
                    activity.ChildSequence.CompositeId = triple;
                    activities[triple] = activity.ChildSequence;
                }
            }
            activity.IsPopulated = true;
        }
        private CustomUntilActivity GetCustomUntilActivity(IdentifierTriple triple)
        {
            CustomUntilActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomUntilActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        public CustomLoopActivity GetCustomLoopActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetCustomLoopActivity(triple);
            if(activity.IsPopulated)
            {
                return activity;
            }
            PopulateCustomLoopActivity(node, activity);
            return activity;
        }
        public void PopulateCustomLoopActivity(XmlNode node, CustomLoopActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:Loop

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);

            XmlNode childNode = node["InitialValue", NamespaceDataCollection];
            if (childNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(childNode);
                activity.InitialValue.SourceCodeExpressions = code;
            }

            childNode = node["LoopWhile", NamespaceDataCollection];
            if (childNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(childNode);
                activity.Condition.SourceCodeExpressions = code;
            }

            childNode = node["StepValue", NamespaceDataCollection];
            if (childNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(childNode);
                activity.StepValue.SourceCodeExpressions = code;
            }

            // Zero ControlConstructReference elements leave the loop with no child and no
            // ItemReference.
            var loopChildren = GetNodes(node, "ControlConstructReference");
            if (loopChildren.Count == 1)
            {
                XmlNode loopChildNode = loopChildren[0];
                IdentifierTriple ctlRef = GetReferenceType(loopChildNode);
                activity.ItemReference = ctlRef;

                if (activities.ContainsKey(ctlRef))
                {
                    var activityObject = activities[ctlRef];
                    if (activityObject is CustomSequenceActivity)
                    {
                        activity.ChildSequence = (CustomSequenceActivity)activityObject;
                    }
                    else
                    {
                        var sequence = new CustomSequenceActivity()
                        {
                            AgencyId = activity.AgencyId
                        };
                        sequence.Activities.Add(activityObject);
                        activity.ChildSequence = sequence;
                    }
                }
                else
                {
                    // Marks the loop as having an unresolved child reference.
                    activity.ChildrenDereferenced = false;
                    if (activity.ChildSequence != null)
                    {
                        activity.ChildSequence.CompositeId = ctlRef;
                        activities[ctlRef] = activity.ChildSequence;
                    }
                }
            }
            else if (loopChildren.Count > 1)
            {
                // Handle sequences of length longer than 1.
                var sequence = new CustomSequenceActivity()
                {
                    AgencyId = activity.AgencyId
                };
                activity.ItemReference = sequence.CompositeId;
                activity.ChildSequence = sequence;
                foreach (XmlNode seqChild in loopChildren)
                {
                    IdentifierTriple ctlRef = GetReferenceType(seqChild);
                    if (activities.ContainsKey(ctlRef))
                    {
                        sequence.Activities.Add(activities[ctlRef]);
                    }
                    else
                    {
                        activity.ChildrenDereferenced = false;
                    }
                }
            }


            activity.IsPopulated = true;
        }
        private CustomLoopActivity GetCustomLoopActivity(IdentifierTriple triple)
        {
            CustomLoopActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomLoopActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private CustomSequenceActivity GetSequenceActivity(XmlNode node)
        {
            return GetSequenceActivity(node, this.notes);
        }
        public CustomSequenceActivity GetSequenceActivity(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            CustomSequenceActivity activity = GetCustomSequenceActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateSequenceActivity(node, itemNotes, activity);
            return activity;
        }
        public void PopulateSequenceActivity(XmlNode node, Collection<Note> itemNotes, CustomSequenceActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:Sequence

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            // IsPopulated is set before the child references are read, so a reference back to this
            // sequence from a nested item returns this instance instead of starting a second pass
            // over the same node.
            activity.IsPopulated = true;

            var childNodes = GetNodes(node, "ControlConstructReference");
            foreach (XmlNode childNode in childNodes)
            {
                IdentifierTriple triple = GetReferenceType(childNode);
                // Every reference is recorded in ItemReferences, even one that cannot be resolved,
                // so a later pass can still link it.
                activity.ItemReferences.Add(triple);
                if (activities.ContainsKey(triple))
                {
                    var activityObject = activities[triple];
                    activity.Activities.Add(activityObject);
                }
                else if (childNode["URN", NamespaceReusable] != null)
                {
                    // The activity may not be present in the scheme (despite the requirements
                    // of the DDI standard), but still has an appropriate URN.
                    string[] uriParts = childNode["URN", NamespaceReusable].InnerText.Split(':');
                    // Only a URN that splits into exactly six colon-separated parts is used, with
                    // part index 3 taken as the item type name. Any other shape adds nothing, and
                    // ChildrenDereferenced is left as it was.
                    if (uriParts.Length == 6)
                    {
                        Guid ddiTypeId;
                        if (DdiItemType.TryGetDdiNameOfType(uriParts[3], out ddiTypeId))
                        {
                            // The placeholder is created from the type registered for that name
                            // and is added only when that type derives from ActivityBase. It has
                            // just the referenced identifier and is never put in the cache or the
                            // activities map.
                            var instanceType = Activator.CreateInstance(DdiItemType.GetTypeForItemType(ddiTypeId)) as ActivityBase;

                            if (instanceType != null)
                            {
                                instanceType.CompositeId = triple;
                                activity.Activities.Add(instanceType);
                            }
                        }
                    }
                }
                else
                {
                    activity.ChildrenDereferenced = false;
                }
            }
            // The execution order comes from notes whose ObjectId matches this sequence. When
            // several notes match, the last one that parses wins.
            foreach (var note in itemNotes)
            {
                if (note.ObjectId != null && note.ObjectId.Equals(activity.CompositeId) &&
                    note.Predicate == "renbetra:SequenceOrder")
                {
                    // If the note value does not convert to the enum, a warning is logged and the
                    // execution order is left unchanged, so one bad note does not stop the read.
                    try
                    {
                        var executionOrder = note.Value.ToEnum<SequenceExecutionOrder>();
                        activity.ExecutionOrder = executionOrder;
                    }
                    catch (Exception)
                    {
                        // Invalid value for order
                        Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("Unknown execution order in " + activity.CompositeId);
                    }
                }

            }
        }
        private CustomSequenceActivity GetCustomSequenceActivity(IdentifierTriple triple)
        {
            CustomSequenceActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomSequenceActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private QuestionActivity GetQuestionActivity(IdentifierTriple triple)
        {
            QuestionActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new QuestionActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        public QuestionActivity GetQuestionActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetQuestionActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateQuestionActivity(node, activity);
            return activity;
        }
        public void PopulateQuestionActivity(XmlNode node, QuestionActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:QuestionConstruct
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            // QuestionReference is optional. Without it, Question keeps its current value.
            if (node["QuestionReference", NamespaceDataCollection] != null)
            {
                IdentifierTriple questionTriple = GetReferenceType(node["QuestionReference", NamespaceDataCollection]);
                activity.Question = GetQuestion(questionTriple);
            }
            activity.IsPopulated = true;
        }
        private CustomIfElseActivity GetIfElseActivity(IdentifierTriple triple)
        {
            CustomIfElseActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomIfElseActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        public CustomIfElseActivity GetIfElseActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetIfElseActivity(triple);
            if(activity.IsPopulated)
            {
                return activity;
            }
            PopulateIfElseActivity(node, activity);
            return activity;
        }
        public void PopulateIfElseActivity(XmlNode node, CustomIfElseActivity activity)
        {
            AddVersionInfo(activity, node);

            // ddi:IfThenElse
            CustomIfElseBranchActivity ifThenActivity = GetCustomIfElseBranchActivity(node);
            if (ifThenActivity != null)
            {
                activity.Branches.Add(ifThenActivity);
            }

            // ddi:ElseIf
            foreach (XmlNode elseIfNode in node.SelectNodes("./d:ElseIf", NsManager))
            {
                CustomIfElseBranchActivity elseIfActivity = GetCustomIfElseBranchActivity(elseIfNode);
                if (elseIfActivity != null)
                {
                    activity.Branches.Add(elseIfActivity);
                }
            }
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);

            // When an Else reference is present it is always added as the last branch, after every
            // ElseIf.
            if (node["ElseConstructReference", NamespaceDataCollection] != null)
            {
                // Else
                CustomIfElseBranchActivity elseActivity = new CustomIfElseBranchActivity();
                IdentifierTriple elseThenTriple = GetReferenceType(node["ElseConstructReference", NamespaceDataCollection]);
                elseActivity.ItemReference = elseThenTriple;

                if (activities.ContainsKey(elseThenTriple))
                {
                    var activityObject = activities[elseThenTriple];
                    if (activityObject is CustomSequenceActivity)
                    {
                        elseActivity.ChildSequence = (CustomSequenceActivity)activityObject;
                    }
                    else
                    {
                        var sequence = new CustomSequenceActivity()
                        {
                            AgencyId = activity.AgencyId
                        };
                        sequence.Activities.Add(activityObject);
                        elseActivity.ChildSequence = sequence;
                    }
                }
                else if (elseActivity.ChildSequence != null)
                {
                    activities[elseThenTriple] = elseActivity.ChildSequence;
                }
                activity.Branches.Add(elseActivity);
            }
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns null when there is no ThenConstructReference, or when the reference has an empty
        /// Guid together with the agency "EmptyReference", which marks an empty reference. The
        /// condition is read before these checks but is discarded when null is returned.
        /// </summary>
        private CustomIfElseBranchActivity GetCustomIfElseBranchActivity(XmlNode parent)
        {
            CustomIfElseBranchActivity activity = new CustomIfElseBranchActivity();
            XmlNode conditionNode = parent["IfCondition", NamespaceDataCollection];
            if (conditionNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(conditionNode);
                activity.Condition.SourceCodeExpressions = code;
            }
            XmlElement thenConstructReferenceNode = parent["ThenConstructReference", NamespaceDataCollection];
            if (thenConstructReferenceNode == null)
            {
                return null;
            }
            IdentifierTriple thenTriple = GetReferenceType(thenConstructReferenceNode);
            if (thenTriple.Identifier == Guid.Empty && thenTriple.AgencyId == "EmptyReference")
            {
                // Empty reference, so null activity.
                return null;
            }
            activity.ItemReference = thenTriple;

            if (activities.ContainsKey(thenTriple))
            {
                var activityObject = activities[thenTriple];
                if (activityObject is CustomSequenceActivity)
                {
                    activity.ChildSequence = (CustomSequenceActivity)activityObject;
                }
                else
                {
                    // The wrapping sequence takes its agency from the referenced item, while the
                    // Else and loop wrappers take it from the owning activity.
                    var sequence = new CustomSequenceActivity()
                    {
                        AgencyId = thenTriple.AgencyId
                    };
                    sequence.Activities.Add(activityObject);
                    activity.ChildSequence = sequence;
                }
            }
            else if (activity.ChildSequence != null)
            {
                activity.ChildSequence.CompositeId = thenTriple;
                activities[thenTriple] = activity.ChildSequence;
            }
            return activity;
        }
        private ActionActivity GetActionActivity(IdentifierTriple triple)
        {
            ActionActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new ActionActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private ActionActivity GetActionActivity(XmlNode node)
        {
            return GetActionActivity(node, this.notes);
        }
        public ActionActivity GetActionActivity(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            ActionActivity activity = GetActionActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }

            PopulateActionActivity(node, itemNotes, activity);
            return activity;
        }
        public void PopulateActionActivity(XmlNode node, Collection<Note> itemNotes, ActionActivity activity)
        {
            AddVersionInfo(activity, node);

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);

            // Assumes a Code child is present. GetSourceCodeCollection reads from it without a
            // null check.
            activity.ActionSourceCode = GetSourceCodeCollection(node["Code", NamespaceDataCollection]);
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Collects every r:Code at any depth below parent, in document order. The language is set
        /// only when a programmingLanguage attribute is present, and an element with no matches
        /// yields an empty collection.
        /// </summary>
        private SourceCodeCollection GetSourceCodeCollection(XmlNode parent)
        {
            var codes = new SourceCodeCollection();
            foreach (XmlNode node in parent.SelectNodes(".//r:Code", NsManager))
            {
                SourceCode code = new SourceCode();
                if (node.Attributes.Count > 0 && node.Attributes["programmingLanguage"] != null)
                {
                    code.Language = node.Attributes["programmingLanguage"].Value;
                }
                code.Code = node.InnerText;
                codes.Add(code);
            }

            return codes;
        }
        /// <summary>
        /// Inline schemes come first, then referenced ones, each group in document order. A
        /// referenced scheme that has not been read yet is added as an unpopulated placeholder.
        /// </summary>
        private void PopulateInterviewerInstructionSchemes(XmlNode parent, Collection<InterviewerInstructionScheme> schemes)
        {
            var nodes = GetNodes(parent, "InterviewerInstructionScheme", NamespaceDataCollection);
            foreach (XmlNode node in nodes)
            {
                var scheme = GetInterviewerInstructionScheme(node);
                schemes.Add(scheme);
            }

            var nodesNested = GetNodes(parent, "InterviewerInstructionSchemeReference", NamespaceRenbetra);
            foreach (XmlNode node in nodesNested)
            {
                var reference = GetReferenceType(node);
                var schemeNested = GetInterviewerInstructionScheme(reference);
                schemes.Add(schemeNested);
            }
        }
        /// <summary>
        /// Instruction schemes and instructions go only into ItemCache, not into activities,
        /// because they are not control constructs that a flow can reference.
        /// </summary>
        private InterviewerInstructionScheme GetInterviewerInstructionScheme(IdentifierTriple triple)
        {
            InterviewerInstructionScheme scheme = null;
            if (ItemCache.TryGetItem(triple, out scheme))
            {
                return scheme;
            }
            scheme = new InterviewerInstructionScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = scheme;
            return scheme;
        }
        public InterviewerInstructionScheme GetInterviewerInstructionScheme(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var scheme = GetInterviewerInstructionScheme(triple);
            if (scheme.IsPopulated)
            {
                return scheme;
            }
            PopulateInterviewerInstructionScheme(node, scheme);
            return scheme;
        }
        public void PopulateInterviewerInstructionScheme(XmlNode node, InterviewerInstructionScheme scheme)
        {

            AddVersionInfo(scheme, node);

            PopulateMultilingualString(node, "InterviewerInstructionSchemeName", scheme.ItemName);
            PopulateMultilingualString(node, "Description", scheme.Description);
            PopulateMultilingualString(node, "Label", scheme.Label);

            var instructionNodes = GetNodes(node, "Instruction", NamespaceDataCollection);
            foreach (XmlNode instructionNode in instructionNodes)
            {
                var instruction = GetInterviewerInstruction(instructionNode);
                scheme.InterviewerInstructions.Add(instruction);
            }

            // Referenced instructions come after the inline ones and may be unpopulated
            // placeholders until their own nodes are read.
            var instructionNodesNested = GetNodes(node, "InstructionReference", NamespaceRenbetra);
            foreach (XmlNode instructionNode in instructionNodesNested)
            {
                var reference = GetReferenceType(instructionNode);
                var instructionNested = GetInterviewerInstruction(reference);
                scheme.InterviewerInstructions.Add(instructionNested);
            }
            scheme.IsPopulated = true;
        }
        private InterviewerInstruction GetInterviewerInstruction(IdentifierTriple triple)
        {
            InterviewerInstruction instruction = null;
            if (ItemCache.TryGetItem(triple, out instruction))
            {
                return instruction;
            }
            instruction = new InterviewerInstruction
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = instruction;
            return instruction;
        }
    }
}
