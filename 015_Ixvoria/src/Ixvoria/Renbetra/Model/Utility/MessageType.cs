/*
 * Message severity: Error, Warning or Message; Info shares Message's value, 2.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public enum MessageType
    { 
        Error,
        Warning,
        Message,
        Info = Message
    }
}
