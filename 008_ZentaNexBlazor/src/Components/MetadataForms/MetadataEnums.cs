/*
 * Save states for a form field, and a three-way yes/no choice whose members carry display names.
 */
using System.ComponentModel.DataAnnotations;

namespace ZentaNex.Blazor.Components.MetadataForms;

public enum FieldSaveStatus { Queued, Saving, Saved, Error }

public enum BooleanChoice { [Display(Name = "Not Selected")] NotSelected, [Display(Name = "Yes")] Yes, [Display(Name = "No")] No }
