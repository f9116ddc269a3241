/*
 * Plain settable pair of strings, ServerId and Label, with no behaviour.
 */
namespace Ixvoria.Renbetra.Model.Repository
{
    public class Target
    {
        public string ServerId { get; set; }
        public string Label { get; set; }
    }
}
