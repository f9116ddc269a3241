/*
 * Provides the fixed node type strings that the comparers switch on, and maps DDI item type GUIDs
 * to type strings by reflecting over the public static Guid fields of DdiItemType. The map is
 * built lazily, once, under a lock, and is read without locking after that. Unknown GUIDs fall
 * back to Item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    /// <summary>
    /// Well-known change tree node type strings and ItemType to node type mapping.
    /// </summary>
    public static class ChangeNodeTypes
    {
        public const string Survey = "Survey";
        public const string Section = "Section";
        public const string Question = "Question";
        public const string QuestionGrid = "QuestionGrid";
        public const string Statement = "Statement";
        public const string Computation = "Computation";
        public const string EditCheck = "EditCheck";
        public const string Goto = "Goto";
        public const string Lookup = "Lookup";
        public const string Condition = "Condition";
        public const string ConditionBranch = "ConditionBranch";
        public const string Loop = "Loop";
        public const string Item = "Item";

        private static readonly object mapLock = new object();

        // DdiItemType guid -> field name; built once from the public static Guid fields.
        private static Dictionary<Guid, string> tokensByItemType;

        /// <summary>
        /// The field is read into a local once, and the lock is taken only while it is null. The
        /// second check inside the lock means only one thread builds the map. The returned token is
        /// the DdiItemType field name, which matches a constant above only when the names coincide.
        /// </summary>
        public static string ForItemType(Guid itemType)
        {
            var map = tokensByItemType;
            if (map == null)
            {
                lock (mapLock)
                {
                    if (tokensByItemType == null)
                    {
                        tokensByItemType = BuildItemTypeTokenMap();
                    }

                    map = tokensByItemType;
                }
            }

            if (map.TryGetValue(itemType, out var token))
            {
                return token;
            }

            return Item;
        }

        private static Dictionary<Guid, string> BuildItemTypeTokenMap()
        {
            var map = new Dictionary<Guid, string>();
            var fields = typeof(DdiItemType).GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var field in fields)
            {
                // Only Guid-typed fields enter the map. Other public static fields of DdiItemType
                // are ignored.
                if (field.FieldType != typeof(Guid))
                {
                    continue;
                }

                var g = (Guid)field.GetValue(null);
                // When two fields hold the same GUID, the first one seen is kept. Reflection does
                // not guarantee field order, so which name wins depends on GetFields.
                if (!map.ContainsKey(g))
                {
                    map.Add(g, field.Name);
                }
            }

            return map;
        }
    }
}
