/*
 * Enumerates four option value kinds: text, boolean, integer and choice.
 */
namespace Renbetra.Reporting.Typst.Addins;

public enum OptionKind { Text, Boolean, Integer, Choice }
