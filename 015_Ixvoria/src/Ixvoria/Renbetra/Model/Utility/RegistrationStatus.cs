/*
 * Registration check outcomes: five non-valid states, then Valid with value 5.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public enum RegistrationStatus
    {
        NotFound,
        InvalidXml,
        Expired,
        NotSigned,
        IncorrectProduct,
        Valid
    }
}
