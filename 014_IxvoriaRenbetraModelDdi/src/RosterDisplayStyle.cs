/*
 * Two display styles; Table is value 0, so it is the default.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
  public enum RosterDisplayStyle
  {
    Table,
    Linear,
  }
}
