/*
 * Three grid kinds, valued 0 to 2 in declaration order.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
  public enum QuestionGridType
  {
    ChoiceGrid,
    QuestionGrid,
    Other,
  }
}
