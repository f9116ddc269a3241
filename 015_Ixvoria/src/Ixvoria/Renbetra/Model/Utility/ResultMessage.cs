namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A message reported by an operation such as an import or a validation.
    /// </summary>
    public class ResultMessage
    {
        public ResultMessage()
        {
        }

        public ResultMessage(MessageType type, string text)
        {
            Type = type;
            Text = text;
        }

        public MessageType Type { get; set; }

        public string Text { get; set; }

        public override string ToString()
        {
            return Type + ": " + Text;
        }
    }
}
