/*
 * Three ways to handle a delete: warn, deprecate or skip.
 */
namespace Ixvoria.Renbetra.Model.Repository
{
    public enum DeleteType
    { 
        Warn,
        Deprecate,
        Skip
    }
}
