/*
 * Turns DDI control-construct XML into activity objects. GetControlConstruct picks a getter from a
 * typed identifier, and statement activities follow a two-step cache pattern. The identifier
 * getter returns the instance already in ItemCache, or registers an empty, unpopulated
 * placeholder, so references resolve to one shared object before its XML is read. The element
 * getter then fills that same instance once, with property events suspended. Populate marks it
 * populated at the end, so later calls return it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer
    {
        /// <summary>
        /// Dispatches on the item type to the matching getter, passing only the composite
        /// identifier. A type with no branch is logged at debug level and yields null. Because the
        /// method is virtual, a derived deserializer can replace this mapping.
        /// </summary>
        internal virtual ActivityBase GetControlConstruct(TypedIdTriple id)
        {
            if (id.ItemType == DdiItemType.Sequence)
            {
                return GetSequence(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.QuestionConstruct)
            {
                return GetQuestionActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.IfThenElse)
            {
                return GetIfElseActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.ComputationItem)
            {
                return GetActionActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.RepeatWhile)
            {
                return GetWhileActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.RepeatUntil)
            {
                return GetUntilActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.Loop)
            {
                return GetLoopActivity(id.CompositeId);
            }
            else if (id.ItemType == DdiItemType.StatementItem)
            {
                return GetStatementActivity(id.CompositeId);
            }
            else
            {
                Logger.Instance.Log.Debug("Unknown 3.2 Control Construct Type: " + id.ItemType.ToString());
            }
            return null;
        }

        #region StatementActivity

        internal StatementActivity GetStatementActivity(IdentifierTriple triple)
        {
            // A null identifier yields null rather than a placeholder.
            if (triple == null) return null;

            StatementActivity item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // Registering the empty item before any XML is read lets other constructs reference it
            // now. The element overload later fills in this same instance.
            item = new StatementActivity
            {
                CompositeId = triple,
                IsPopulated = false
            };
            ItemCache[triple] = item;
            return item;
        }

        public StatementActivity GetStatementActivity(XElement element)
        {
            // Check if we've already processed this item
            var triple = GetVersionInfo(element);
            var item = GetStatementActivity(triple);
            // An item that was already populated is returned as is, so parsing the same element
            // twice does not merge its content a second time.
            if (item.IsPopulated)
            {
                return item;
            }

            // Property events stay suspended while the many fields are set, and resume only after
            // Populate finishes.
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, StatementActivity item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            // ToList takes a snapshot of the matching entries, so they can be removed from
            // attributes inside the loop without breaking the enumeration. Each match is read as
            // JSON into InterviewerInstructions and is then kept out of the generic user
            // attributes.
            foreach (var att in attributes.Where(x => x.Key.Value == "extension:StatementInstruction").ToList())
            {
                item.InterviewerInstructions.FromJson(att.Value.Value);
                attributes.Remove(att);
            }

            // Whatever remains after the statement-instruction entries were taken out is kept as a
            // plain user attribute.
            foreach (var att in attributes)
            {
                item.UserAttributes.Add(att);
            }

            // Parameters and Bindings
            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

            foreach (var elem in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // External aids are read differently per schema: DDI 3.2 holds the material
                // directly and 3.3 in a wrapper. Under any other schema version they are skipped.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(elem));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(elem));
                }
            }


            var intElem = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (intElem != null)
            {
                var intRef = GetReference(intElem);
                var intItem = GetInterviewerInstruction(intRef);
                item.OtherInterviewerInstruction = intItem;
            }

            // Construct Name
            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            PopulateDynamicText(element, NamespaceDataCollection + "DisplayText", item.StatementText);

            // Set last, so the item counts as populated only after every field above has been
            // read.
            item.IsPopulated = true;
        }

        #endregion
    }
}
